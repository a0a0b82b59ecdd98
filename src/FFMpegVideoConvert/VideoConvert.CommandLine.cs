/*
 * Turns an argument list into option groups, one per file, and then applies those groups while
 * files are opened. split_commandline walks the arguments. Options collect in the global group or
 * in the current group. A bare file name, or a separator option with its argument, closes the
 * current group through finish_group, which also takes over the library dictionaries that
 * opt_default has been filling on this instance. open_files later builds a fresh OptionsContext
 * for each group, replays the group's options through parse_optgroup and hands the context to a
 * callback. add_input_streams matches the per-stream option lists against each stream of an opened
 * file, and opt_map and opt_filter_complex add entries to stream_maps and filtergraphs.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using Zenvitor.Infrastructure.Utility;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// Reading the argument list: splitting it into option groups per file, the -map and
    /// -filter_complex options, the options passed on to the libraries (opt_default), and the
    /// input streams of an opened file with their per-stream options.
    /// </summary>
    public partial class VideoConvert : BaseClass
    {
        /// <summary>
        /// Routes one option into the current group's own dictionaries (o.g) rather than the
        /// pending ones on this instance. The instance dictionaries are saved and zeroed, so
        /// opt_default writes only this option into fresh ones. Those are then merged into o.g,
        /// freed, and the saved pointers are put back. Without the swap, the option would also land
        /// in the dictionaries that finish_group hands to the next file.
        /// </summary>
        private int opt_default_new(OptionsContext o, string opt, string arg)
        {
            IntPtr pDict = codec_opts;
            IntPtr pFmtDict = format_opts;
            codec_opts = IntPtr.Zero;
            format_opts = IntPtr.Zero;
            // No OptionsContext is passed; opt_default writes into this instance's codec_opts and
            // format_opts, which are empty at this point.
            int ret = opt_default(null, opt, arg, this);
            // Flags 0 make av_dict_copy overwrite keys already in the group's dictionary, so a
            // repeated option keeps the latest value.
            AVUtil.av_dict_copy(ref o.g.codec_opts, codec_opts, 0);
            AVUtil.av_dict_copy(ref o.g.format_opts, format_opts, 0);
            AVUtil.av_dict_free(ref codec_opts);
            AVUtil.av_dict_free(ref format_opts);
            codec_opts = pDict;
            format_opts = pFmtDict;
            return ret;
        }

        /// <summary>
        /// Parses one -map argument. A leading '-' makes it negative: it disables earlier maps
        /// instead of adding new ones. An optional ",file:spec" suffix picks the sync stream. A map
        /// starting with '[' names a filtergraph output label; anything else is "file[:stream
        /// specifier]". Returns 0 once at least one map exists for the call, otherwise -1 after
        /// logging.
        /// </summary>
        public int opt_map(OptionsContext optctx, string opt, string arg)
        {
            StreamMap sm = null;
            int i, negative = 0, j;
            int sync_file_idx = -1, sync_stream_idx = 0;

            if (arg[0] == '-')
            {
                negative = 1;
                arg = arg.Substring(1);
            }

            // From here on, map is the text before any ',' and arg keeps the whole argument
            // (without the '-') for the error messages.
            string map = arg;

            string p;
            int coloptr = -1;
            if ((coloptr = map.IndexOf(',')) >= 0)
            {
                // For "0:v,1:a", map becomes "0:v" and sync becomes "1:a". The number at the front
                // of sync selects the file, and coloptr is used as the position where the rest of
                // the text starts.
                string sync = map.Substring(coloptr + 1);
                map = map.Substring(0, coloptr);
                sync_file_idx =(int) CommonClass.ConvertToLong(sync, out coloptr, 0);
                if (coloptr >= 0)
                {
                    sync = sync.Substring(coloptr);
                }
                // The sync file must already be opened: its index has to lie in
                // 0..nb_input_files-1.
                if (sync_file_idx >= nb_input_files || sync_file_idx < 0)
                {
                    Log.E(string.Format("Invalid sync file index: {0}.", sync_file_idx));
                    return -1;
                }
                // Drops the separator character in front of the stream specifier, so "1:a" leaves
                // "a".
                if (sync.Length > 0)
                {
                    sync = sync.Substring(1);
                }
                // A file slot without a native format context fails the map without a log message.
                if(input_files[sync_file_idx].ctx == IntPtr.Zero)
                {
                    return -1;
                }
                AVFormatContext _sync_file =(AVFormatContext) Marshal.PtrToStructure(input_files[sync_file_idx].ctx, typeof(AVFormatContext));
                // The search runs only when the native stream count covers the recorded count.
                // Otherwise sync_stream_idx stays 0 and no error is raised.
                if (input_files[sync_file_idx].nb_streams > 0 && _sync_file.nb_streams >= input_files[sync_file_idx].nb_streams)
                {
                    IntPtr[] streams = new IntPtr[input_files[sync_file_idx].nb_streams];
                    Marshal.Copy(_sync_file.streams, streams, 0, input_files[sync_file_idx].nb_streams);
                    for (i = 0; i < input_files[sync_file_idx].nb_streams; i++)
                    {
                        // The first stream matching the specifier becomes the sync stream; later
                        // matches are ignored.
                        if (check_stream_specifier(ref _sync_file, streams[i], sync) == 1)
                        {
                            sync_stream_idx = i;
                            break;
                        }
                    }
                    // i reaches the count only when the loop ended without a break, meaning no
                    // stream matched.
                    if (i == input_files[sync_file_idx].nb_streams)
                    {
                        Log.E(string.Format("Sync stream specification in map {0} does not match any streams.", arg));
                        return -1;
                    }
                }
            }

            if (map[0] == '[')
            {
                // Label maps skip file and stream lookup. The label is read from the text after
                // '[' up to the first ']'.
                string p2 = map.Substring(1);
                if (optctx.stream_maps == null)
                {
                    optctx.stream_maps = new List<StreamMap>();
                }
                sm = new StreamMap();
                optctx.stream_maps.Add(sm);
                // nb_stream_maps is kept equal to the list length; later loops index stream_maps
                // up to this count.
                optctx.nb_stream_maps++;
                IntPtr pp2 = Marshal.StringToHGlobalAnsi(p2);                
                // av_get_token returns a newly allocated native string holding the label; that
                // pointer is what the map keeps.
                sm.linklabel = AVUtil.av_get_token(ref pp2, "]");
                if (sm.linklabel == IntPtr.Zero)
                {
                    Log.E(string.Format("Invalid output link label: {0}.", map));
                    return -1;
                }
            }
            else
            {
                // For "0:a:1", file_idx is 0 and p is ":a:1". With no text after the number, p is
                // null and every stream matches.
                int file_idx =(int) CommonClass.ConvertToLong(map, out coloptr, 0);
                if(coloptr >= 0)
                {
                    p = map.Substring(coloptr);
                }
                else
                {
                    p = null;
                }
                // The input file must already be opened, so only indices below nb_input_files are
                // accepted.
                if (file_idx >= nb_input_files || file_idx < 0)
                {
                    Log.E(string.Format("Invalid input file index: {0}.", file_idx));
                    return -1;
                }

                if (negative != 0)
                {
                    // A negative map removes nothing from the list. It sets the disabled flag on
                    // every earlier map that refers to the same file and whose stream matches the
                    // specifier.
                    for (j = 0; j < optctx.nb_stream_maps; j++)
                    {
                        sm = optctx.stream_maps[j];
                        if(input_files[sm.file_index].ctx == IntPtr.Zero)
                        {
                            return -1;
                        }
                        AVFormatContext pFmtCtx =(AVFormatContext) Marshal.PtrToStructure(input_files[sm.file_index].ctx, typeof(AVFormatContext));
                        IntPtr[] stream_streams = new IntPtr[pFmtCtx.nb_streams];
                        // Maps whose stream index is outside the file's current stream array are
                        // skipped rather than treated as errors.
                        if (pFmtCtx.nb_streams > 0 && pFmtCtx.nb_streams > sm.stream_index)
                        {
                            Marshal.Copy(pFmtCtx.streams, stream_streams, 0, (int)pFmtCtx.nb_streams);
                            if (file_idx == sm.file_index)
                            {
                                // The leading ':' is cut before matching, so ":a" is checked as
                                // "a". A null or empty p is passed on unchanged.
                                if (check_stream_specifier(ref pFmtCtx, stream_streams[sm.stream_index],
                                                               !string.IsNullOrEmpty(p) && p[0] == ':' ? p.Substring(1) : p) > 0)
                                {
                                    sm.disabled = 1;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // A positive map adds one StreamMap per matching stream, in stream order. For
                    // "0:a" on a file whose streams are video, audio and audio, it adds maps with
                    // stream_index 1 and 2.
                    if(input_files[file_idx].ctx == IntPtr.Zero)
                    {
                        return -1;
                    }
                    AVFormatContext fmtCtx =(AVFormatContext) Marshal.PtrToStructure(input_files[file_idx].ctx, typeof(AVFormatContext));
                    IntPtr[] streams2 = new IntPtr[input_files[file_idx].nb_streams];
                    if (fmtCtx.nb_streams > 0 && fmtCtx.nb_streams >= input_files[file_idx].nb_streams)
                    {
                        Marshal.Copy(fmtCtx.streams, streams2, 0, input_files[file_idx].nb_streams);
                        for (i = 0; i < input_files[file_idx].nb_streams; i++)
                        {
                            if (check_stream_specifier(ref fmtCtx, streams2[i], !string.IsNullOrEmpty(p) && p[0] == ':' ? p.Substring(1) : p) <= 0)
                            {
                                continue;
                            }
                            if (optctx.stream_maps == null)
                            {
                                optctx.stream_maps = new List<StreamMap>();
                            }
                            sm = new StreamMap();
                            optctx.stream_maps.Add(sm);
                            optctx.nb_stream_maps++;
                            sm.file_index = file_idx;
                            sm.stream_index = i;
                                
                            // With a ",sync" part, every map from this argument shares the chosen
                            // sync stream. Without it, each stream syncs to itself.
                            if (sync_file_idx >= 0)
                            {
                                sm.sync_file_index = sync_file_idx;
                                sm.sync_stream_index = sync_stream_idx;
                            }
                            else
                            {
                                sm.sync_file_index = file_idx;
                                sm.sync_stream_index = i;
                            }
                        }
                    }
                }
            }
            // sm stays null when nothing was added. For a negative map, sm holds the last map
            // examined, so the error fires only when there were no maps yet.
            if (sm == null)
            {
                Log.E(string.Format("Stream map '{0}' matches no streams.", arg));
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Records one -filter_complex description. Its index equals its position in filtergraphs.
        /// The text is only stored here, not parsed.
        /// </summary>
        public int opt_filter_complex(OptionsContext optctx, string opt, string arg)
        {
            FilterGraph fg = new FilterGraph();
            if (fg == null)
            {
                return -ffmpeg.ENOMEM;
            }
            if (filtergraphs == null)
            {
                filtergraphs = new List<FilterGraph>();
            }
            filtergraphs.Add(fg);
            nb_filtergraphs++;
            fg.index = nb_filtergraphs - 1;
            fg.graph_desc = arg;
            if (fg.graph_desc == null)
            {
                return -ffmpeg.ENOMEM;
            }
            return 0;
        }

       /// <summary>
       /// Builds a new dictionary with the same values but keys cut at the first ':'. For example,
       /// "b:v" becomes "b". Setting the character to '\0' in the StringBuilder and passing the
       /// string on relies on the native side stopping at the NUL. AV_DICT_IGNORE_SUFFIX on
       /// av_dict_get matches any key by empty prefix, so every entry is visited.
       /// </summary>
       public IntPtr strip_specifiers(IntPtr dict)
        {
            IntPtr pentry = IntPtr.Zero;
            IntPtr ret = IntPtr.Zero;
            while ((pentry = AVUtil.av_dict_get(dict, "", pentry, AVUtil.AV_DICT_IGNORE_SUFFIX)) != IntPtr.Zero)
            {
                AVDictionaryEntry entry =(AVDictionaryEntry) Marshal.PtrToStructure(pentry, typeof(AVDictionaryEntry));
                int index = entry.key.IndexOf(':');
                StringBuilder keys = new StringBuilder(entry.key);
                if (index >= 0)
                {
                    keys[index] = '\0';
                }
                // Flags 0 overwrite existing keys, so "b:v" and "b:a" both become "b" and the
                // entry visited later wins. An empty input dictionary gives IntPtr.Zero.
                AVUtil.av_dict_set(ref ret, keys.ToString(), entry.value, 0);
            }
            return ret;
        }

        /// <summary>
        /// Creates one InputStream per stream of the opened file and appends them to input_streams
        /// in stream order. Each per-stream option list (ts_scale, codec tags, discard, frame rates
        /// and so on) is scanned in full without a break, so when several entries match a stream,
        /// the last one wins. A specifier check that returns a negative value aborts with -1.
        /// </summary>
        public int add_input_streams(OptionsContext o, ref AVFormatContext ic)
        {
            int i;
            // ic.streams is a native array of stream pointers. It is copied into managed memory
            // first so each stream can be marshaled on its own.
            IntPtr[] streamsPtr = new IntPtr[ic.nb_streams];
            if (ic.nb_streams > 0)
            {
                Marshal.Copy(ic.streams, streamsPtr, 0, (int)ic.nb_streams);
            }
            for (i = 0; i < ic.nb_streams; i++)
            {
                AVStream st =(AVStream) Marshal.PtrToStructure(streamsPtr[i], typeof(AVStream));                
                InputStream ist = new InputStream();
                string framerate = null;
                string hwaccel = null;
                string hwaccel_device = null;
                string hwaccel_output_format = null;
                string codec_tag = null;
                string discard = null;
                // The "skip_frame" option descriptor supplies the named discard levels that a
                // -discard value is parsed with below.
                IntPtr discard_str = AVUtil.av_opt_find(st.codec, "skip_frame", null, 0, 0);

                // pCodecCtx is a managed copy of the stream's native codec context. Changes only
                // take effect after StructureToPtr writes the copy back.
                AVCodecContext pCodecCtx =(AVCodecContext) Marshal.PtrToStructure(st.codec, typeof(AVCodecContext));

                if (ist == null)
                {
                    Log.E("add_input_streams failed");
                    return -1;
                }
                if (input_streams == null)
                {
                    input_streams = new List<InputStream>();
                }
                input_streams.Add(ist);               
                nb_input_streams++;
                ist.st = st; 
                // The current count of input files is used as this file's index, which is only
                // correct if the file is appended after its streams are added.
                ist.file_index = nb_input_files;
                // Each stream starts fully discarded. ist.st is a managed copy, so setting its
                // discard here does not change the native stream.
                ist.discard = 1;
                ist.st.discard = AVDiscard.AVDISCARD_ALL;
                ist.ts_scale = 1.0;

               int j;
               int ret = 0;
                // Example: with ts_scale entries for "v" and then for "" (all streams), a video
                // stream matches both and ends with the second value.
                for (j = 0; j < o.nb_ts_scale; j++)
                {
                    string _str = o.ts_scale[j].specifier;
                    if ((ret =this.check_stream_specifier(ref ic, ref ist.st, _str)) > 0 )
                    {
                        ist.ts_scale = o.ts_scale[j].u.dbl;
                    }
                    else if (ret < 0)
                    {
                        Log.E("ts_scale failed");
                        return -1;
                    }
                }

                for (j = 0; j < o.nb_codec_tags; j++)
                {
                    string _str2 = o.codec_tags[j].specifier;
                    if ((ret =
                         this.check_stream_specifier(ref ic, ref ist.st, _str2)) > 0)
                    {
                        codec_tag = o.codec_tags[j].u.str;
                    }
                    else if (ret < 0)
                    {
                        Log.E("codec_tags failed");
                        return -1;
                    }
                }
                // The tag text is converted to a number and written into the native codec context,
                // so the decoder set-up below sees it.
                if (codec_tag != null)
                {
                    int den;
                    pCodecCtx.codec_tag = (uint)CommonClass.ConvertToLong(codec_tag, out den, 0);
                    Marshal.StructureToPtr(pCodecCtx, st.codec, true);
                }
                // choose_decoder may rewrite codec_id in the native context when a decoder name
                // was forced for this stream.
                if (choose_decoder(o, ref ic, ref ist.st, out ist.dec) == -1)
                {
                    return -1;
                }
                ist.decoder_opts = this.filter_codec_opts(o.g.codec_opts, pCodecCtx.codec_id, ref ic, ref ist.st, ist.dec);

                // -1 marks "not set by the user".
                ist.reinit_filters = -1;
                for (j = 0; j < o.nb_reinit_filters; j++)
                {
                    string _str = o.reinit_filters[j].specifier;
                    if ((ret =
                         this.check_stream_specifier(ref ic, ref ist.st, _str)) > 0)
                    {
                        ist.reinit_filters = o.reinit_filters[j].u.i;
                    }
                    else if (ret < 0)
                    {
                        Log.E("reinit_filters failed");
                        return -1;
                    }
                }

                for (j = 0; j < o.nb_discard; j++)
                {
                    string _str = o.discard[j].specifier;
                    if ((ret = this.check_stream_specifier(ref ic, ref ist.st, _str)) > 0)
                    {
                        discard = o.discard[j].u.str;
                    }
                    else if (ret < 0)
                    {
                        Log.E("discard failed");
                        return -1;
                    }
                }
                // Defaults to AVDISCARD_NONE. A matched -discard value is evaluated against the
                // skip_frame constants into user_set_discard, and a parse failure aborts.
                ist.user_set_discard = (int)AVDiscard.AVDISCARD_NONE;
                if (discard != null && AVUtil.av_opt_eval_int(st.codec, discard_str, discard, ref ist.user_set_discard) < 0)
                {
                    Log.E("Error parsing discard {0}.", discard);
                    return -1;
                }
                // long.MinValue marks that no rescale delta has been recorded yet.
                ist.filter_in_rescale_delta_last = long.MinValue;

                // The decoder context is allocated for the chosen decoder, which may be
                // IntPtr.Zero, and then filled from the stream's codec parameters.
                ist.dec_ctx = AVCodecDll.avcodec_alloc_context3(ist.dec);
                if (ist.dec_ctx == IntPtr.Zero)
                {
                    Log.E("Error allocating the decoder context.");
                    return -1;
                }
                if (AVCodecDll.avcodec_copy_context(ist.dec_ctx, st.codec) < 0)
                {
                    Log.E("Error initializing the decoder context.");
                    return -1;
                }
                // Read after the copy, so the resample fields below take the decoder context's
                // starting values.
                AVCodecContext pDecCtx =(AVCodecContext) Marshal.PtrToStructure(ist.dec_ctx, typeof(AVCodecContext));
                // Unknown and attachment streams get no further set-up. Any media type not listed
                // makes the whole call return -1.
                switch (pCodecCtx.codec_type)
                {
                    case AVMediaType.AVMEDIA_TYPE_UNKNOWN:
                    case AVMediaType.AVMEDIA_TYPE_ATTACHMENT:
                        {
                            break;
                        }
                    case AVMediaType.AVMEDIA_TYPE_VIDEO:
                        {
                            // Falls back to the default decoder for the stream's codec id when no
                            // decoder was chosen.
                            if (ist.dec == IntPtr.Zero)
                            {
                                ist.dec = AVCodecDll.avcodec_find_decoder(pCodecCtx.codec_id);
                            }

                            if (AVCodecDll.av_codec_get_lowres(ref pCodecCtx) != 0)
                            {
                                {
                                    pCodecCtx.flags |= AVCodecDll.CODEC_FLAG_EMU_EDGE;
                                    Marshal.StructureToPtr(pCodecCtx, st.codec, true);
                                }
                            }

                            // Stores the decoder's starting width, height and pixel format on the
                            // stream.
                            ist.resample_height = pDecCtx.height;
                            ist.resample_width = pDecCtx.width;
                            ist.resample_pix_fmt = (int)pDecCtx.pix_fmt;

                            for (j = 0; j < o.nb_frame_rates; j++)
                            {
                                string _str = o.frame_rates[j].specifier;
                                if ((ret = this.check_stream_specifier(ref ic, ref ist.st, _str)) > 0)
                                {
                                    framerate = o.frame_rates[j].u.str;
                                }
                                else if (ret < 0)
                                {
                                    Log.E("frame_rates failed");
                                    return -1;
                                }
                            }
                            // av_parse_video_rate accepts forms such as "25" or "30000/1001". A
                            // string it rejects aborts the call.
                            if (framerate != null &&
                                AVUtil.av_parse_video_rate(ref ist.framerate, framerate) < 0)
                            {
                                Log.E(string.Format("Error parsing framerate {0}.", framerate));
                                return -1;
                            }
                            // -1 means no field order was forced.
                            ist.top_field_first = -1;
                            for (j = 0; j < o.nb_top_field_first; j++)
                            {
                                string _str = o.top_field_first[j].specifier;
                                if ((ret =
                                     this.check_stream_specifier(ref ic, ref ist.st, _str)) > 0)
                                {
                                    ist.top_field_first = o.top_field_first[j].u.i;
                                }
                                else if (ret < 0)
                                {
                                    Log.E("top_field_first failed");
                                    return -1;
                                }
                            }

                            for (j = 0; j < o.nb_hwaccels; j++)
                            {
                                string _str = o.hwaccels[j].specifier;
                                if ((ret =
                                     this.check_stream_specifier(ref ic, ref ist.st, _str)) > 0)
                                {
                                    hwaccel = o.hwaccels[j].u.str;
                                }
                                else if (ret < 0)
                                {
                                    Log.E("hwaccels failed");
                                    return -1;
                                }
                            }

                            // "none" and "auto" are exact keywords; any other value is looked up
                            // by name in the hwaccels table, which ends at the entry whose name is
                            // null.
                            if (hwaccel != null)
                            {
                                if (String.Compare(hwaccel, "none") == 0)
                                {
                                    ist.hwaccel_id = HWAccelID.HWACCEL_NONE;
                                }
                                else if (String.Compare(hwaccel, "auto") == 0)
                                {
                                    ist.hwaccel_id = HWAccelID.HWACCEL_AUTO;
                                }
                                else
                                {
                                    for (int j2 = 0; hwaccels[j2].name != null; j2++)
                                    {
                                        if (String.Compare(hwaccels[j2].name, hwaccel) == 0)
                                        {
                                            ist.hwaccel_id = hwaccels[j2].id;
                                            break;
                                        }
                                    }
                                    if (ist.hwaccel_id == HWAccelID.HWACCEL_NONE)
                                    {
                                        Log.E(string.Format("Unrecognized hwaccel: {0}.", hwaccel));                                        
                                        return -1;
                                    }
                                }
                            }

                            for (j = 0; j < o.nb_hwaccel_devices; j++)
                            {
                                string _str = o.hwaccel_devices[j].specifier;
                                if ((ret =
                                     this.check_stream_specifier(ref ic, ref ist.st, _str)) > 0)
                                {
                                    hwaccel_device = o.hwaccel_devices[j].u.str;
                                }
                                else if (ret < 0)
                                {
                                    Log.E("hwaccel_devices failed");
                                    return -1;
                                }
                            }
                            // The device string is stored as given; the null check after the
                            // assignment cannot fail, because the value was non-null.
                            if (hwaccel_device != null)
                            {
                                ist.hwaccel_device = hwaccel_device;
                                if (ist.hwaccel_device == null)
                                {
                                    Log.E("hwaccel_devices failed");
                                    return -1;
                                }
                            }
                            ist.hwaccel_pix_fmt = AVPixelFormat.AV_PIX_FMT_NONE;                           
                            break; 
                        }
                    case AVMediaType.AVMEDIA_TYPE_AUDIO:
                        {
                            // int.MaxValue is the default when no -guess_layout_max entry matches.
                            ist.guess_layout_max = int.MaxValue;
                            for (j = 0; j < o.nb_guess_layout_max; j++)
                            {
                                string _str = o.guess_layout_max[j].specifier;
                                if ((ret =
                                     this.check_stream_specifier(ref ic, ref ist.st, _str)) > 0)
                                {
                                    ist.guess_layout_max = o.guess_layout_max[j].u.i;
                                }
                                else if (ret < 0)
                                {
                                    Log.E("guess_layout_max failed");
                                    return -1;
                                }
                            }

                            guess_input_channel_layout(ist);

                            // These values come from pDecCtx, which was read before
                            // guess_input_channel_layout ran.
                            ist.resample_sample_fmt = (int)pDecCtx.sample_fmt;
                            ist.resample_sample_rate = pDecCtx.sample_rate;
                            ist.resample_channels = pDecCtx.channels;
                            ist.resample_channel_layout = pDecCtx.channel_layout;
                            break;
                        }                       
                    // Data and subtitle streams share this branch. Both look up a default decoder
                    // and accept fix_sub_duration and canvas size.
                    case AVMediaType.AVMEDIA_TYPE_DATA:
                    case AVMediaType.AVMEDIA_TYPE_SUBTITLE:
                        {
                            string canvas_size = null;
                            if (ist.dec == IntPtr.Zero)
                            {
                                ist.dec = AVCodecDll.avcodec_find_decoder(pCodecCtx.codec_id);
                            }

                            for(j = 0; j < o.nb_fix_sub_duration;j++)
                            {
                                string _str = o.fix_sub_duration[j].specifier;
                                if((ret = this.check_stream_specifier(ref ic, ref ist.st, _str)) > 0)
                                {
                                    ist.fix_sub_duration = o.fix_sub_duration[j].u.i;
                                }
                                else if(ret < 0)
                                {
                                    Log.E("fix_sub_duration failed");
                                    return -1;
                                }
                            }

                            for (j = 0; j < o.nb_canvas_sizes; j++)
                            {
                                string _str = o.canvas_sizes[j].specifier;
                                if ((ret =
                                     this.check_stream_specifier(ref ic, ref ist.st, _str)) > 0)
                                {
                                    canvas_size = o.canvas_sizes[j].u.str;
                                }
                                else if (ret < 0)
                                {
                                    Log.E("canvas_sizes failed");
                                    return -1;
                                }
                            }
                            // A canvas size such as "1280x720" sets width 1280 and height 720 on
                            // the copy. It is written to the native context below.
                            if (canvas_size != null &&
                                AVUtil.av_parse_video_size(ref pCodecCtx.width, ref pCodecCtx.height, canvas_size) < 0)
                            {
                                Log.E(string.Format("Invalid canvas size: {0}", canvas_size));
                                return -1;
                            }
                            Marshal.StructureToPtr(pCodecCtx, st.codec, true);
                            break;
                        }
                    default:
                        {                           
                            return -1;
                        }                        
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns one filtered codec-options dictionary per stream, in stream order, for use
        /// during stream probing. No decoder is passed, and a file with no streams yields null.
        /// </summary>
        public static IntPtr[] setup_find_stream_info_opts(ref AVFormatContext s, IntPtr codec_opts)
        {
           if (s.nb_streams <= 0)
           {
               return null;
           }
            int i;
            IntPtr[] opts = new IntPtr[s.nb_streams];
            if(opts == null)
            {
                return null;
            }

            IntPtr[] streamsPtr = new IntPtr[s.nb_streams];
            if (s.nb_streams > 0)
            {
                Marshal.Copy(s.streams, streamsPtr, 0, (int)s.nb_streams);
            }
            for(i = 0;i < s.nb_streams; i++)
            {
                // Reads each stream's codec id by marshaling the stream and then its codec
                // context.
                AVCodecContext pCodecCtx =(AVCodecContext) Marshal.PtrToStructure(((AVStream) Marshal.PtrToStructure(streamsPtr[i], typeof(AVStream))).codec, typeof(AVCodecContext));
                opts[i] = filter_codec_opts(codec_opts, pCodecCtx.codec_id, ref s, streamsPtr[i], IntPtr.Zero);
            }
            return opts;
        }

        /// <summary>
        /// Picks the decoder for one stream. The last matching codec-name entry wins. A forced name
        /// is resolved by find_codec_or_die, and the native codec_id is overwritten with that
        /// codec's id. Otherwise the default decoder for the current id is used, which is
        /// IntPtr.Zero if none exists.
        /// </summary>
        int choose_decoder(OptionsContext o, ref AVFormatContext s, ref AVStream st, out IntPtr pcodec)
        {
            string codec_name = null;
            pcodec = IntPtr.Zero;
            int i, ret;
            for (i = 0; i < o.nb_codec_names; i++)
            {
                string _str = o.codec_names[i].specifier;
                if ((ret =
                     this.check_stream_specifier(ref s, ref st, _str)) > 0)
                {
                    codec_name = o.codec_names[i].u.str;
                }
                else if (ret < 0)
                {
                    Log.E("codec_names failed");
                    return -1;
                }
            }

            AVCodecContext pCodecCtx =(AVCodecContext) Marshal.PtrToStructure(st.codec, typeof(AVCodecContext));
            if (!string.IsNullOrEmpty(codec_name))
            {
                if(find_codec_or_die(codec_name, pCodecCtx.codec_type,0, out pcodec) == -1)
                {
                    return -1;
                }                
                pCodecCtx.codec_id = ((AVCodec)Marshal.PtrToStructure(pcodec, typeof(AVCodec))).id;
                Marshal.StructureToPtr(pCodecCtx, st.codec, true);
            }
            else
            {
                pcodec = AVCodecDll.avcodec_find_decoder(pCodecCtx.codec_id);
            }
            return 0;
        }

        /// <summary>
        /// Opens every group in list order. Each group gets its own OptionsContext with defaults,
        /// the group's options are applied, and then the callback gets the file name. The first
        /// failure returns its code, and the remaining groups are not opened.
        /// </summary>
        int open_files(OptionGroupList l, string inout, OpenFileCallback open_file)
        {
            for (int i = 0; i < l.nb_groups; i++)
            {
                int ret;
                OptionGroup g = l.groups[i];
                OptionsContext o = new OptionsContext();
                init_options(o);
                o.g = g;
                ret = parse_optgroup(o, g);
                if(ret < 0)
                {
                    Log.E(string.Format("Error parsing options for {0} file {1}.", inout, g.arg));
                    return ret;
                }
                ret = open_file.Invoke(o, g.arg);
                 // Runs after the callback whether or not opening succeeded, but not when option
                 // parsing failed.
                 uninit_options(o);
                if(ret < 0)
                {
                    Log.E(string.Format("Error opening {0} file {1}.", inout, g.arg));
                    return ret;
                }
            }
            return 0;
        }

        void uninit_options(OptionsContext o)
        {
            if(options == null || options.Length == 0)
            {
                return;
            }
            int i = 0;
            OptionDef po = options[i];
            while((++i) < options.Length)
            {
                po = options[i];
            }
        }

        /// <summary>
        /// The extreme values mean "not set": an endless stop and recording time, no size limit,
        /// and no start time.
        /// </summary>
        void init_options(OptionsContext o)
        {
            o.stop_time = long.MaxValue;
            o.mux_max_delay = 0.7f;
            o.start_time = long.MinValue;
            o.recording_time = long.MaxValue;
            o.limit_filesize = ulong.MaxValue;
            o.chapters_input_file = ffmpeg.INT_MAX;
            o.accurate_seek = 1;
        } 

        /// <summary>
        /// Applies a group's options in the order they were collected. A group definition with
        /// nonzero flags accepts only options that share at least one of those flags. The global
        /// group's definition has flags 0, so it accepts everything. The first write error stops
        /// the loop.
        /// </summary>
        int parse_optgroup(OptionsContext optctx, OptionGroup g)
        {
            for (int i = 0; i < g.nb_opts; i++)
            {
                int ret;
                Option o = g.opts[i];
                if (g.group_def.flags != 0 && (g.group_def.flags & o.opt.flags) == 0)
                {
                    Log.E(string.Format("Option {0} ({1}) cannot be applied to {2} {3}" +
                           "-- you are trying to apply an input option to an output file or " +
                           "vice versa. Move this option before the file it belongs to.", o.key, o.opt.help, g.group_def.name, g.arg));                                        
                    return ffmpeg.AVERROR_EINVAL;
                }               

                ret = write_option(optctx, o.opt, o.key, o.val, this);
                if (ret < 0)
                {
                    return ret;
                }
            }                        
            return 0;
        }

        /// <summary>
        /// Builds one OptionGroupList per group definition, in the same order as groups. It also
        /// sets up a global options group with the shared "global" definition and an empty
        /// argument, and starts an empty current group.
        /// </summary>
        int init_parse_context(ref OptionParseContext octx, OptionGroupDef[] groups, int nb_groups)
        {
            if (global_group == null)
            {
                global_group = new OptionGroupDef();
                global_group.name = "global";
            }

            octx.nb_groups = nb_groups;
            octx.groups = new OptionGroupList[octx.nb_groups];
            if (octx.groups == null)
            {
                Log.E("init_parse_context failed");
                return -1;
            }
            for(int i = 0;i < octx.nb_groups;i ++)
            {
                octx.groups[i] = new OptionGroupList();
                octx.groups[i].group_def = groups[i];
            }

            octx.global_opts = new OptionGroup();
            octx.global_opts.group_def = global_group;
            octx.global_opts.arg = "";

            octx.cur_group = new OptionGroup();
            // Calls init_opts on this instance before any argument is read.
            init_opts(this);
            return 0;
        }

        /// <summary>
        /// Splits the arguments into the global group and per-file groups. argv[0] is skipped
        /// because optindex starts at 1. dashdash starts at -2, so the test dashdash + 1 ==
        /// optindex cannot hold until a "--" has been seen.
        /// </summary>
        int split_commandline(ref OptionParseContext octx, int argc, List<string> argv, OptionDef[] options,
                              OptionGroupDef[] groups, int nb_groups)
        {
            int optindex = 1;
            int dashdash = -2;
            if (init_parse_context(ref octx, groups, nb_groups) == -1)
            {
                return -1;
            }

            while (optindex < argc)
            {
                int ret;
                string arg = argv[optindex++];
                // "--" ends the options: the argument after it is a file name even if it starts
                // with '-'. An empty argument or a bare "-" (stdin/stdout) is a file name too.
                if (arg == "--")
                {
                    dashdash = optindex;
                    continue;
                }
                // A length below 2 catches both "" and "-". These, and any word not starting with
                // '-', close a group in list 0 with the word as its file name.
                if (arg.Length < 2 || arg[0] != '-' || dashdash + 1 == optindex)
                {
                    finish_group(ref octx, 0, arg);
                    continue;
                }
                arg = arg.Substring(1);
                // A separator option (for example a group whose separator is "i" matches "-i")
                // takes the next argument as the file name and closes a group in that separator's
                // list.
                if ((ret = match_group_separator(groups, nb_groups, arg)) >= 0)
                {
                    string param;
                    int err;
                    if ((err = GET_ARG(out param, argv, ref optindex)) < 0)
                    {
                        return err;
                    }
                    finish_group(ref octx, ret, param);
                    continue;
                }

                {
                    // Options from the table take their value as follows: OPT_EXIT options take
                    // the next argument if there is one; HAS_ARG options require one; every other
                    // option gets "1".
                    OptionDef po = find_option(options, arg);
                    if (po != null && po.name != null)
                    {
                        string param;
                        if ((po.flags & OPT_EXIT) != 0)
                        {
                            /* optional argument, e.g. -h */
                            param = optindex < argc ? argv[optindex++] : null;
                        }
                        else if ((po.flags & HAS_ARG) != 0)
                        {
                            if ((ret = GET_ARG(out param, argv, ref optindex)) < 0)
                            {
                                return ret;
                            }
                        }
                        else
                        {
                            param = "1";
                        }
                        add_opt(ref octx, po, arg, param);
                        continue;
                    }
                }

                // An unknown name is tried as a library option with the next argument as its
                // value, and that argument is consumed only on success. Any error other than
                // "option not found" aborts.
                if (optindex < argc && argv[optindex] != null)
                {
                    ret = opt_default(null, arg, argv[optindex], this);
                    if (ret >= 0)
                    {
                        optindex++;
                        continue;
                    }
                    if (ret != AVUtil.AVERROR_OPTION_NOT_FOUND())
                    {
                        Log.E(string.Format("Error parsing option '{0}' with argument '{1}'.", arg, argv[optindex]));
                        return ret;
                    }
                }
                // A "no" prefix on a boolean option stores "0". For example, "-nostdin" finds
                // "stdin", and the key kept is "nostdin".
                if (arg.Length > 1 && arg[0] == 'n' && arg[1] == 'o')
                {
                    OptionDef po = find_option(options, arg.Substring(2));
                    if (po != null && po.name != null &&
                        (po.flags & OPT_BOOL) != 0)
                    {
                        add_opt(ref octx, po, arg, "0");
                        continue;
                    }
                }
                Log.E(string.Format("Unrecognized option '{0}'.", arg));
                return AVUtil.AVERROR_OPTION_NOT_FOUND();
            }
            return 0;
        }

        /// <summary>
        /// Consumes the next argument, advancing optindex only when one exists. A missing value
        /// returns -EINVAL.
        /// </summary>
        private int GET_ARG(out string arg, List<string> argv, ref int optindex)
        {
            if ((arg = optindex < argv.Count ? argv[optindex++] : null) == null)
            {
                return -ffmpeg.EINVAL;
            }
            return 0;
        }

        /// <summary>
        /// Flag-type options use AV_DICT_APPEND, so repeated values build up instead of replacing
        /// each other.
        /// </summary>
        static int FLAGS(ref AVOption o)
        {
            return (o.type == AVOptionType.AV_OPT_TYPE_FLAGS ? AVFormatDll.AV_DICT_APPEND : 0);
        }

        /// <summary>
        /// Routes one option to the library option sets. Codec and format options are both tried
        /// and may both match. swscale and swresample are tried only when neither matched. Returns
        /// 0 when any set took the option, the set's error when setting fails, or
        /// AVERROR_OPTION_NOT_FOUND.
        /// </summary>
        public static int opt_default(OptionsContext optctx, string opt, string arg, BaseClass obj)
        {
            AVOption opt_stu;
            int ret = 0;
            string opt_stripped = null;
    
            IntPtr optCtxPtr =AVCodecDll.avcodec_get_class();
            IntPtr fmtPtr =AVFormatDll.avformat_get_class();
            // "debug" and "fdebug" also raise the global log level to debug before being routed
            // like any other option.
            if (string.Compare(opt, "debug") == 0 || string.Compare(opt, "fdebug") == 0)
            {
                AVUtil.av_log_set_level(ffmpeg.AV_LOG_DEBUG);
            }
            int e;
            if ((e = opt.IndexOf(':')) < 0)
            {
                e = opt.Length;
            }
            
            // The codec lookup uses the name without its specifier: "b:v" is looked up as "b". The
            // value is stored under the full key "b:v".
            opt_stripped = opt.Substring(0, e);

            // The second try drops a leading 'v', 'a' or 's', so for example "ab" is looked up as
            // "b". It searches the codec class without child classes.
            if ((opt_find(ref optCtxPtr, opt_stripped, null, 0,ffmpeg.AV_OPT_SEARCH_FAKE_OBJ | ffmpeg.AV_OPT_SEARCH_CHILDREN, out opt_stu)) || 
                ((opt[0] == 'v' || opt[0] == 'a' || opt[0] == 's') &&
                 opt_find(ref optCtxPtr, opt.Substring(1), null, 0, ffmpeg.AV_OPT_SEARCH_FAKE_OBJ, out opt_stu)))
            {
                AVUtil.av_dict_set(ref obj.codec_opts, opt, arg,
                                   opt_stu.type == AVOptionType.AV_OPT_TYPE_FLAGS ? AVFormatDll.AV_DICT_APPEND : 0);
                ret = 1;
            }
            // The format lookup uses the full name, specifier included.
            if (opt_find(ref fmtPtr, opt, null, 0, ffmpeg.AV_OPT_SEARCH_FAKE_OBJ | ffmpeg.AV_OPT_SEARCH_CHILDREN, out opt_stu))
            {
                AVUtil.av_dict_set(ref obj.format_opts, opt, arg,
                                   opt_stu.type == AVOptionType.AV_OPT_TYPE_FLAGS ? AVFormatDll.AV_DICT_APPEND : 0);
                if (ret != 0)
                {
                    Console.WriteLine("Routing option {0} to both codec and muxer layer", opt);
                }
                ret = 1;
            }
            IntPtr pswsoptr = SWScale.sws_get_class();
            if (ret == 0 && opt_find(ref pswsoptr, opt, null, 0,
                                     ffmpeg.AV_OPT_SEARCH_FAKE_OBJ | ffmpeg.AV_OPT_SEARCH_CHILDREN, out opt_stu))
            {
                // swscale options are set directly on the sws_opts object rather than collected in
                // a dictionary, and a rejected value returns its error at once.
                int isval = AVUtil.av_opt_set(obj.sws_opts, opt, arg, 0);
                if (isval < 0)
                {
                    Log.E(string.Format("Error setting option {0}.", opt));                   
                    return isval;
                }
                ret = 1;
            }
            IntPtr pswropts = SWResample.swr_get_class();

            if (ret == 0 && opt_find(ref pswropts, opt, null, 0,
                                     ffmpeg.AV_OPT_SEARCH_FAKE_OBJ | ffmpeg.AV_OPT_SEARCH_CHILDREN, out opt_stu))
            {
                // The value is first checked on a temporary resampler context, which is freed at
                // once. Only a value that passes is stored in swr_opts.
                IntPtr swrctx = SWResample.swr_alloc();
                int val = AVUtil.av_opt_set(swrctx, opt, arg, 0);
                SWResample.swr_free(ref swrctx);
                if (val < 0)
                {
                    Log.E(string.Format("Error setting option {0}.", opt));                    
                    return val;
                }
                AVUtil.av_dict_set(ref obj.swr_opts, opt, arg, opt_stu.type == AVOptionType.AV_OPT_TYPE_FLAGS ? AVFormatDll.AV_DICT_APPEND : 0);
                ret = 1;
            }

            if (ret != 0)
            {
                return 0;
            }

            return AVUtil.AVERROR_OPTION_NOT_FOUND();
        }

        /// <summary>
        /// An option whose flags have none of the 0xE000 bits goes to the global group. Any other
        /// option goes to the group that the next file name will close.
        /// </summary>
        void add_opt(ref OptionParseContext octx, OptionDef opt, string key, string val)
        {          
            OptionGroup group = ((opt.flags & 0xE000) == 0) ? octx.global_opts : octx.cur_group;
            if (group.opts == null)
            {
                group.opts = new List<Option>();
            }
            Option optem;
            optem = new Option();
            optem.opt = opt;
            optem.key = key;
            optem.val = val;
            group.opts.Add(optem);
            group.nb_opts++;
        }

        /// <summary>
        /// Returns the index of the first group definition whose separator equals the option name,
        /// or -1 when none matches.
        /// </summary>
        int match_group_separator(OptionGroupDef[] groups, int nb_groups, string opt)
        {
            for(int i = 0;i < nb_groups;i ++)
            {
                OptionGroupDef p = groups[i];
                if(p.sep != null && string.Compare(p.sep, opt) == 0)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Closes the current group under list group_idx with arg as its file name. The collected
        /// options move to the new group, and so do the pending dictionaries and scaler and
        /// resampler options. The instance pointers are then zeroed and re-initialised, so the next
        /// file starts with nothing pending and the closed group owns what it received.
        /// </summary>
        void finish_group(ref OptionParseContext octx, int group_idx, string arg)
        {
            OptionGroupList list = octx.groups[group_idx];
            OptionGroup g = new OptionGroup();
            if (list.groups == null)
            {
                list.groups = new List<OptionGroup>();
            }
            list.groups.Add(g);
            list.nb_groups++;

            g.arg = arg;
            g.group_def = list.group_def;
            g.sws_opts = sws_opts;
            g.swr_opts = swr_opts;
            g.nb_opts = octx.cur_group.nb_opts;
            g.codec_opts = codec_opts;
            g.format_opts = format_opts;
            g.resample_opts = resample_opts;
            g.opts = octx.cur_group.opts;

            codec_opts = IntPtr.Zero;
            format_opts = IntPtr.Zero;
            resample_opts = IntPtr.Zero;
            sws_opts = IntPtr.Zero;
            swr_opts= IntPtr.Zero;
            init_opts(this);
            // A new current group is started, so options collected after this point belong to the
            // next file.
            octx.cur_group = new OptionGroup();
        }
    }
}
