/*
 * Builds one output file from the parsed options. It trims the time window, allocates the muxer
 * context and creates the output streams. It then embeds attached files, checks leftover codec
 * options, opens the output I/O and fills in metadata and the chapter source. Streams come from
 * two places: unlabeled complex-filter outputs plus an automatic pick of the best video and audio
 * and the first suitable subtitle input, or else explicit stream maps that name a filter label or
 * an input stream. The native AVFormatContext is read once into the managed copy oc_s, passed by
 * ref to the stream helpers, and written back to of.ctx by this method only at its end.
 * init_output_filter turns a pending filter output into a stream and frees that output's in/out
 * entry, which is how a used output stops matching later.
 */
using Zenvitor.Infrastructure.Utility;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// Opening an output file: choosing or mapping its streams, attachments, metadata and
    /// chapters, and binding the outputs of complex filter graphs to new streams.
    /// </summary>
    public partial class VideoConvert : BaseClass
    {
        /// <summary>
        /// Returns 0 on success and -1 on failure, logging most failures. The new OutputFile is
        /// added to output_files before any stream is created, and no later failure path removes
        /// it.
        /// </summary>
        public int OpenOutputFile(OptionsContext o, string filename)
        {
            int err, i, j;
            AVOutputFormat file_oformat;
            OutputFile of;
            OutputStream ost;
            InputStream ist;
            IntPtr opts = IntPtr.Zero;

            // Complex filter graphs are configured before any output stream is created, and a
            // negative result aborts the whole file.
            if (configure_complex_filters() < 0)
            {
                Log.E("Error configuring output filters.");
                return -1;
            }

            // long.MaxValue marks an unset time. When both a stop time and a recording duration
            // are given, the duration is kept and the stop time is dropped.
            if (o.stop_time != long.MaxValue && o.recording_time != long.MaxValue)
            {
                o.stop_time = long.MaxValue;
            }

            // A stop time on its own becomes a duration measured from the start time, with an
            // unset start (long.MinValue) counted as 0. Example: start 2000000 and stop 5000000
            // give recording_time 3000000. A stop at or before the start is discarded and the
            // duration stays unset.
            if (o.stop_time != long.MaxValue && o.recording_time == long.MaxValue)
            {
                long start_time = o.start_time == long.MinValue ? 0 : o.start_time;
                if (o.stop_time <= start_time)
                {
                    o.stop_time = long.MaxValue;
                }
                else
                {
                    o.recording_time = o.stop_time - start_time;
                }
            }

            if (output_files == null)
            {
                output_files = new List<OutputFile>();
            }
            of = new OutputFile();
            output_files.Add(of);
            nb_output_files++;

            // ost_index is the global output-stream number at which this file's streams begin. The
            // later loops run from it up to nb_output_streams so that they touch only this file's
            // streams.
            of.ost_index = nb_output_streams;
            of.recording_time = o.recording_time;
            of.start_time = o.start_time;
            of.limit_filesize = o.limit_filesize;
            of.shortest = o.shortest;
            // of.opts starts as a copy of the format options. It is later handed to avio_open2 and
            // may also receive "preload".
            AVUtil.av_dict_copy(ref of.opts, o.g.format_opts, 0);

            // A filename of "-" selects the pipe protocol.
            if (string.Compare(filename, "-") == 0)
            {
                filename = "pipe:";
            }
            IntPtr oc = IntPtr.Zero;
            // An extension of exactly ".m4r" forces the mp4 muxer. The compare is case-sensitive,
            // so ".M4R" is not matched.
            if (string.Compare(Path.GetExtension(filename), ".m4r") == 0)
            {
                o.format = "mp4";
            }
            // Failure is judged by oc still being null afterwards, not by the returned err.
            err = AVFormatDll.avformat_alloc_output_context2(ref oc, IntPtr.Zero, o.format, filename);
            if (oc == IntPtr.Zero)
            {
                Log.E("avformat_alloc_output_context2 error");
                return -1;
            }
            of.ctx = oc;
            // oc_s is a managed snapshot. Edits made to it here, such as the duration below, reach
            // of.ctx only when the snapshot is written back at the end of this method.
            AVFormatContext oc_s = (AVFormatContext)Marshal.PtrToStructure(of.ctx, typeof(AVFormatContext));
            if (o.recording_time != long.MaxValue)
            {
                oc_s.duration = o.recording_time;
            }
            if (oc_s.oformat == IntPtr.Zero)
            {
                Log.E("OpenOutputFile oc.oformat error");
                return -1;
            }
            // file_oformat supplies the muxer's default video and subtitle codecs and its flags
            // for the checks below.
            file_oformat = (AVOutputFormat)Marshal.PtrToStructure(oc_s.oformat, typeof(AVOutputFormat));

            /* create streams for all unlabeled output pads */
            oc_s.interrupt_callback = int_cb;
            // Every filter-graph output that still has a pending in/out entry and no label gets
            // its own stream. Doing this also turns off automatic selection and mapping of that
            // media type, so inputs do not add a second stream of the same type.
            for (i = 0; i < nb_filtergraphs; i++)
            {
                FilterGraph fg = filtergraphs[i];
                for (j = 0; j < fg.nb_outputs; j++)
                {
                    OutputFilter ofilter = fg.outputs[j];
                    // out_tmp is null once an output has been bound, because init_output_filter
                    // frees it, so outputs that are already used are skipped.
                    if (ofilter.out_tmp == IntPtr.Zero) continue;
                    AVFilterInOut _out = (AVFilterInOut)Marshal.PtrToStructure(ofilter.out_tmp, typeof(AVFilterInOut));

                    // Labelled outputs are left for explicit -map entries below.
                    if (_out.name != IntPtr.Zero) continue;

                    AVFilterContext filter_ctx = (AVFilterContext)Marshal.PtrToStructure(_out.filter_ctx, typeof(AVFilterContext));
                    // The media type comes from the pad at pad_idx on the filter that produces
                    // this output.
                    AVMediaType pad_type = AVFilterDll.avfilter_pad_get_type(filter_ctx.output_pads, _out.pad_idx);
                    switch (pad_type)
                    {
                        case AVMediaType.AVMEDIA_TYPE_VIDEO:
                            o.video_disable = 1;
                            break;
                        case AVMediaType.AVMEDIA_TYPE_AUDIO:
                            o.audio_disable = 1;
                            break;
                        case AVMediaType.AVMEDIA_TYPE_SUBTITLE:
                            o.subtitle_disable = 1;
                            break;
                    }
                    // init_output_filter accepts only video and audio pads, so a subtitle pad sets
                    // subtitle_disable and then fails there.
                    if (init_output_filter(ofilter, o, ref oc_s) == -1)
                    {
                        return -1;
                    }
                }
            }

            // With no stream maps, at most one video stream, one audio stream and one subtitle
            // stream are chosen from all the inputs.
            if (o.nb_stream_maps == 0)
            {
                /* pick the "best" stream of each type */
                string subtitle_codec_name = null;
                // Video is considered only when video is not disabled and the muxer guesses a
                // video codec for this filename.
                if (o.video_disable == 0 && AVFormatDll.av_guess_codec(oc_s.oformat, null, filename, null, AVMediaType.AVMEDIA_TYPE_VIDEO) != AVCodecID.AV_CODEC_ID_NONE)
                {
                    int area, best_score = 0;
                    int best_idx = -1;
                    // When the muxer's answer for its default video codec equals the APIC tag,
                    // only attached-picture streams can win. Otherwise an attached picture scores
                    // an area of 1, so any video with a real frame size beats it.
                    int qcr = AVFormatDll.avformat_query_codec(oc_s.oformat, file_oformat.video_codec, 0);

                    for (i = 0; i < nb_input_streams; i++)
                    {
                        ist = input_streams[i];
                        AVCodecContext dec = (AVCodecContext)Marshal.PtrToStructure(ist.st.codec, typeof(AVCodecContext));
                        // Candidates are ranked by frame area. Example: 1920x1080 (2073600) beats
                        // 1280x720 (921600). Because the test is a strict >, a tie keeps the
                        // earlier stream, and a stream with area 0 never wins while best_score
                        // starts at 0.
                        area = dec.width * dec.height;
                        if (qcr != CommonClass.MKTAG('A', 'P', 'I', 'C'))
                        {
                            if ((ist.st.disposition & AVDisposition.AV_DISPOSITION_ATTACHED_PIC) != 0)
                                area = 1;
                        }

                        if (dec.codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO && area > best_score)
                        {
                            if (qcr != CommonClass.MKTAG('A', 'P', 'I', 'C') || (ist.st.disposition & AVDisposition.AV_DISPOSITION_ATTACHED_PIC) != 0)
                            {
                                best_score = area;
                                best_idx = i;
                            }
                        }
                    }

                    // best_idx stays -1 when no input stream qualified, and then no video stream
                    // is created.
                    if (best_idx >= 0)
                    {
                        if (new_video_stream(o, ref oc_s, best_idx, out ost) == -1)
                        {
                            return -1;
                        }
                    }
                }

                // Audio is ranked by channel count. Example: a 6-channel stream beats a 2-channel
                // one, a tie keeps the earlier stream, and a stream reporting 0 channels is never
                // picked.
                if (o.audio_disable == 0 && AVFormatDll.av_guess_codec(oc_s.oformat, null, filename, null, AVMediaType.AVMEDIA_TYPE_AUDIO) != AVCodecID.AV_CODEC_ID_NONE)
                {
                    int best_score = 0;
                    int best_idx = -1;

                    for (i = 0; i < nb_input_streams; i++)
                    {
                        ist = input_streams[i];
                        AVCodecContext dec = (AVCodecContext)Marshal.PtrToStructure(ist.st.codec, typeof(AVCodecContext));
                        if (dec.codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO && dec.channels > best_score)
                        {
                            best_score = dec.channels;
                            best_idx = i;
                        }
                    }

                    if (best_idx >= 0)
                    {
                        if (new_audio_stream(o, ref oc_s, best_idx, out ost) == -1)
                        {
                            return -1;
                        }
                    }
                }

                // When several codec names carry the "s" specifier, the last one wins.
                for (i = 0; i < o.nb_codec_names; i++)
                {
                    if (string.Compare(o.codec_names[i].specifier, "s") == 0)
                        subtitle_codec_name = o.codec_names[i].u.str;
                }
                // Subtitles are considered only when an encoder exists for the muxer's default
                // subtitle codec or the user named a subtitle codec.
                if (o.subtitle_disable == 0 && (AVCodecDll.avcodec_find_encoder(file_oformat.subtitle_codec) != IntPtr.Zero || subtitle_codec_name != null))
                {
                    for (i = 0; i < nb_input_streams; i++)
                    {
                        AVCodecContext codec = (AVCodecContext)Marshal.PtrToStructure(input_streams[i].st.codec, typeof(AVCodecContext));
                        if (codec.codec_type == AVMediaType.AVMEDIA_TYPE_SUBTITLE)
                        {
                            // The descriptors of the source codec and of the default encoder tell
                            // whether each one handles text subtitles or bitmap subtitles.
                            IntPtr dd = AVCodecDll.avcodec_descriptor_get(codec.codec_id);
                            IntPtr ed = IntPtr.Zero;
                            IntPtr ee = AVCodecDll.avcodec_find_encoder(file_oformat.subtitle_codec);
                            int vprop = 0;
                            int eprop = 0;
                            if (ee != IntPtr.Zero)
                            {
                                ed = AVCodecDll.avcodec_descriptor_get(((AVCodec)Marshal.PtrToStructure(ee, typeof(AVCodec))).id);
                            }

                            AVCodecDescriptor desc = new AVCodecDescriptor();
                            if (dd != IntPtr.Zero)
                            {
                                desc = (AVCodecDescriptor)Marshal.PtrToStructure(dd, typeof(AVCodecDescriptor));
                                vprop = desc.props & (AVDescriptorProperties.AV_CODEC_PROP_TEXT_SUB | AVDescriptorProperties.AV_CODEC_PROP_BITMAP_SUB);
                            }
                            AVCodecDescriptor edesc = new AVCodecDescriptor();
                            if (ed != IntPtr.Zero)
                            {
                                edesc = (AVCodecDescriptor)Marshal.PtrToStructure(ed, typeof(AVCodecDescriptor));
                                eprop = edesc.props & (AVDescriptorProperties.AV_CODEC_PROP_TEXT_SUB | AVDescriptorProperties.AV_CODEC_PROP_BITMAP_SUB);
                            }
                            // A stream is taken when a codec was named, when source and encoder
                            // share the text or bitmap kind, or when both descriptors exist and
                            // either one has no props. Example: text to text is taken, while
                            // bitmap to text with both props set is not. The break keeps only the
                            // first suitable subtitle stream.
                            if (subtitle_codec_name != null || (vprop & eprop) != 0 || (dd != IntPtr.Zero && ed != IntPtr.Zero && (desc.props == 0 || edesc.props == 0)))
                            {
                                if (new_subtitle_stream(o, ref oc_s, i, out ost) == -1)
                                {
                                    return -1;
                                }
                                break;
                            }
                        }
                    }
                }

            }
            else
            {
                // Maps are processed in the order they were given, and each one adds at most one
                // stream.
                for (i = 0; i < o.nb_stream_maps; i++)
                {
                    StreamMap map = o.stream_maps[i];

                    if (map.disabled != 0)
                        continue;

                    // A labelled map binds to the first pending output, searching across all
                    // graphs, whose name equals the label.
                    if (map.linklabel != IntPtr.Zero)
                    {
                        FilterGraph fg;
                        OutputFilter ofilter = null;

                        for (int j1 = 0; j1 < nb_filtergraphs; j1++)
                        {
                            fg = filtergraphs[j1];
                            for (int k = 0; k < fg.nb_outputs; k++)
                            {
                                if (fg.outputs[k].out_tmp != IntPtr.Zero && string.Compare(Marshal.PtrToStringAnsi(((AVFilterInOut)Marshal.PtrToStructure(fg.outputs[k].out_tmp, typeof(AVFilterInOut))).name), Marshal.PtrToStringAnsi(map.linklabel)) == 0)
                                {
                                    ofilter = fg.outputs[k];
                                    break;
                                }
                            }
                            if (ofilter != null)
                                break;
                        }
                        // A label that matches nothing fails the whole file. This covers an output
                        // that was already bound, because its out_tmp has been cleared.
                        if (ofilter == null)
                        {
                            Log.E(string.Format("Output with label '{0}' does not exist in any defined filter graph, or was already used elsewhere.", Marshal.PtrToStringAnsi(map.linklabel)));
                            return -1;
                        }
                        if (init_output_filter(ofilter, o, ref oc_s) == -1)
                        {
                            return -1;
                        }
                    }
                    else
                    {
                        // The global input stream index is the file's first stream index plus the
                        // index within that file. Example: file 1 starting at 3 and stream 2 give
                        // 5.
                        int src_idx = input_files[map.file_index].ist_index + map.stream_index;

                        ist = input_streams[input_files[map.file_index].ist_index + map.stream_index];
                        AVCodecContext codec = (AVCodecContext)Marshal.PtrToStructure(ist.st.codec, typeof(AVCodecContext));
                        // Mapped streams of a disabled media type are skipped silently rather than
                        // treated as errors.
                        if (o.subtitle_disable != 0 && codec.codec_type == AVMediaType.AVMEDIA_TYPE_SUBTITLE)
                            continue;
                        if (o.audio_disable != 0 && codec.codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO)
                            continue;
                        if (o.video_disable != 0 && codec.codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO)
                            continue;
                        if (o.data_disable != 0 && codec.codec_type == AVMediaType.AVMEDIA_TYPE_DATA)
                            continue;

                        // The media type of the mapped input stream decides which kind of output
                        // stream is created.
                        switch (codec.codec_type)
                        {
                            case AVMediaType.AVMEDIA_TYPE_VIDEO:
                                if (new_video_stream(o, ref oc_s, src_idx, out ost) == -1)
                                {
                                    return -1;
                                }
                                break;
                            case AVMediaType.AVMEDIA_TYPE_AUDIO:
                                if (new_audio_stream(o, ref oc_s, src_idx, out ost) == -1)
                                {
                                    return -1;
                                }
                                break;
                            case AVMediaType.AVMEDIA_TYPE_SUBTITLE:
                                if (new_subtitle_stream(o, ref oc_s, src_idx, out ost) == -1)
                                {
                                    return -1;
                                }
                                break;
                            case AVMediaType.AVMEDIA_TYPE_DATA:
                                if (new_data_stream(o, ref oc_s, src_idx, out ost) == -1)
                                {
                                    return -1;
                                }
                                break;
                            case AVMediaType.AVMEDIA_TYPE_ATTACHMENT:
                                if (new_attachment_stream(o, ref oc_s, src_idx, out ost) == -1)
                                {
                                    return -1;
                                }
                                break;
                            // Any other media type ends the file with an error.
                            default:
                                Log.E(string.Format("Cannot map stream #{0}:{1} - unsupported type.", map.file_index, map.stream_index));
                                return -1;
                        }
                    }
                }
            }

            /* handle attached files */
            for (i = 0; i < o.nb_attachments; i++)
            {
                // Each -attach file is read whole into an av_malloc buffer that becomes the
                // extradata of a new attachment stream.
                IntPtr pb = IntPtr.Zero;
                IntPtr attachment;
                long len;

                byte[] val = Encoding.UTF8.GetBytes(o.attachments[i]);
                // The attachment is opened for reading with the same interrupt callback as the
                // muxer, and no extra options are passed.
                if ((err = AVFormatDll.avio_open2(ref pb, val, AVIOFlag.AVIO_FLAG_READ, ref int_cb, IntPtr.Zero)) < 0)
                {
                    Log.E(string.Format("Could not open attachment file {0}.", o.attachments[i]));
                    return -1;
                }
                // A size of zero or an unknown size is rejected, so empty files cannot be
                // attached.
                if ((len = AVFormatDll.avio_size(pb)) <= 0)
                {
                    Log.E(string.Format("Could not get size of the attachment {0}.", o.attachments[i]));
                    return -1;
                }
                // len is narrowed to uint for av_malloc and to int for the read, so the buffer
                // size follows those types.
                if ((attachment = AVUtil.av_malloc((uint)len)) == IntPtr.Zero)
                {
                    Log.E(string.Format("Attachment {0} too large to fit into memory.", o.attachments[i]));
                    return -1;
                }
                AVFormatDll.avio_read(pb, attachment, (int)len);

                // A source index of -1 means the stream has no input stream behind it.
                if (new_attachment_stream(o, ref oc_s, -1, out ost) == -1)
                {
                    return -1;
                }

                // new_attachment_stream marks the stream as a copy, but here stream_copy is reset
                // to 0 and attachment_filename is set. That filename is what makes the stream
                // count as file-fed in the flags loop below.
                ost.stream_copy = 0;
                ost.attachment_filename = o.attachments[i];
                ost.finished = OSTFinished.ENCODER_FINISHED;

                // The encoder context is changed through a managed copy and written back, so the
                // native context owns the attachment buffer and its size.
                AVCodecContext enc_s = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
                enc_s.extradata = attachment;
                enc_s.extradata_size = (int)len;
                Marshal.StructureToPtr(enc_s, ost.enc_ctx, true);

                // Only '/' is treated as a path separator. Example: "fonts/a.ttf" gives filename
                // "a.ttf". AV_DICT_DONT_OVERWRITE keeps any filename the stream metadata already
                // has.
                int p = o.attachments[i].LastIndexOf('/');
                AVStream st = (AVStream)Marshal.PtrToStructure(ost.st, typeof(AVStream));
                AVUtil.av_dict_set(ref st.metadata, "filename", (p >= 0 && p < o.attachments[i].Length) ? o.attachments[i].Substring(p + 1) : o.attachments[i], AVDictFlags.AV_DICT_DONT_OVERWRITE);
                Marshal.StructureToPtr(st, ost.st, true);
                // The reader is closed once its bytes have been copied into the buffer.
                AVFormatDll.avio_close(pb);
            }

            // The loop walks the last oc_s.nb_streams entries of output_streams. Example: 5 output
            // streams, 2 of them in this file, gives indices 3 and 4.
            for (i = (int)(nb_output_streams - oc_s.nb_streams); i < nb_output_streams; i++)
            {
                ost = output_streams[i];
                IntPtr s;
                AVDictionaryEntry t;
                AVStream st = (AVStream)Marshal.PtrToStructure(ost.st, typeof(AVStream));
                // Only stream-copied streams and attached-file streams have a "flags" codec option
                // applied directly to st.codec here.
                if ((ost.stream_copy != 0 || !string.IsNullOrEmpty(ost.attachment_filename)))
                {
                    // AV_DICT_IGNORE_SUFFIX returns the first key that begins with "flags", so
                    // both "flags" and "flags:v" can match.
                    if ((s = AVUtil.av_dict_get(o.g.codec_opts, "flags", IntPtr.Zero, AVDictFlags.AV_DICT_IGNORE_SUFFIX)) != IntPtr.Zero)
                    {
                        t = (AVDictionaryEntry)Marshal.PtrToStructure(s, typeof(AVDictionaryEntry));
                        // A bare "flags" key applies to every stream. A key like "flags:v" puts
                        // the colon at index 5 and the stream specifier after it, which is why the
                        // check reads from index 6.
                        if (t.key.Length == 5 || check_stream_specifier(ref oc_s, ost.st, t.key.Substring(6)) != 0)
                        {
                            // A failure to set the option ends the file with an error.
                            if (AVUtil.av_opt_set(st.codec, "flags", t.value, 0) < 0)
                            {
                                Log.E("Error av_opt_set ost.st.codec.");
                                return -1;
                            }
                        }
                    }
                }
            }

            /* open the files */
            IntPtr unused_opts = strip_specifiers(o.g.codec_opts);
            // Every key that some stream of this file took into its encoder_opts is deleted from
            // unused_opts. What remains was given for this file but taken by none of its streams.
            for (i = of.ost_index; i < nb_output_streams; i++)
            {
                opts = IntPtr.Zero;
                // An empty key with AV_DICT_IGNORE_SUFFIX matches every entry, and passing the
                // previous entry back in moves the walk to the next one.
                while ((opts = AVUtil.av_dict_get(output_streams[i].encoder_opts, "", opts, AVDictFlags.AV_DICT_IGNORE_SUFFIX)) != IntPtr.Zero)
                {
                    AVDictionaryEntry opts_s = (AVDictionaryEntry)Marshal.PtrToStructure(opts, typeof(AVDictionaryEntry));
                    // Setting a null value deletes the key.
                    AVUtil.av_dict_set(ref unused_opts, opts_s.key, null, 0);
                }
            }
            opts = IntPtr.Zero;
            // Among the leftover keys, those that are not codec options, or that are also format
            // options, are ignored. Any other key must be an encoding parameter; a decoding-only
            // option is fatal, while an unused encoding option passes without notice.
            while ((opts = AVUtil.av_dict_get(unused_opts, "", opts, AVDictFlags.AV_DICT_IGNORE_SUFFIX)) != IntPtr.Zero)
            {
                AVDictionaryEntry opts_s = (AVDictionaryEntry)Marshal.PtrToStructure(opts, typeof(AVDictionaryEntry));

                // AV_OPT_SEARCH_FAKE_OBJ lets the option search run on the class pointer alone,
                // without a codec or format object.
                IntPtr priv_class = AVCodecDll.avcodec_get_class();
                IntPtr option = AVUtil.av_opt_find(ref priv_class, opts_s.key, null, 0, AVOptSearchFlags.AV_OPT_SEARCH_CHILDREN | AVOptSearchFlags.AV_OPT_SEARCH_FAKE_OBJ);
                IntPtr format_class = AVFormatDll.avformat_get_class();
                IntPtr format_option = AVUtil.av_opt_find(ref format_class, opts_s.key, null, 0, AVOptSearchFlags.AV_OPT_SEARCH_CHILDREN | AVOptSearchFlags.AV_OPT_SEARCH_FAKE_OBJ);
                if (option == IntPtr.Zero || format_option != IntPtr.Zero)
                    continue;

                AVOption option_s = (AVOption)Marshal.PtrToStructure(option, typeof(AVOption));

                if ((option_s.flags & AVOptFlags.AV_OPT_FLAG_ENCODING_PARAM) == 0)
                {
                    Log.E(string.Format("Codec AVOption {0} ({1}) specified for output file #{2} ({3}) is not an encoding option.\n", opts_s.key, option_s.help != IntPtr.Zero ? Marshal.PtrToStringAnsi(option_s.help) : "", nb_output_files - 1, filename));
                    return -1;
                }
            }

            // unused_opts is freed only when the check loop ends normally; its early return skips
            // this call.
            AVUtil.av_dict_free(ref unused_opts);

            // Formats that need a number in the filename, such as an image sequence, fail with
            // EINVAL when the pattern has none.
            if ((file_oformat.flags & AVFMT_FLAGS.AVFMT_NEEDNUMBER) != 0 && AVFormatDll.av_filename_number_test(oc_s.filename) == 0)
            {
                // The error text is the output filename followed by the message for EINVAL.
                Log.E(string.Format("{0} {1}", oc_s.filename, AVUtil.av_err2str(AVError.EINVAL)));
                return -1;
            }

            // When the muxer writes to a file, overwriting is checked before the file is opened
            // for writing. The open uses the muxer's interrupt callback and the file's format
            // options, and its result goes into the pb field of oc_s.
            if ((file_oformat.flags & AVFMT_FLAGS.AVFMT_NOFILE) == 0)
            {
                if (assert_file_overwrite(filename) == -1)
                {
                    return -1;
                }
                byte[] dest = Encoding.UTF8.GetBytes(filename);
                if ((err = AVFormatDll.avio_open2(ref oc_s.pb, dest, AVIOFlag.AVIO_FLAG_WRITE, ref oc_s.interrupt_callback, ref of.opts)) < 0)
                {
                    System.Console.WriteLine(filename + " avio_open2 " + AVUtil.av_err2str(err));
                    return -1;
                }
            }
            else if (object.Equals(file_oformat.name, "image2") && AVFormatDll.av_filename_number_test(filename) == 0 && assert_file_overwrite(filename) == -1)
            {
                // An image2 output whose name has no frame number is also checked for overwrite,
                // even though the muxer opens the file itself.
                return -1;
            }

            // mux_preload is in seconds and is stored in microseconds. Example: 0.5 gives 500000.
            // It is added to of.opts after the I/O open above has already used those options.
            if (o.mux_preload != 0)
            {
                AVUtil.av_dict_set_int(ref of.opts, "preload", (long)(o.mux_preload * AVUtil.AV_TIME_BASE), 0);
            }
            // mux_max_delay is converted from seconds to microseconds as a float. Example: 0.7
            // gives 700000.
            oc_s.max_delay = (int)(o.mux_max_delay * 1000000.0f);

            // Each metadata map's string starts with an input file number. The text after the
            // character at parse_index is passed on as the input-side specifier; when parse_index
            // is negative, the whole string is passed instead.
            for (i = 0; i < o.nb_metadata_map; i++)
            {
                int parse_index = 0;
                int metadata_input_index = (int)CommonClass.ConvertToLong(o.metadata_map[i].u.str, out parse_index, 0);
                // Only the upper bound is checked here. A negative index means no input file and
                // passes an empty context with flag false.
                if (metadata_input_index >= nb_input_files)
                {
                    Log.E(string.Format("Invalid input file index {0} while processing metadata maps.", metadata_input_index));
                    return -1;
                }

                // An input file without an opened context ends the file with -1 and nothing is
                // logged.
                if (metadata_input_index >= 0 && input_files[metadata_input_index].ctx == IntPtr.Zero)
                    return -1;
                AVFormatContext metadata_input_s = metadata_input_index < 0 ? new AVFormatContext() : (AVFormatContext)Marshal.PtrToStructure(input_files[metadata_input_index].ctx, typeof(AVFormatContext));
                var f = metadata_input_s;
                bool flag = false;
                if (metadata_input_index >= 0)
                    flag = true;
                if (copy_metadata(o.metadata_map[i].specifier, parse_index >= 0 ? o.metadata_map[i].u.str.Substring(parse_index + 1) : o.metadata_map[i].u.str, ref oc_s, ref f, o, flag) == -1)
                {
                    return -1;
                }
                // copy_metadata receives the input context by ref, so any change it makes is
                // written back to that input file's native context.
                if (flag)
                {
                    Marshal.StructureToPtr(f, input_files[metadata_input_index].ctx, true);
                }
            }

            // chapters_input_file set to int.MaxValue means automatic selection: the first input
            // that has chapters, or -1 when none has any. Example: 3 inputs with chapters only in
            // input 1 gives 1. Any other out-of-range value is an error.
            if (o.chapters_input_file >= nb_input_files)
            {
                if (o.chapters_input_file == int.MaxValue)
                {
                    o.chapters_input_file = -1;
                    for (i = 0; i < nb_input_files; i++)
                    {
                        // An input file without an opened context ends the file with -1.
                        if (input_files[i].ctx == IntPtr.Zero)
                            return -1;
                        if (((AVFormatContext)Marshal.PtrToStructure(input_files[i].ctx, typeof(AVFormatContext))).nb_chapters != 0)
                        {
                            o.chapters_input_file = i;
                            break;
                        }
                    }
                }
                else
                {
                    Log.E(string.Format("Invalid input file index {0}in chapter mapping.", o.chapters_input_file));
                    return -1;
                }
            }

            /* copy global metadata by default */
            if (o.metadata_global_manual == 0 && nb_input_files != 0)
            {
                // Global metadata comes from the first input and does not overwrite keys that are
                // already set. "duration" is dropped when the recording time is limited, and
                // "creation_time" is always dropped.
                if (input_files[0].ctx == IntPtr.Zero)
                    return -1;
                AVFormatContext metadata_input_s = (AVFormatContext)Marshal.PtrToStructure(input_files[0].ctx, typeof(AVFormatContext));
                AVUtil.av_dict_copy(ref oc_s.metadata, metadata_input_s.metadata, AVDictFlags.AV_DICT_DONT_OVERWRITE);

                if (o.recording_time != long.MaxValue)
                {
                    AVUtil.av_dict_set(ref oc_s.metadata, "duration", null, 0);
                }
                AVUtil.av_dict_set(ref oc_s.metadata, "creation_time", null, 0);
            }

            /* copy stream metadata by default */
            if (o.metadata_streams_manual == 0)
            {
                // Each stream of this file with an input source copies that stream's metadata
                // without overwriting. Streams with source_index -1, such as filter-fed and
                // attached-file streams, are skipped. Re-encoded streams lose the copied "encoder"
                // key.
                for (i = of.ost_index; i < nb_output_streams; i++)
                {
                    if (output_streams[i].source_index >= 0)
                    {
                        InputStream ist1 = input_streams[output_streams[i].source_index];
                        AVStream st = (AVStream)Marshal.PtrToStructure(output_streams[i].st, typeof(AVStream));
                        AVUtil.av_dict_copy(ref st.metadata, ist1.st.metadata, AVDictFlags.AV_DICT_DONT_OVERWRITE);
                        if (output_streams[i].stream_copy == 0)
                        {
                            AVUtil.av_dict_set(ref st.metadata, "encoder", null, 0);
                        }
                        Marshal.StructureToPtr(st, output_streams[i].st, true);
                    }
                }
            }

            /* process manually set metadata */
            for (i = 0; i < o.nb_metadata; i++)
            {
                // Each manual entry has the form key=value plus a specifier that selects global,
                // stream or chapter metadata.
                IntPtr m = IntPtr.Zero;
                char type;
                string val;

                string stream_spec = null;
                int index = 0;
                int ret;
                int j1;

                // The split is made at the first '='. Example: "title=a=b" gives key "title" and
                // value "a=b", and an entry with no '=' is an error.
                int eq = o.metadata[i].u.str.IndexOf('=');
                if (eq < 0)
                {
                    Log.E(string.Format("No '=' character in metadata string {0}.", o.metadata[i].u.str));
                    return -1;
                }
                string key = o.metadata[i].u.str.Substring(0, eq);
                val = o.metadata[i].u.str.Substring(eq + 1);
                // parse_meta_type leaves index at 0 and stream_spec null when the specifier gives
                // neither.
                if (parse_meta_type(o.metadata[i].specifier, out type, ref index, ref stream_spec) == -1)
                    return -1;

                // With 's', every stream matching stream_spec receives the key. The native stream
                // pointer array is copied out first so that each stream can be read and written
                // back.
                if (type == 's')
                {
                    IntPtr[] stream_s = new IntPtr[oc_s.nb_streams];
                    if (oc_s.nb_streams > 0)
                        Marshal.Copy(oc_s.streams, stream_s, 0, (int)oc_s.nb_streams);
                    for (j1 = 0; j1 < oc_s.nb_streams; j1++)
                    {
                        if ((ret = check_stream_specifier(ref oc_s, stream_s[j1], stream_spec)) > 0)
                        {
                            AVStream st = (AVStream)Marshal.PtrToStructure(stream_s[j1], typeof(AVStream));
                            // An empty value is passed as null, which deletes the key. Example:
                            // "title=" removes the title.
                            AVUtil.av_dict_set(ref st.metadata, key, !string.IsNullOrEmpty(val) ? val : null, 0);
                            Marshal.StructureToPtr(st, stream_s[j1], true);
                        }
                        else if (ret < 0)
                        {
                            // A negative result from the stream specifier check ends the file.
                            Log.E("error parse_meta_type");
                            return -1;
                        }
                    }
                }
                else
                {
                    switch (type)
                    {
                        // 'g' edits the output's global metadata.
                        case 'g':
                            m = oc_s.metadata;
                            break;
                        case 'c':
                            // 'c' needs an index inside the output's current chapter list.
                            if (index < 0 || index >= oc_s.nb_chapters)
                            {
                                Log.E(string.Format("Invalid chapter index {0} in metadata specifier.", index));
                                return -1;
                            }
                            // The chapter pointer is read from the chapters array at index times
                            // the pointer size.
                            m = ((AVChapter)Marshal.PtrToStructure(Marshal.ReadIntPtr(oc_s.chapters, index * IntPtr.Size), typeof(AVChapter))).metadata;
                            break;
                        // 'p' passes parse_meta_type but is rejected here, as is any other type.
                        default:
                            Log.E(string.Format("Invalid metadata specifier {0}", o.metadata[i].specifier));
                            return -1;
                    }
                    // m is a copy of the dictionary pointer. av_dict_set may allocate a new
                    // dictionary or free an emptied one, so m is written back to its owner.
                    AVUtil.av_dict_set(ref m, key, !string.IsNullOrEmpty(val) ? val : null, 0);
                    if (type == 'g')
                    {
                        // For global metadata, the possibly new dictionary pointer goes back into
                        // oc_s.
                        oc_s.metadata = m;
                    }
                    else
                    {
                        // For a chapter, the pointer is written straight into the native chapter's
                        // metadata field at its marshalled offset.
                        Marshal.WriteIntPtr(Marshal.ReadIntPtr(oc_s.chapters, index * IntPtr.Size), (int)Marshal.OffsetOf(typeof(AVChapter), "metadata"), m);
                    }
                }
            }
            // This single write-back publishes every change made to oc_s, including the duration,
            // interrupt callback, pb, max_delay and metadata.
            Marshal.StructureToPtr(oc_s, of.ctx, true);
            return 0;
        }

        /// <summary>
        /// Parses a metadata specifier and sets type to its first character, or to 'g' when arg is
        /// null or empty. 's' may be followed by ':' and a stream specifier, while 'c' and 'p' may
        /// be followed by ':' and an index. Returns 0, or -1 on a bad type or a malformed 's'.
        /// </summary>
        private int parse_meta_type(string arg, out char type, ref int index, ref string stream_spec)
        {
            if (!string.IsNullOrEmpty(arg))
            {
                int i = 0;
                type = arg[0];
                switch (arg[0])
                {
                    case 'g':
                        break;
                    case 's':
                        // After 's', only ':' or the end of the string is allowed. Example: "sx"
                        // is an error.
                        if (++i < arg.Length && arg[i] != ':')
                        {
                            Log.E(string.Format("Invalid metadata specifier {0}.", arg));
                            return -1;
                        }
                        // "s" alone gives an empty stream specifier, and "s:a" gives "a".
                        stream_spec = i < arg.Length && arg[i] == ':' ? arg.Substring(i + 1) : "";
                        break;
                    case 'c':
                    case 'p':
                        // For 'c' and 'p', the index is parsed only after a ':'. Example: "c:2"
                        // gives 2, while "c" or "cx" leave index unchanged without an error.
                        if (++i < arg.Length && arg[i] == ':')
                            index = (int)CommonClass.ConvertToLong(arg.Substring(++i), out i, 0);
                        break;
                    default:
                        Log.E(string.Format("Invalid metadata type {0}.", arg[0]));
                        return -1;
                }
            }
            else
                type = 'g';
            return 0;
        }

        /// <summary>
        /// This appends the input chapters that overlap the output window, shifted by the start
        /// time and the file offset. AVError.ENOMEM signals an allocation failure.
        /// </summary>
        private int copy_chapters(InputFile ifile, OutputFile ofile, int copy_metadata)
        {
            // A missing output or input context returns -1, and an allocation failure returns
            // AVError.ENOMEM.
            if (ofile.ctx == IntPtr.Zero)
                return -1;
            AVFormatContext os = (AVFormatContext)Marshal.PtrToStructure(ofile.ctx, typeof(AVFormatContext));
            if (ifile.ctx == IntPtr.Zero)
                return -1;
            AVFormatContext Is = (AVFormatContext)Marshal.PtrToStructure(ifile.ctx, typeof(AVFormatContext));
            // The output's chapter pointer array is grown to hold every input chapter up front,
            // including chapters that are skipped later.
            IntPtr p = AVUtil.av_realloc_f(os.chapters, Is.nb_chapters + os.nb_chapters, (uint)IntPtr.Size);
            if (p == IntPtr.Zero)
                return AVError.ENOMEM;
            os.chapters = p;

            IntPtr[] chapters = new IntPtr[Is.nb_chapters];
            if (Is.nb_chapters > 0)
                Marshal.Copy(Is.chapters, chapters, 0, (int)Is.nb_chapters);
            for (int i = 0; i < Is.nb_chapters; i++)
            {
                IntPtr buf;
                IntPtr InC = chapters[i];
                // The window is moved into each chapter's time base. Example: a start of 10 s,
                // ts_offset 0 and time_base 1/1000 give ts_off 10000, and a 5 s recording time
                // gives rt 5000.
                long start_time = ofile.start_time == long.MinValue ? 0 : ofile.start_time;
                AVChapter inChapter = (AVChapter)Marshal.PtrToStructure(InC, typeof(AVChapter));
                long ts_off = AVUtil.av_rescale_q(start_time - ifile.ts_offset, AVUtil.AV_TIME_BASE_Q(), inChapter.time_base);
                long rt = ofile.recording_time == long.MaxValue ? long.MaxValue : AVUtil.av_rescale_q(ofile.recording_time, AVUtil.AV_TIME_BASE_Q(), inChapter.time_base);
                // A chapter that ends before the window starts is skipped.
                if (inChapter.end < ts_off)
                    continue;
                // Chapters are walked in stored order, and the first one that starts after the
                // window's end stops the loop.
                if (rt != long.MaxValue && inChapter.start > rt + ts_off)
                    break;

                buf = AVUtil.av_mallocz((uint)Marshal.SizeOf(typeof(AVChapter)));
                if (buf == IntPtr.Zero)
                    return AVError.ENOMEM;

                AVChapter outChapter = (AVChapter)Marshal.PtrToStructure(buf, typeof(AVChapter));
                outChapter.id = inChapter.id;
                outChapter.time_base = inChapter.time_base;
                // Times are shifted and clamped. Example with ts_off 10000 and rt 5000: 8000–12000
                // becomes 0–2000, and 12000–20000 becomes 2000–5000.
                outChapter.start = CommonClass.FFMAX(0, inChapter.start - ts_off);
                outChapter.end = CommonClass.FFMIN(rt, inChapter.end - ts_off);

                if (copy_metadata != 0)
                {
                    AVUtil.av_dict_copy(ref outChapter.metadata, inChapter.metadata, 0);
                }
                // The buffer was freshly zeroed, so there is no old content to release before the
                // struct is written.
                Marshal.StructureToPtr(outChapter, buf, false);

                // The pointer is stored at the current count, and the count then grows by one.
                Marshal.WriteIntPtr(os.chapters, (int)os.nb_chapters++ * IntPtr.Size, buf);
            }
            // The grown array and its new count reach the native output context only through this
            // write-back.
            Marshal.StructureToPtr(os, ofile.ctx, true);
            return 0;
        }

        /// <summary>
        /// Creates an output stream fed by the filter output in ofilter.out_tmp and links the two
        /// both ways. Only video and audio pads are accepted. Stream copy on that stream is
        /// rejected, as is any -vf/-af/-filter or -filter_script given for it. The output filter is
        /// then configured and out_tmp is freed. Returns 0 or -1.
        /// </summary>
        private int init_output_filter(OutputFilter ofilter, OptionsContext o, ref AVFormatContext oc)
        {
            OutputStream ost;
            AVFilterInOut map = (AVFilterInOut)Marshal.PtrToStructure(ofilter.out_tmp, typeof(AVFilterInOut));

            AVFilterContext filter_ctx = (AVFilterContext)Marshal.PtrToStructure(map.filter_ctx, typeof(AVFilterContext));
            AVMediaType pad_type = AVFilterDll.avfilter_pad_get_type(filter_ctx.output_pads, map.pad_idx);
            switch (pad_type)
            {
                case AVMediaType.AVMEDIA_TYPE_VIDEO:
                    if (new_video_stream(o, ref oc, -1, out ost) == -1)
                    {
                        return -1;
                    }
                    break;
                case AVMediaType.AVMEDIA_TYPE_AUDIO:
                    if (new_audio_stream(o, ref oc, -1, out ost) == -1)
                    {
                        return -1;
                    }
                    break;
                default:
                    Log.E("Only video and audio filters are supported currently.");
                    return -1;
            }

            // A source_index of -1 marks a filter-fed stream, so default stream metadata copying
            // skips it.
            ost.source_index = -1;
            ost.filter = ofilter;

            ofilter.ost = ost;
            // These checks run after the stream has been created and linked, so a failure still
            // leaves the new stream in place.
            if (ost.stream_copy != 0)
            {
                Log.E(string.Format("Streamcopy requested for output stream {0}:{1}, which is fed from a complex filtergraph. Filtering and streamcopy cannot be used together.", ost.file_index, ost.index));
                return -1;
            }

            if (ost.avfilter != null && (ost.filters != null || ost.filters_script != null))
            {
                string opt = ost.filters != null ? "-vf/-af/-filter" : "-filter_script";
                Log.E(string.Format("{0} '{1}' was specified through the {2} option for output stream {3}:{4}, which is fed from a complex filtergraph.{5} and -filter_complex cannot be used together for the same stream.", ost.filters != null ? "Filtergraph" : "Filtergraph script", ost.filters != null ? ost.filters : ost.filters_script, opt, ost.file_index, ost.index, opt));
                return -1;
            }
            if (configure_output_filter(ofilter.graph, ofilter, ref map) < 0)
            {
                Log.E("Error configure_output_filter.");
                return -1;
            }

            // Freeing out_tmp clears it, which makes this output invisible to later label searches
            // and to the unlabeled-output loop.
            AVFilterDll.avfilter_inout_free(ref ofilter.out_tmp);
            return 0;
        }

        /// <summary>
        /// Data streams support only stream copy. Encoding is rejected after new_output_stream has
        /// already created the stream.
        /// </summary>
        private int new_data_stream(OptionsContext o, ref AVFormatContext oc, int source_index, out OutputStream ost)
        {
            if (new_output_stream(o, ref oc, AVMediaType.AVMEDIA_TYPE_DATA, source_index, out ost) == -1)
            {
                return -1;
            }
            if (ost.stream_copy == 0)
            {
                Log.E("Data stream encoding not supported yet (only streamcopy)");
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Attachment streams are marked as copied and as finished for encoding, so no encoder ever
        /// runs for them. OpenOutputFile then resets stream_copy for attached files.
        /// </summary>
        private int new_attachment_stream(OptionsContext o, ref AVFormatContext oc, int source_index, out OutputStream ost)
        {
            if (new_output_stream(o, ref oc, AVMediaType.AVMEDIA_TYPE_ATTACHMENT, source_index, out ost) == -1)
            {
                return -1;
            }
            ost.stream_copy = 1;
            ost.finished = OSTFinished.ENCODER_FINISHED;
            return 0;
        }
    }
}
