/*
 * Turns ffmpeg-style command-line options into settings on native FFmpeg structures. It covers
 * subtitle output streams, encoder choice, codec option filtering, filter descriptions, metadata
 * maps, matrix coefficients and overwrite checks, and it declares the option and stream holder
 * types. Per-stream options live in OptionsContext as SpecifierOpt lists with nb_ counts. Each
 * list is scanned in order, and check_stream_specifier decides whether an entry applies to a
 * stream, so the last matching entry wins. Native structures are copied out with
 * Marshal.PtrToStructure and edited. They are then written back with StructureToPtr or WriteIntPtr
 * at a field offset, because edits to the copy alone never reach native memory. Failures are
 * logged and reported as -1, or as IntPtr.Zero where a dictionary is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Zenvitor.Infrastructure.Utility;
using System.Drawing;
using FFMpegVideoConvert;
using System.Runtime.InteropServices;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// 对应转换文件
    /// </summary>
    public partial class VideoConvert : BaseClass
    {
        /// <summary>
        /// Signature for an encode step: codec context and packet by reference, the frame as a raw
        /// pointer, and a got-packet flag returned through gotpkt.
        /// </summary>
        private delegate int EncodeCallback(ref AVCodecContext avctxt, ref AVPacket pkt, IntPtr frame, out int gotpkt);

        /// <summary>
        /// Creates the output stream through new_output_stream, then applies the per-stream
        /// subtitle options: copy_initial_nonkeyframes always, and frame size only when the stream
        /// is encoded. Returns 0, or -1 after logging. Edits are made on a managed copy of the
        /// codec context and written back only on the success path, so any early -1 leaves the
        /// native context untouched.
        /// </summary>
        private int new_subtitle_stream(OptionsContext o, ref AVFormatContext oc, int source_index, out OutputStream ost)
        {
            if (new_output_stream(o, ref oc, AVMediaType.AVMEDIA_TYPE_SUBTITLE, source_index, out ost) == -1)
                return -1;
            // Managed copy of the native encoder context; nothing set on it is visible natively
            // until StructureToPtr near the end.
            AVCodecContext subtitle_enc = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
            subtitle_enc.codec_type = AVMediaType.AVMEDIA_TYPE_SUBTITLE;


            // Scans every entry and does not stop at the first match, so a later matching entry
            // overrides an earlier one. For example, entries "s"=1 then "s:0"=0 leave subtitle
            // stream 0 with 0. check_stream_specifier returns >0 for a match, 0 for no match and
            // <0 for a bad specifier.
            for (int i = 0; i < o.nb_copy_initial_nonkeyframes; i++)
            {

                string spec = o.copy_initial_nonkeyframes[i].specifier;
                int ret;

                if ((ret = check_stream_specifier(ref oc, ost.st, spec)) > 0)
                    ost.copy_initial_nonkeyframes = o.copy_initial_nonkeyframes[i].u.i;
                else if (ret < 0)
                {
                    Log.E("error copy_initial_nonkeyframes");
                    return -1;
                }
            }

            // Frame size matters only when encoding; for stream copy (stream_copy set by
            // choose_encoder) the size options are not even scanned.
            if (ost.stream_copy == 0)
            {
                string frame_size = null;

                for (int i = 0; i < o.nb_frame_sizes; i++)
                {

                    string spec = o.frame_sizes[i].specifier;
                    int ret;

                    if ((ret = check_stream_specifier(ref oc, ost.st, spec)) > 0)
                        frame_size = o.frame_sizes[i].u.str;
                    else if (ret < 0)
                    {
                        Log.E("error frame_sizes");
                        return -1;
                    }
                }
                // Null means no frame-size entry matched this stream, so the width and height from
                // new_output_stream stay as they are.
                if (!string.IsNullOrEmpty(frame_size))
                {
                    // av_parse_video_size fills both dimensions from text such as "640x480",
                    // giving width 640 and height 480; a negative result rejects the string.
                    if (AVUtil.av_parse_video_size(ref subtitle_enc.width, ref subtitle_enc.height, frame_size) < 0)
                    {
                        Log.E(string.Format("Invalid frame size: {0}.", frame_size));
                        return -1;
                    }
                }

            }

            // Publishes the codec type and any parsed size into the native context owned by
            // ost.enc_ctx.
            Marshal.StructureToPtr(subtitle_enc, ost.enc_ctx, true);

            return 0;
        }

        /// <summary>
        /// Reads one line from s into str, without the '\n', by collecting bytes into an FFmpeg
        /// dynamic buffer and decoding them as UTF-8. Returns -1 only when the buffer cannot be
        /// allocated; otherwise 0, including at end of input.
        /// </summary>
        private int get_line(ref AVIOContext s,out string str)
        {
            IntPtr line = IntPtr.Zero;
            byte[] buf = null;
            str = null;

            int i;

            if (AVFormatDll.avio_open_dyn_buf(ref line) < 0)
            {
                Log.E("Could not alloc buffer for reading preset.");
                return -1;
            }

            // avio_r8 yields 0 at end of input, so the loop also stops when the last line has no
            // newline. The sbyte cast makes bytes of 0x80 and above negative, which still differ
            // from 0 and '\n' and are collected.
            while ((i = (sbyte)AVFormatDll.avio_r8(ref s)) != 0 && (char)i != '\n')
            {
                AVFormatDll.avio_w8(line, i);
            }

            // The closing zero byte is written into the buffer; it ends the line and is not
            // part of the text.
            AVFormatDll.avio_w8(line, 0);
            // Hands the collected bytes over as buf and closes the dynamic buffer; line is not
            // used after this.
            AVFormatDll.avio_close_dyn_buf(line, ref buf);

            if (buf == null)
                 str = null;
            else
                str = Encoding.UTF8.GetString(buf).TrimEnd('\0');
            return 0;

        }

        private int get_preset_file_2(string preset_name,string codec_name,ref IntPtr s)
        {
            return -1;
        }

        /// <summary>
        /// Builds a new dictionary holding only the entries of opts that apply to stream st as
        /// codec options. Keys of the form "name:spec" are kept only when spec matches st. A key is
        /// accepted if it is a generic codec-context option, a private option of the codec, or if
        /// no codec is known; otherwise a media-letter prefix is tried. The caller receives the new
        /// dictionary. When no codec was passed in, codec is overwritten by the lookup.
        /// </summary>
        private IntPtr filter_codec_opts(IntPtr opts, AVCodecID codec_id, ref AVFormatContext s,
         ref AVStream st, ref AVCodec codec, bool bcodec)
        {
            // av_dict_set allocates the dictionary on first insert, so when nothing matches the
            // result stays IntPtr.Zero, the same value returned for a bad specifier.
            IntPtr ret = IntPtr.Zero;
            IntPtr prev = IntPtr.Zero;

            // Encoder options are selected when s is an output context, and decoder options for
            // an input context. The media-type bit is ORed in below.
            int flags = s.oformat != IntPtr.Zero ? AVFormatDll.AV_OPT_FLAG_ENCODING_PARAM : AVFormatDll.AV_OPT_FLAG_DECODING_PARAM;
            // Stays '\0' for media types other than video, audio and subtitle, which have no
            // prefix letter.
            char prefix = '\0';

            // The AVCodecContext class, searched with AV_OPT_SEARCH_FAKE_OBJ so options can be
            // looked up without a context instance.
            IntPtr cc = AVCodecDll.avcodec_get_class();

            // When bcodec is false, the codec is looked up by codec_id. Only when none is found
            // is every key accepted by the !bcodec test further down.
            if (!bcodec) {
                IntPtr pcodec;
                if (s.oformat != IntPtr.Zero)
                {
                    pcodec = AVCodecDll.avcodec_find_encoder(codec_id);
                }
                else
                {
                    pcodec = AVCodecDll.avcodec_find_decoder(codec_id);
                }
                // From here bcodec means "a codec is known", whether it was passed in or found by
                // id.
                bcodec = pcodec != IntPtr.Zero;
                if (bcodec)
                    codec = (AVCodec)Marshal.PtrToStructure(pcodec, typeof(AVCodec));
            }

            // The stream's codec type selects both the prefix letter and the media flag bit that
            // av_opt_find must match.
            AVCodecContext codec_ctx = (AVCodecContext)Marshal.PtrToStructure(st.codec, typeof(AVCodecContext));
            switch (codec_ctx.codec_type)
            {
                case AVMediaType.AVMEDIA_TYPE_VIDEO:
                    prefix = 'v';
                    flags |= AVFormatDll.AV_OPT_FLAG_VIDEO_PARAM;
                    break;
                case AVMediaType.AVMEDIA_TYPE_AUDIO:
                    prefix = 'a';
                    flags |= AVFormatDll.AV_OPT_FLAG_AUDIO_PARAM;
                    break;
                case AVMediaType.AVMEDIA_TYPE_SUBTITLE:
                    prefix = 's';
                    flags |= AVFormatDll.AV_OPT_FLAG_SUBTITLE_PARAM;
                    break;
            }

            // AV_DICT_IGNORE_SUFFIX makes the empty key match every entry, so the loop visits each
            // option in turn. prev carries the position from one call to the next.
            while ((prev = AVUtil.av_dict_get(opts, "", prev, AVUtil.AV_DICT_IGNORE_SUFFIX)) != IntPtr.Zero) 
            {
                string spec = null;
                AVDictionaryEntry t = (AVDictionaryEntry)Marshal.PtrToStructure(prev,typeof(AVDictionaryEntry));
                // Splits "name:spec". spec keeps the colon, which Substring(1) drops below.
                // Example: "b:v:0" gives index 1, spec ":v:0", checked as "v:0".
                int index = t.key.IndexOf(':');
                if (index >= 0)
                {
                    spec = t.key.Substring(index);
                }

                StringBuilder key = new StringBuilder(t.key);

                // With a match, a NUL is written at the colon. Native calls read strings only up
                // to the first zero, so "b:v:0" reaches av_opt_find and av_dict_set as "b". No
                // match skips the entry; a negative result aborts the whole filter.
                if (index >= 0)
                {
                    int ret1 = check_stream_specifier(ref s, ref st, spec.Substring(1));
                    if (ret1 == 1)
                        key[index] = '\0';
                    else if (ret1 == 0)
                        continue;
                    else
                        return IntPtr.Zero;
                }

                t.key = key.ToString();

                // Tried in order: generic codec-context option, any key at all when no codec is
                // known, then the codec's own private class. Accepted entries keep their name.
                if (AVUtil.av_opt_find(ref cc, t.key, null, flags, AVUtil.AV_OPT_SEARCH_FAKE_OBJ) != IntPtr.Zero ||
                    !bcodec ||
                    (codec.priv_class != IntPtr.Zero &&
                    AVUtil.av_opt_find(ref codec.priv_class, t.key, null, flags, AVUtil.AV_OPT_SEARCH_FAKE_OBJ) != IntPtr.Zero))
                {
                    AVUtil.av_dict_set(ref ret, t.key, t.value, 0);
                }
                else if (t.key[0] == prefix && AVUtil.av_opt_find(ref cc, t.key.Substring(1), null, flags, AVUtil.AV_OPT_SEARCH_FAKE_OBJ) != IntPtr.Zero)
                {
                    AVUtil.av_dict_set(ref ret, t.key.Substring(1), t.value, 0);
                }

                // t is a managed copy of the entry, so restoring the colon here does not change
                // the entry inside opts.
                if (index >= 0)
                {
                    key = new StringBuilder(t.key);
                    key[index] =':';
                    t.key = key.ToString();
                }
            }

            return ret;
        }


        /// <summary>
        /// Same filtering as the overload above, but the codec is given as a pointer and nothing is
        /// handed back. IntPtr.Zero means "look it up by codec_id", and the lookup result stays
        /// local. The codec structure is re-read for each entry.
        /// </summary>
        private IntPtr filter_codec_opts(IntPtr opts, AVCodecID codec_id, ref AVFormatContext s, ref AVStream st, IntPtr pcodec)
        {
            IntPtr ret = IntPtr.Zero;
            IntPtr prev = IntPtr.Zero;

            int flags = s.oformat != IntPtr.Zero ? AVFormatDll.AV_OPT_FLAG_ENCODING_PARAM : AVFormatDll.AV_OPT_FLAG_DECODING_PARAM;
            char prefix = '\0';

            IntPtr cc = AVCodecDll.avcodec_get_class();

            // After this block pcodec may still be IntPtr.Zero, which later makes every key
            // acceptable.
            if (pcodec == IntPtr.Zero)
            {
                if (s.oformat != IntPtr.Zero)
                {
                    pcodec = AVCodecDll.avcodec_find_encoder(codec_id);
                }
                else
                {
                    pcodec = AVCodecDll.avcodec_find_decoder(codec_id);
                }
            }

            AVCodecContext codec_ctx = (AVCodecContext)Marshal.PtrToStructure(st.codec, typeof(AVCodecContext));

            switch (codec_ctx.codec_type)
            {
                case AVMediaType.AVMEDIA_TYPE_VIDEO:
                    prefix = 'v';
                    flags |= AVFormatDll.AV_OPT_FLAG_VIDEO_PARAM;
                    break;
                case AVMediaType.AVMEDIA_TYPE_AUDIO:
                    prefix = 'a';
                    flags |= AVFormatDll.AV_OPT_FLAG_AUDIO_PARAM;
                    break;
                case AVMediaType.AVMEDIA_TYPE_SUBTITLE:
                    prefix = 's';
                    flags |= AVFormatDll.AV_OPT_FLAG_SUBTITLE_PARAM;
                    break;
            }

            while ((prev = AVUtil.av_dict_get(opts, "", prev, AVUtil.AV_DICT_IGNORE_SUFFIX)) != IntPtr.Zero)
            {
                string spec = null;
                AVDictionaryEntry t = (AVDictionaryEntry)Marshal.PtrToStructure(prev, typeof(AVDictionaryEntry));
                int index = t.key.IndexOf(':');
                if (index >= 0)
                {
                    spec = t.key.Substring(index);
                }

                StringBuilder key = new StringBuilder(t.key);

                if (index >= 0)
                {
                    int ret1 = check_stream_specifier(ref s, ref st, spec.Substring(1));
                    if (ret1 == 1)
                        key[index] = '\0';
                    else if (ret1 == 0)
                        continue;
                    else
                        return IntPtr.Zero;
                }

                t.key = key.ToString();

                // A fresh default each pass, so a stale codec from a previous entry cannot leak
                // in.
                AVCodec codec=new AVCodec();

                // If no codec could be found, codec stays default and priv_class is zero. The
                // pcodec == IntPtr.Zero test below then accepts every key.
                if (pcodec != IntPtr.Zero)
                {
                    codec=(AVCodec)Marshal.PtrToStructure(pcodec,typeof(AVCodec));
                }

                if (AVUtil.av_opt_find(ref cc, t.key, null, flags, AVUtil.AV_OPT_SEARCH_FAKE_OBJ) != IntPtr.Zero ||
                    pcodec == IntPtr.Zero || 
                    (codec.priv_class != IntPtr.Zero &&
                    AVUtil.av_opt_find(ref codec.priv_class, t.key, null, flags, AVUtil.AV_OPT_SEARCH_FAKE_OBJ) != IntPtr.Zero))
                {
                    AVUtil.av_dict_set(ref ret, t.key, t.value, 0);
                }
                else if (t.key[0] == prefix && AVUtil.av_opt_find(ref cc, t.key.Substring(1), null, flags, AVUtil.AV_OPT_SEARCH_FAKE_OBJ) != IntPtr.Zero)
                {
                    AVUtil.av_dict_set(ref ret, t.key.Substring(1), t.value, 0);
                }

                if (index >= 0)
                {
                    key = new StringBuilder(t.key);
                    key[index] = ':';
                    t.key = key.ToString();
                }
            }

            return ret;
        }

        /// <summary>
        /// Picks the encoder for ost from the last codec-name entry whose specifier matches the
        /// stream. With no entry, the codec id is guessed from the output format and file name.
        /// "copy" marks stream copy and leaves codectxt unchanged. Any other name goes through
        /// find_codec_or_die. codectxt is a managed copy held by the caller, who must write it
        /// back; ost is a class, so its fields change in place.
        /// </summary>
        private int choose_encoder(OptionsContext o, ref AVFormatContext s, OutputStream ost, ref AVCodecContext codectxt)
        {
            string codec_name = null;
            for (int i = 0; i < o.nb_codec_names; i++)
            {
                string spec = o.codec_names[i].specifier;
                int ret;

                if ((ret = check_stream_specifier(ref s, ost.st, spec)) > 0)
                    codec_name = o.codec_names[i].u.str;
                else if (ret < 0)
                {
                    Log.E("error codec_names");
                    return -1;
                }

            }

            if (string.IsNullOrEmpty(codec_name))
            {
                // av_guess_codec returns the default codec id of s.oformat for
                // codectxt.codec_type.
                codectxt.codec_id = AVFormatDll.av_guess_codec(s.oformat, null, s.filename, null, codectxt.codec_type);
                AVCodecDll.avcodec_find_encoder(codectxt.codec_id);
                // enc may be IntPtr.Zero when no encoder exists for the guessed id; benc is set
                // either way.
                ost.enc = AVCodecDll.avcodec_find_encoder(codectxt.codec_id);
                ost.benc = true;
            }
            else if (string.Compare(codec_name, "copy") == 0)
            {
                ost.stream_copy = 1;
            }
            else
            {
                IntPtr enc = IntPtr.Zero;
                if (find_codec_or_die(codec_name, codectxt.codec_type, 1, out enc)==-1)
                {
                    return -1;
                }
                ost.enc = enc;
                ost.benc = true;

                // The codec id is taken from the chosen encoder so that codectxt agrees with
                // ost.enc.
                AVCodec cc = (AVCodec)Marshal.PtrToStructure(ost.enc, typeof(AVCodec));

                codectxt.codec_id = cc.id;
               
            }

            return 0;
        }

        /// <summary>
        /// Resolves name to an encoder (encoder != 0) or a decoder. Returns 0 with pcodec set, or
        /// -1 after logging. On a type mismatch pcodec is left non-zero even though -1 is returned,
        /// so callers must test the return value rather than the pointer.
        /// </summary>
        private int find_codec_or_die(string name, AVMediaType type, int encoder, out IntPtr pcodec)
        {
            IntPtr codec_desc = IntPtr.Zero;
            AVCodecDescriptor desc;

            string codec_string = encoder!=0?"encoder" : "decoder";

            pcodec = encoder!=0?AVCodecDll.avcodec_find_encoder_by_name(name):AVCodecDll.avcodec_find_decoder_by_name(name);

            if (pcodec == IntPtr.Zero)
            {
                // Fallback when no implementation carries the name: the name is treated as a codec
                // descriptor name, and the default encoder or decoder for that descriptor's id is
                // used.
                if ((codec_desc = AVCodecDll.avcodec_descriptor_get_by_name(name)) != IntPtr.Zero)
                {
                    desc = (AVCodecDescriptor)Marshal.PtrToStructure(codec_desc, typeof(AVCodecDescriptor));
                    pcodec = encoder!=0?AVCodecDll.avcodec_find_encoder(desc.id) : AVCodecDll.avcodec_find_decoder(desc.id);
                }
            }

            if (pcodec == IntPtr.Zero)
            {
                Log.E(string.Format("Unknown {0} '{1}'", codec_string, name));
                return -1;
            }

            // Rejects a codec of the wrong media type, for example an audio encoder named for a
            // video stream.
            if (((AVCodec)Marshal.PtrToStructure(pcodec, typeof(AVCodec))).type != type)
            {
                Log.E(string.Format("Invalid {0} type '{1}'.", codec_string, name));
                return -1;
            }

            return 0;
        }


        /// <summary>
        /// Stream copy passes packets through unfiltered, so any filter text on the stream is a
        /// conflict. The message shows the inline filter when both are set, else the script name.
        /// </summary>
        private int check_streamcopy_filters(OptionsContext o, ref AVFormatContext oc, OutputStream ost, AVMediaType type)
        {
            if (!string.IsNullOrEmpty( ost.filters_script) || !string.IsNullOrEmpty(ost.filters))
            {
                Log.E(string.Format("{0}'{1}' was defined for {2} output stream {3}:{4} but codec copy was selected, Filtering and streamcopy cannot be used together.", !string.IsNullOrEmpty(ost.filters) ? "Filtergraph" : "Filtergraph script",
                    !string.IsNullOrEmpty(ost.filters) ? ost.filters : ost.filters_script, AVUtil.av_get_media_type_string(type), ost.file_index, ost.index));
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Chooses the filter description for ost. Both -filter and -filter_script is an error. A
        /// script file's contents are used first, then inline text; otherwise a pass-through:
        /// "null" for video, "anull" for every other type. The reported file number is
        /// nb_output_files.
        /// </summary>
        private int get_ost_filters(OptionsContext o, ref AVFormatContext oc, OutputStream ost, out string str)
        {
            str = null;
            AVStream st = (AVStream)Marshal.PtrToStructure(ost.st, typeof(AVStream));
            if (!string.IsNullOrEmpty(ost.filters_script) && !string.IsNullOrEmpty(ost.filters))
            {
                Log.E(string.Format("Both -filter and -filter_script set for output stream {0}:{1}.", nb_output_files, st.index));
                return -1;
            }

            // If the script cannot be opened or read, read_file returns null, str is null and this
            // method still returns 0.
            if (!string.IsNullOrEmpty(ost.filters_script))
                str = read_file(ost.filters_script);
            else if (!string.IsNullOrEmpty(ost.filters))
            {
                str = ost.filters;
            }
            else
            {
                AVCodecContext codec = (AVCodecContext)Marshal.PtrToStructure(st.codec, typeof(AVCodecContext));

                str = codec.codec_type == AVMediaType.AVMEDIA_TYPE_VIDEO ? "null" : "anull";
            }

            return 0;
        }

        /// <summary>
        /// Reads a whole file through avio, so any path avio can open is accepted. The file is
        /// copied in 1024-byte chunks into a dynamic buffer and returned as UTF-8 text. Returns
        /// null when opening, buffer allocation or buffer closing fails.
        /// </summary>
        private string read_file(string filename)
        {
            IntPtr pb = IntPtr.Zero;
            IntPtr outBuf = IntPtr.Zero;
            byte[] file_name_buffer = System.Text.Encoding.UTF8.GetBytes(filename);

            
            int ret=AVFormatDll.avio_open(ref pb, file_name_buffer, AVIOFlag.AVIO_FLAG_READ);

            
            byte[] buffer=new byte[1024];
            byte[] str = null;

            if (ret < 0)
            {
                Log.E(String.Format( "Error opening file {0}.", filename));
                return null;
            }

            ret = AVFormatDll.avio_open_dyn_buf(ref outBuf);

            if (ret < 0)
            {
                AVFormatDll.avio_closep(ref pb);
                return null;
            }

            // avio_read returns the byte count, or 0 or less at end or on error; only the ret
            // bytes actually read are appended.
            while ((ret = AVFormatDll.avio_read(pb, buffer, 1024)) > 0)
            {
               AVFormatDll.avio_write(outBuf, buffer, ret);
            }

            // A closing zero byte is added so that the buffer ends with a terminator. It is not
            // part of the decoded text.
            AVFormatDll.avio_w8(outBuf, 0);
            AVFormatDll.avio_closep(ref pb);
            // Closes the source first, then takes the accumulated bytes into str; a negative ret
            // here means no text is returned.
            ret = AVFormatDll.avio_close_dyn_buf(outBuf, ref str);


            if (ret < 0)
            {
                return null;
            }

            string value = Encoding.UTF8.GetString(str).TrimEnd('\0');

            AVUtil.av_free(str);
            return value;
        }

        /// <summary>
        /// Parses 64 comma-separated integers into 64 16-bit values at dest, so dest needs 128
        /// bytes. Values are truncated to short. Anything after the 64th value is ignored. Fewer
        /// than 64 values is an error that names the index of the last value read.
        /// </summary>
        private int parse_matrix_coeffs(IntPtr dest, string str)
        {
            int i;
            int posi = 0;
            int ret = 0;
            string tmp = str;
            for (i = 0; i < 64; i++)
            {
                int tmp2 = 0;
                CommonClass.atoi(tmp, ref tmp2);
                Marshal.WriteInt16(dest, i * 2, (short)tmp2);

                // Stopping before the comma search lets the 64th value end the string without a
                // trailing comma.
                if (i == 63)
                    break;

                // Example of the error path: "1,2" writes 1 at offset 0, moves to "2", writes 2 at
                // offset 2, then finds no comma and reports coeff 1.
                posi = tmp.IndexOf(',');
                if (posi < 0)
                {
                    Log.E(string.Format("Syntax error in matrix {0} at coeff {1}", str, i));
                    return -1;
                }
                tmp = tmp.Substring(posi + 1);
            }

            return ret;
        }

        /// <summary>
        /// Valid indices are 0 to nb_elems - 1; with 2 chapters, index 2 fails. The int/uint
        /// comparison is done as long, so the explicit negative test is what rejects -1.
        /// </summary>
        private int METADATA_CHECK_INDEX(int index, uint nb_elems,string desc)
        {
            if (index < 0 || index >= nb_elems)
            {
                Log.E(string.Format("Invalid {0} index {1} while processing metadata maps.", desc, index));
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Selects the metadata dictionary pointer by type letter. 'g' is the global one, 'c' the
        /// chapter at index and 'p' the program at index, both bounds-checked. 's' leaves meta as
        /// it was, because copy_metadata resolves streams itself. Any other letter gives -1. meta
        /// is a copy of the pointer, so a caller that replaces the dictionary must store it back.
        /// </summary>
        private int SET_DICT(char type, ref IntPtr meta, ref AVFormatContext context, int index)
        {
            switch (type)
            {
                case 'g':
                    meta = context.metadata;
                    break;
                case 'c':
                    if (METADATA_CHECK_INDEX(index, context.nb_chapters, "chapter")==-1)
                        return -1;
                    // chapters is a native array of pointers, so the index is scaled by
                    // IntPtr.Size before reading the element.
                    AVChapter chapter = (AVChapter)Marshal.PtrToStructure(Marshal.ReadIntPtr(context.chapters,index*IntPtr.Size),typeof(AVChapter));
                    meta = chapter.metadata;
                    break;
                case 'p':
                    if (METADATA_CHECK_INDEX(index, context.nb_programs, "program") == -1)
                        return -1;
                    AVProgram program = (AVProgram)Marshal.PtrToStructure(Marshal.ReadIntPtr(context.programs, index * IntPtr.Size), typeof(AVProgram));
                    meta = program.metadata;
                    break;
                default: return -1;
                case 's':
                    break;
            }

            return 0;
        }

        /// <summary>
        /// Handles one metadata map from inspec to outspec. Both specs are parsed, the matching
        /// manual flags are set in o, both dictionaries are resolved, and the input entries are
        /// copied without overwriting keys already in the output. When flag is false, only the
        /// manual flags are set, from the output spec alone, and nothing is copied.
        /// </summary>
        private int copy_metadata(string outspec,string inspec,ref AVFormatContext oc,ref AVFormatContext ic,OptionsContext o,bool flag)
        {
            IntPtr meta_in = IntPtr.Zero;
            IntPtr meta_out = IntPtr.Zero;
            int ret=0;
            int index=0;

            char type_in, type_out;

            string out_spec_ptr = null, in_spec_ptr = null;

            int in_idx=0, out_idx=0;

            if (parse_meta_type(inspec, out type_in, ref in_idx, ref in_spec_ptr)==-1)
                return -1;

            if (parse_meta_type(outspec, out type_out, ref out_idx, ref out_spec_ptr)==-1)
                return -1;

            if (!flag)
            {
                // An empty output spec counts for all three categories, so it sets every manual
                // flag.
                if (type_out == 'g' || string.IsNullOrEmpty(outspec))
                    o.metadata_global_manual = 1;
                if (type_out == 's' || string.IsNullOrEmpty(outspec))
                    o.metadata_streams_manual = 1;
                if (type_out == 'c' || string.IsNullOrEmpty(outspec))
                    o.metadata_chapters_manual = 1;
                return 0;
            }

            // A category named on either side counts as manually mapped.
            if (type_in == 'g' || type_out == 'g')
                o.metadata_global_manual = 1;
            if (type_in == 's' || type_out == 's')
                o.metadata_streams_manual = 1;
            if (type_in == 'c' || type_out == 'c')
                o.metadata_chapters_manual = 1;

            if (SET_DICT(type_in, ref meta_in, ref ic, in_idx) == -1)
                return -1;

            if (SET_DICT(type_out, ref meta_out, ref oc, out_idx) == -1)
                return -1;

            // Only the first input stream matching the specifier is used. meta_in starts as
            // IntPtr.Zero because SET_DICT leaves it alone for 's', so no match, or a match with
            // no metadata, ends in the error below.
            if (type_in == 's')
            {
                for (index = 0; index < ic.nb_streams; index++)
                {
                    if ((ret = check_stream_specifier(ref ic, Marshal.ReadIntPtr(ic.streams,index*IntPtr.Size), in_spec_ptr))>0)
                    {
                        meta_in=((AVStream)Marshal.PtrToStructure(Marshal.ReadIntPtr(ic.streams,index*IntPtr.Size),typeof(AVStream))).metadata;
                        break;
                    }
                    else if (ret < 0)
                    {
                        Log.E("error metadata");
                        return -1;
                    }
                }
                if (meta_in == IntPtr.Zero)
                {
                    Log.E(string.Format("Stream specifier {0} does not match  any streams.",in_spec_ptr)) ;
                    return -1;
                }
            }

            // Unlike the input side there is no break, so every matching output stream receives
            // the copy.
            if (type_out == 's')
            {
                for (index = 0; index < oc.nb_streams; index++)
                {
                    if ((ret = check_stream_specifier(ref oc, Marshal.ReadIntPtr(oc.streams,index*IntPtr.Size), out_spec_ptr))>0)
                    {
                         meta_out=((AVStream)Marshal.PtrToStructure(Marshal.ReadIntPtr(oc.streams,index*IntPtr.Size),typeof(AVStream))).metadata;

                         // meta_out is a local copy of the stream's dictionary pointer. If
                         // av_dict_copy allocates a new dictionary, that pointer is stored back
                         // into the stream.
                         AVUtil.av_dict_copy(ref meta_out, meta_in, (int)AV_DICT.AV_DICT_DONT_OVERWRITE);
                         Marshal.WriteIntPtr(Marshal.ReadIntPtr(oc.streams, index * IntPtr.Size), (int)Marshal.OffsetOf(typeof(AVStream), "metadata"), meta_out);
                    }
                    else if (ret < 0)
                    {
                        Log.E("error smeta");
                        return -1;
                    }
                }
            }
            else
            {
                // Covers 'g', 'c' and 'p'; meta_out was chosen by SET_DICT, and
                // AV_DICT_DONT_OVERWRITE keeps any existing output keys.
                AVUtil.av_dict_copy(ref meta_out, meta_in, (int)AV_DICT.AV_DICT_DONT_OVERWRITE);
                // meta_out is a copy of the pointer SET_DICT chose, so a dictionary av_dict_copy
                // had to allocate is stored back where it came from.
                if (type_out == 'g')
                    oc.metadata = meta_out;
                else if (type_out == 'c')
                    Marshal.WriteIntPtr(Marshal.ReadIntPtr(oc.chapters, out_idx * IntPtr.Size), (int)Marshal.OffsetOf(typeof(AVChapter), "metadata"), meta_out);
                else if (type_out == 'p')
                    Marshal.WriteIntPtr(Marshal.ReadIntPtr(oc.programs, out_idx * IntPtr.Size), (int)Marshal.OffsetOf(typeof(AVProgram), "metadata"), meta_out);
            }

            return 0;
        }


        private void term_exit_sigsafe()
        {

        }

        public void term_exit()
        {
            term_exit_sigsafe();
        }

        /// <summary>
        /// Returns -1 when both -y and -n are given, or when a local file already exists and
        /// overwriting is neither allowed nor, when asked about, agreed to. Non-file protocols are
        /// never checked.
        /// </summary>
        private int assert_file_overwrite(string filename)
        {
            if (file_overwrite!=0 && no_file_overwrite!=0)
            {
                Log.E("Error, both -y and -n supplied. Exiting.");
                return -1;
            }

            if (file_overwrite == 0)
            {

                // A plain path reports the "file" protocol; avio_check with no access flags
                // returns 0 when the file exists, so only existing local files are checked.
                IntPtr proto = AVFormatDll.avio_find_protocol_name(filename);
                if (proto != IntPtr.Zero && string.Compare(Marshal.PtrToStringAnsi(proto), "file") == 0 && AVFormatDll.avio_check(filename, 0) == 0)
                {
                    if (stdin_interaction != 0 && no_file_overwrite == 0)
                    {
                        term_exit();
                        // The program has no console to read the answer from, so it is asked in
                        // a dialog; anything but Yes keeps the file and stops.
                        if (System.Windows.Forms.MessageBox.Show(string.Format("File {0} already exists. Overwrite?", filename), "", System.Windows.Forms.MessageBoxButtons.YesNo) != System.Windows.Forms.DialogResult.Yes)
                        {
                            Log.E("Not overwriting - exiting");
                            return -1;
                        }
                        // Restores the terminal state undone by term_exit before the dialog.
                        term_init();
                    }
                    else
                    {
                        // Without interaction, or with -n given, an existing file stops the run
                        // after a notice.
                        System.Windows.Forms.MessageBox.Show(string.Format("File {0} already exists. Exiting.", filename));
                        return -1;
                    }
                }
            }
            return 0;
        }


        /// <summary>
        /// Configures every filter graph not yet built, with bgraph false meaning unconfigured.
        /// Graphs already built are skipped, and the first negative result is returned at once.
        /// </summary>
        private int configure_complex_filters()
        {
            int i;
            int ret = 0;
            for (i = 0; i < nb_filtergraphs; i++)
            {
                if (!filtergraphs[i].bgraph)
                {
                    if ((ret = configure_filtergraph(filtergraphs[i]))<0)
                    {
                        return ret;
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Handler for one input or output file, given its option context and the file name.
        /// </summary>
        public delegate int OpenFileCallback(OptionsContext op, string str);



    }

    /// <summary>
    /// Option state for one input or output file. Each specifier list is paired with an nb_ count,
    /// and the methods here loop up to that count, so the count must not exceed the list length.
    /// Each SpecifierOpt carries a stream specifier and its value in u.
    /// </summary>
    public class OptionsContext
    {
        public OptionGroup g;

        /* input/output options */
        public long start_time;
        public string format;

        /// <summary>
        /// Scanned by choose_encoder; u.str holds an encoder name or "copy".
        /// </summary>
        public List<SpecifierOpt> codec_names;

        public int nb_codec_names;
        public List<SpecifierOpt> audio_channels;
        public int nb_audio_channels;
        public List<SpecifierOpt> audio_sample_rate;
        public int nb_audio_sample_rate;
        public List<SpecifierOpt> frame_rates;
        public int nb_frame_rates;
        /// <summary>
        /// Scanned by new_subtitle_stream; u.str holds a size string such as "640x480".
        /// </summary>
        public List<SpecifierOpt> frame_sizes;
        public int nb_frame_sizes;
        public List<SpecifierOpt> frame_pix_fmts;
        public int nb_frame_pix_fmts;

        /* input options */
        public long input_ts_offset;
        public int rate_emu;
        public int accurate_seek;

        public SpecifierOpt[] ts_scale;
        public int nb_ts_scale;
        public SpecifierOpt[] dump_attachment;
        public int nb_dump_attachment;

        public SpecifierOpt[] hwaccels;
        public int nb_hwaccels;
        public SpecifierOpt[] hwaccel_devices;
        public int nb_hwaccel_devices;

        /* output options */
        public List<StreamMap> stream_maps;
        public int nb_stream_maps;
        public AudioChannelMap[] audio_channel_maps;
        public int nb_audio_channel_maps;
        /// <summary>
        /// Set to 1 by copy_metadata whenever a map names that category.
        /// </summary>
        public int metadata_global_manual;
        public int metadata_streams_manual;
        public int metadata_chapters_manual;
        public List<string> attachments;
        public int nb_attachments;

        public int chapters_input_file;

        public long recording_time;
        public long stop_time;
        public ulong limit_filesize;
        public float mux_preload;
        public float mux_max_delay;
        public int shortest;

        public int video_disable;
        public int audio_disable;
        public int subtitle_disable;
        public int data_disable;

        public int[] streamid_map;
        public int nb_streamid_map;

        public SpecifierOpt[] metadata;
        public int nb_metadata;

        public List<SpecifierOpt> max_frames;
        public int nb_max_frames;
        public SpecifierOpt[] bitstream_filters;
        public int nb_bitstream_filters;
        public SpecifierOpt[] codec_tags;
        public int nb_codec_tags;
        public SpecifierOpt[] sample_fmts;
        public int nb_sample_fmts;

        public List<SpecifierOpt> qscale;
        public int nb_qscale;
        public SpecifierOpt[] forced_key_frames;
        public int nb_forced_key_frames;
        public SpecifierOpt[] force_fps;
        public int nb_force_fps;
        public List<SpecifierOpt> frame_aspect_ratios;
        public int nb_frame_aspect_ratios;
        public SpecifierOpt[] rc_overrides;
        public int nb_rc_overrides;
        public SpecifierOpt[] intra_matrices;
        public int nb_intra_matrices;
        public SpecifierOpt[] inter_matrices;
        public int nb_inter_matrices;
        public SpecifierOpt[] chroma_intra_matrices;
        public int nb_chroma_intra_matrices;
        public SpecifierOpt[] top_field_first;
        public int nb_top_field_first;
        public SpecifierOpt[] metadata_map;
        public int nb_metadata_map;
        public SpecifierOpt[] presets;
        public int nb_presets;
        /// <summary>
        /// Scanned by new_subtitle_stream, which reads u.i.
        /// </summary>
        public SpecifierOpt[] copy_initial_nonkeyframes;
        public int nb_copy_initial_nonkeyframes;
        public SpecifierOpt[] copy_prior_start;
        public int nb_copy_prior_start;

        public List<SpecifierOpt> filters;
        public int nb_filters;
        public SpecifierOpt[] filter_scripts;
        public int nb_filter_scripts;
        public SpecifierOpt[] reinit_filters;
        public int nb_reinit_filters;

        public SpecifierOpt[] fix_sub_duration;
        public int nb_fix_sub_duration;
        public SpecifierOpt[] canvas_sizes;
        public int nb_canvas_sizes;
        public SpecifierOpt[] pass;
        public int nb_pass;
        public SpecifierOpt[] passlogfiles;
        public int nb_passlogfiles;
        public SpecifierOpt[] guess_layout_max;
        public int nb_guess_layout_max;
        public SpecifierOpt[] apad;
        public int nb_apad;
        public SpecifierOpt[] discard;
        public int nb_discard;
    }

    /// <summary>
    /// Option group with its parsed options and the native option dictionaries for codec, format,
    /// resampling and scaling.
    /// </summary>
    public class OptionGroup
    {
        /**
         * Option group (or NULL if this group is task-specific) and
         * file-specific options for the group.
         *
         * g->group_def is NULL for task-level options, but for all the contexts
         * the pointers should be always set to valid ones.
         */
        public OptionGroupDef group_def;
        public string arg;

        public List<Option> opts;
        public int nb_opts;
        public IntPtr codec_opts;
        public IntPtr format_opts;
        public IntPtr resample_opts;
        public IntPtr sws_opts;
        public IntPtr swr_opts;
    }

    /// <summary>
    /// Describes one option: flags is an OR of the bit constants below, for example HAS_ARG |
    /// OPT_INT = 0x0081 for an option taking an integer argument.
    /// </summary>
    public class OptionDef
    {
        public string name;
        public int flags;

        public OptionTarget u;
        public string help;
        public string argname;


        public const int HAS_ARG = 0x0001;
        public const int OPT_BOOL = 0x0002;
        public const int OPT_EXPERT = 0x0004;
        public const int OPT_STRING = 0x0008;
        public const int OPT_VIDEO = 0x0010;
        public const int OPT_AUDIO = 0x0020;
        public const int OPT_INT = 0x0080;
        public const int OPT_FLOAT = 0x0100;
        public const int OPT_SUBTITLE = 0x0200;
        public const int OPT_INT64 = 0x0400;
        public const int OPT_EXIT = 0x0800;
        public const int OPT_DATA = 0x1000;
        public const int OPT_PERFILE = 0x2000;  /* the option is per-file (currently ffmpeg-only).
                                               implied by OPT_OFFSET or OPT_SPEC */
        public const int OPT_OFFSET = 0x4000;  /* option is specified as an offset in a passed optctx */
        public const int OPT_SPEC = 0x8000;  /* option is to be stored in an array of SpecifierOpt.
                                            Implies OPT_OFFSET. Next element after the offset is
                                            an int containing element count in the array. */
        public const int OPT_TIME = 0x10000;
        public const int OPT_DOUBLE = 0x20000;
        public const int OPT_INPUT = 0x40000;
        public const int OPT_OUTPUT = 0x80000;
    }

    public class OutputFile
    {
        public IntPtr ctx;
        public IntPtr opts;
        public int ost_index;       /* index of the first stream in output_streams */
        public long recording_time;  /* desired length of the resulting file in microseconds */
        public long start_time;      /* start time in microseconds */
        public ulong limit_filesize; /* filesize limit expressed in bytes */
        public int shortest;         /* whether to stop encoding when the shortest stream is done
                                      * encoding */

    }

    /// <summary>
    /// Per-output-stream state shared by the setup methods. choose_encoder sets enc, benc and
    /// stream_copy; new_subtitle_stream edits the context at enc_ctx; get_ost_filters and
    /// check_streamcopy_filters read filters and filters_script.
    /// </summary>
    public class OutputStream
    {
        /* source stream */
        public int file_index;          /* file index */
        public int index;               /* stream index in the output file */
        public int source_index;        /* InputStream index */
        public IntPtr st;
        public int encoding_needed;     /* true if encoding needed for this stream */
        public int frame_number;
        /* input pts and corresponding output pts
        for A/V sync */
        public InputStream sync_ist;
        public long sync_opts;       /* output frame counter, could be changed to some true timestamp */

        public long first_pts;       /* dts of the first packet sent to the muxer */
        public long last_mux_dts;    /* the last dts sent to the muxer */
        public IntPtr bitstream_filters;

        /// <summary>
        /// Native codec context pointer; code here edits a managed copy and writes it back with
        /// StructureToPtr.
        /// </summary>
        public IntPtr enc_ctx;
        /// <summary>
        /// Set to true by choose_encoder whenever it assigns enc, even when enc is IntPtr.Zero.
        /// </summary>
        public bool benc;
        public IntPtr enc;
        public long max_frames;
        public IntPtr filtered_frame;

        /* video only */
        public AVRational frame_rate;
        public int force_fps;
        public int top_field_first;
        public AVRational frame_aspect_ratio;

        public long[] forced_kf_pts;
        public int forced_kf_count;
        public int forced_kf_index;
        public string forced_keyframes;
        /// <summary>
        /// Preallocated with five slots.
        /// </summary>
        public double[] forced_keyframes_expr_const_values = new double[5];
        public IntPtr forced_keyframes_pexpr;

        /* audio only */
        public int[] audio_channels_map;            /* list of the channels id to pick from the source stream */
        public int audio_channels_mapped;           /* number of channels in audio_channels_map */

        public string logfile_prefix;
        public IntPtr logfile;

        public OutputFilter filter;
        public string avfilter;
        public string filters;
        public string filters_script;

        public long sws_flags;
        public IntPtr encoder_opts;
        public IntPtr swr_opts;
        public IntPtr resample_opts;
        public string apad;
        public OSTFinished finished;
        public int unavailable;                     /* true if the steram is unavailable (possibly temporarily) */

        /// <summary>
        /// Set to 1 by choose_encoder for "copy"; when nonzero, new_subtitle_stream skips
        /// frame-size handling.
        /// </summary>
        public int stream_copy;
        public string attachment_filename;
        public int copy_initial_nonkeyframes;
        public int copy_prior_start;

        public int keep_pix_fmt;
        public IntPtr parser;

        /* stats */
        public ulong data_size;             /* size of all muxed packets */
        public ulong packets_written;       /* number of muxed packets */
        public ulong frames_encoded;        /* also sum of nb_frames_dup */
        public ulong samples_encoded;

    }


    /* Each input stream is associated with one or more (input)filters and one or more output streams.
     * Each input filter has an OutputFilter source and each output stream has an InputFilter destination.
     * Properties which are not part of the filter and/or stream abstraction but are common to multiple
     * streams/filters are stored in the corresponding OutputFilter/InputStream structures.
     *
     */
    public class InputStream
    {
        public int file_index;
        public AVStream st;
        public int discard;             /* true if stream data should be discarded */
        public int user_set_discard;
        public int decoding_needed;     /* non zero if the packets must be decoded in 'raw_fifo', see DECODING_FOR_* */
        /// <summary>
        /// Bit values for decoding_needed; both can be set at once, giving 3.
        /// </summary>
        public const int DECODING_FOR_OST = 1;
        public const int DECODING_FOR_FILTER = 2;

        public IntPtr dec_ctx;
        public IntPtr dec;
        public IntPtr decoded_frame;
        public IntPtr filter_frame;
        public bool bfilter_frame;
        public long start;                 /* time when read started */
    /* predicted dts of the next packet read for this stream or (when there are
     * several frames in a packet) of the next frame in current packet (in AV_TIME_BASE units) */
        public long next_dts;
        public long dts;  
    
        public long next_pts;  ///< synthetic pts for the next decode frame (in AV_TIME_BASE units)
        public long pts;       ///< current pts of the decoded frame  (in AV_TIME_BASE units)
        public int wrap_correction_done;
        public long filter_in_rescale_delta_last;
        public double ts_scale;
        public int saw_first_ts;
        public int showed_multi_packet_warning;
        public IntPtr decoder_opts;
        public AVRational framerate;

        public int top_field_first;
        public int guess_layout_max;
        public int resample_height;
        public int resample_width;
        public int resample_pix_fmt;
        public int resample_sample_fmt;
        public int resample_sample_rate;
        public int resample_channels;
        public ulong resample_channel_layout;

        public int fix_sub_duration;

        public PrevSubStruct prev_sub;

        /// <summary>
        /// Holds the previous decoded subtitle together with its got_output and ret results.
        /// </summary>
        public struct PrevSubStruct
        {
            public int got_output;
            public int ret;
            public AVSubtitle subtitle;
        };

        public Sub2VideoStruct sub2video;

        /// <summary>
        /// State for turning subtitles into video frames: the timestamps, the frame pointer and the
        /// frame size w by h.
        /// </summary>
        public struct Sub2VideoStruct
        {
            public long last_pts;
            public long end_pts;
            public IntPtr frame;
            public int w, h;
        }

        public int dr1;
        public List<InputFilter> filters;
        public int nb_filters;

        public int reinit_filters;

        public HWAccelID hwaccel_id;
        public string hwaccel_device;
        public HWAccelID active_hwaccel_id;
        public IntPtr hwaccel_ctx;
        public HwaccelUninitCallback hwaccel_uninit;
        public HwaccelGetBufferCallabck hwaccel_get_buffer;
        public HwaccelRetrieveDataCallback hwaccel_retrieve_data;
        public AVPixelFormat hwaccel_pix_fmt;
        public AVPixelFormat hwaccel_retrieved_pix_fmt;

        /* stats */
        public ulong data_size;        /* demuxed packets */
        public ulong nb_packets;
        public ulong frames_decoded;
        public ulong samples_decoded;

        public delegate void HwaccelUninitCallback(IntPtr s);
        public delegate int HwaccelGetBufferCallabck(ref AVCodecContext s, ref AVFrame frame, int flags);
        public delegate int HwaccelRetrieveDataCallback(IntPtr s, ref AVFrame frame);
    }

    /// <summary>
    /// bgraph false means the graph is not configured yet; configure_complex_filters builds only
    /// those graphs.
    /// </summary>
    public class FilterGraph
    {
        public int index;
        public string graph_desc;

        public IntPtr graph;
        public bool bgraph;
        public int reconfiguration;

        // for compatibility with old-style filtergraphs
        public List<InputFilter> inputs;
        public int nb_inputs;
        public List<OutputFilter> outputs;
        public int nb_outputs;

    }

    /// <summary>
    /// Link from an input stream into a filter graph: the native filter, the stream feeding it and
    /// the owning graph.
    /// </summary>
    public class InputFilter
    {
        public IntPtr filter;
        public InputStream ist;
        public FilterGraph graph;
        public string name;

    }
}
