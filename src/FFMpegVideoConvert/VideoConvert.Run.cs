/*
 * Runs one conversion from a ConvertTask to finished output files and reports progress and errors
 * along the way. VideoConvertInit turns the task into an argument list. ffmpeg_parse_options then
 * splits that list and opens the inputs and outputs. transcode calls transcode_step until
 * need_output finds no output stream still wanting data, then drains the decoders and encoders and
 * writes the trailers. Each step picks the output stream with the smallest muxed dts, so the
 * outputs advance together, and reads from the input that feeds it. The lists and counts of files,
 * streams and graphs are shared state: opening files fills them and ffmpeg_cleanup empties them.
 * Cancel only sets received_sigterm, which both the loop condition and the I/O interrupt callback
 * read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Zenvitor.Infrastructure.Utility;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// The converter's state, option table and public entry: a ConvertTask becomes an argument
    /// list, the list opens the input and output files, and the transcode loop runs until the
    /// outputs are done, reporting progress and errors through the events and stopping early
    /// when Cancel is called.
    /// </summary>
    public partial class VideoConvert : BaseClass
    {
        /// <summary>OptionDef flags under the names the option code and the player use.</summary>
        public const int HAS_ARG = OptionDef.HAS_ARG;
        public const int OPT_BOOL = OptionDef.OPT_BOOL;
        public const int OPT_EXIT = OptionDef.OPT_EXIT;
        public const int OPT_INT = OptionDef.OPT_INT;
        public const int OPT_INT64 = OptionDef.OPT_INT64;

        /// <summary>Video sync modes beyond VSYNC: CFR without padding the start, and dropping timestamps.</summary>
        private const int VSYNC_VSCFR = 0xfe;
        private const int VSYNC_DROP = 0xff;

        /// <summary>
        /// Indexes into octx.groups; they match the order of the groups array built in InitOptions,
        /// with the output group at 0 and the "-i" input group at 1.
        /// </summary>
        private const int GROUP_OUTFILE = 0;
        private const int GROUP_INFILE = 1;

        /// <summary>The exit callback register_exit stores (shared by all converters).</summary>
        private static ExitCallback program_exit;

        /// <summary>
        /// Each list goes with the nb_ count after it. Loops run to the count, not to the list's
        /// Count. ffmpeg_cleanup sets the counts to zero without clearing the lists.
        /// </summary>
        private List<InputFile> input_files;
        private int nb_input_files;
        private List<InputStream> input_streams;
        private int nb_input_streams;
        private List<OutputFile> output_files;
        private int nb_output_files;
        private List<OutputStream> output_streams;
        private int nb_output_streams;
        private List<FilterGraph> filtergraphs;
        private int nb_filtergraphs;

        private int audio_sync_method = 0;
        private int video_sync_method = (int)VSYNC.VSYNC_AUTO;
        private double audio_drift_threshold = 0.1;
        /// <summary>The volume in percent; 100 leaves the samples unchanged.</summary>
        private int audio_volume = 100;
        private int copy_ts = 0;
        private int copy_tb = -1;
        private float dts_delta_threshold = 10;
        private float dts_error_threshold = 3600 * 30;
        private int do_pkt_dump = 0;
        private int do_hex_dump = 0;
        private int do_benchmark_all = 0;
        private long current_time;
        private int nb_frames_dup = 0;
        private int nb_frames_drop = 0;
        /// <summary>
        /// VideoConvertInit checks this after transcode; a nonzero value turns an otherwise
        /// successful return into a write failure.
        /// </summary>
        private int main_return_code = 0;
        private int transcode_init_done = 0;
        private int frame_bits_per_raw_sample = 0;
        private string vstats_filename;
        /// <summary>How many times process_input ran (a count for debugging).</summary>
        private int process_input_count;
        private int stdin_interaction = 0;
        private int no_file_overwrite = 0;
        /// <summary>Set by -y: an existing output file is overwritten.</summary>
        public int file_overwrite = 0;
        /// <summary>The hardware decoders known here: none, only the null-name end entry.</summary>
        private HWAccel[] hwaccels = new HWAccel[] { new HWAccel() };
        private string[] forced_keyframes_const_names = new string[] { "n", "n_forced", "prev_forced_n", "prev_forced_t", "t" };
        /// <summary>
        /// Native buffer; ffmpeg_cleanup frees it and resets it to zero.
        /// </summary>
        private IntPtr subtitle_out = IntPtr.Zero;
        /// <summary>
        /// VideoConvertInit builds this before ffmpeg_parse_options, which is where the files are
        /// opened.
        /// </summary>
        private AVIOInterruptCB int_cb;
        private OptionGroupDef global_group;

        /// <summary>The converter's option table (InitOptions), ended by a null entry.</summary>
        public OptionDef[] options;
        /// <summary>The file groups of the command line: output files, and input files after -i.</summary>
        public OptionGroupDef[] groups;

        /// <summary>The task being converted.</summary>
        private ConvertTask converttask;
        /// <summary>The text of the first error met, for VideoConvertErrorEvent.</summary>
        private string error;
        /// <summary>Nonzero once Cancel was called: the interrupt callback and the loop stop.</summary>
        private volatile int received_sigterm = 0;
        /// <summary>
        /// The av_gettime_relative value (microseconds) of the last progress report. It starts at
        /// 0, so the first report is never throttled.
        /// </summary>
        private long last_report_time;
        /// <summary>The duration last reported (microseconds), kept for the report after the files are closed.</summary>
        private double total_duration;
        /// <summary>
        /// Process-wide. The Ctrl+C handler is attached to Console.CancelKeyPress only once, and
        /// the static sigterm event passes it on to the Cancel of each converter subscribed through
        /// term_init.
        /// </summary>
        private static bool sigterm_handler_installed;
        private static event Action sigterm;

        /// <summary>Progress: TASK_PROCESS with the converted and total seconds, then FINISH or ERROR.</summary>
        public event VideoConvertProgressEventHandler VideoConvertProgressEvent;

        /// <summary>The error text when a conversion fails.</summary>
        public event VideoConvertErrorEventHandler VideoConvertErrorEvent;

        /// <summary>
        /// Builds the option table once: the options write_option can store, and the output and
        /// "-i" input groups.
        /// </summary>
        public void InitOptions()
        {
            // The table is built once per converter, so a second VideoConvertInit reuses it.
            if (options != null)
                return;
            // Flag shorthands: F allows an option on both input and output files, O only on
            // outputs. With OPT_OFFSET the value goes to the per-file field named by off. SPEC_STR
            // takes one string per stream specifier.
            const int F = OptionDef.OPT_INPUT | OptionDef.OPT_OUTPUT, O = OptionDef.OPT_OUTPUT;
            const int SPEC_STR = OptionDef.HAS_ARG | OptionDef.OPT_STRING | OptionDef.OPT_SPEC;
            const int OFF_BOOL = OptionDef.OPT_BOOL | OptionDef.OPT_OFFSET;
            const int OFF_TIME = OptionDef.HAS_ARG | OptionDef.OPT_TIME | OptionDef.OPT_OFFSET;
            // Options that need parsing beyond storing a value use func_arg instead of a target
            // field. "y" is OPT_BOOL without HAS_ARG, so it takes no argument.
            options = new OptionDef[]
            {
                new OptionDef { name = "f", flags = OptionDef.HAS_ARG | OptionDef.OPT_STRING | OptionDef.OPT_OFFSET | F, u = new OptionTarget { off = "format" }, help = "force format", argname = "fmt" },
                new OptionDef { name = "y", flags = OptionDef.OPT_BOOL, u = new OptionTarget { dst_ptr = file_overwrite, off = "file_overwrite" }, help = "overwrite output files" },
                new OptionDef { name = "c", flags = SPEC_STR | F, u = new OptionTarget { off = "codec_names" }, help = "codec name", argname = "codec" },
                new OptionDef { name = "codec", flags = SPEC_STR | F, u = new OptionTarget { off = "codec_names" }, help = "codec name", argname = "codec" },
                new OptionDef { name = "r", flags = SPEC_STR | OptionDef.OPT_VIDEO | F, u = new OptionTarget { off = "frame_rates" }, help = "set frame rate (Hz value, fraction or abbreviation)", argname = "rate" },
                new OptionDef { name = "s", flags = SPEC_STR | OptionDef.OPT_VIDEO | OptionDef.OPT_SUBTITLE | F, u = new OptionTarget { off = "frame_sizes" }, help = "set frame size (WxH or abbreviation)", argname = "size" },
                new OptionDef { name = "aspect", flags = SPEC_STR | OptionDef.OPT_VIDEO | O, u = new OptionTarget { off = "frame_aspect_ratios" }, help = "set aspect ratio (4:3, 16:9 or 1.3333, 1.7777)", argname = "aspect" },
                new OptionDef { name = "pix_fmt", flags = SPEC_STR | OptionDef.OPT_VIDEO | OptionDef.OPT_EXPERT | F, u = new OptionTarget { off = "frame_pix_fmts" }, help = "set pixel format", argname = "format" },
                new OptionDef { name = "ar", flags = OptionDef.HAS_ARG | OptionDef.OPT_INT | OptionDef.OPT_SPEC | OptionDef.OPT_AUDIO | F, u = new OptionTarget { off = "audio_sample_rate" }, help = "set audio sampling rate (in Hz)", argname = "rate" },
                new OptionDef { name = "ac", flags = OptionDef.HAS_ARG | OptionDef.OPT_INT | OptionDef.OPT_SPEC | OptionDef.OPT_AUDIO | F, u = new OptionTarget { off = "audio_channels" }, help = "set number of audio channels", argname = "channels" },
                new OptionDef { name = "channel_layout", flags = OptionDef.HAS_ARG | OptionDef.OPT_SPEC | OptionDef.OPT_AUDIO | OptionDef.OPT_EXPERT | F, u = new OptionTarget { func_arg = opt_channel_layout }, help = "set channel layout", argname = "layout" },
                new OptionDef { name = "filter", flags = SPEC_STR | O, u = new OptionTarget { off = "filters" }, help = "set stream filtergraph", argname = "filter_graph" },
                new OptionDef { name = "q", flags = OptionDef.HAS_ARG | OptionDef.OPT_EXPERT | OptionDef.OPT_DOUBLE | OptionDef.OPT_SPEC | O, u = new OptionTarget { off = "qscale" }, help = "use fixed quality scale (VBR)", argname = "q" },
                new OptionDef { name = "qscale", flags = OptionDef.HAS_ARG | OptionDef.OPT_EXPERT | OptionDef.OPT_DOUBLE | OptionDef.OPT_SPEC | O, u = new OptionTarget { off = "qscale" }, help = "use fixed quality scale (VBR)", argname = "q" },
                new OptionDef { name = "frames", flags = OptionDef.HAS_ARG | OptionDef.OPT_INT64 | OptionDef.OPT_SPEC | O, u = new OptionTarget { off = "max_frames" }, help = "set the number of frames to output", argname = "number" },
                new OptionDef { name = "ss", flags = OFF_TIME | F, u = new OptionTarget { off = "start_time" }, help = "set the start time offset (microseconds)", argname = "time_off" },
                new OptionDef { name = "t", flags = OFF_TIME | F, u = new OptionTarget { off = "recording_time" }, help = "record or transcode \"duration\" microseconds of audio/video", argname = "duration" },
                new OptionDef { name = "to", flags = OFF_TIME | O, u = new OptionTarget { off = "stop_time" }, help = "record or transcode stop time (microseconds)", argname = "time_stop" },
                new OptionDef { name = "vn", flags = OFF_BOOL | OptionDef.OPT_VIDEO | F, u = new OptionTarget { off = "video_disable" }, help = "disable video" },
                new OptionDef { name = "an", flags = OFF_BOOL | OptionDef.OPT_AUDIO | F, u = new OptionTarget { off = "audio_disable" }, help = "disable audio" },
                new OptionDef { name = "sn", flags = OFF_BOOL | OptionDef.OPT_SUBTITLE | F, u = new OptionTarget { off = "subtitle_disable" }, help = "disable subtitle" },
                new OptionDef { name = "shortest", flags = OFF_BOOL | OptionDef.OPT_EXPERT | O, u = new OptionTarget { off = "shortest" }, help = "finish encoding within shortest input" },
                new OptionDef { name = "map", flags = OptionDef.HAS_ARG | OptionDef.OPT_EXPERT | OptionDef.OPT_PERFILE | O, u = new OptionTarget { func_arg = opt_map }, help = "set input stream mapping", argname = "[-]input_file_id[:stream_specifier][,sync_file_id[:stream_specifier]]" },
                new OptionDef { name = "vol", flags = OptionDef.HAS_ARG | OptionDef.OPT_AUDIO | O, u = new OptionTarget { func_arg = opt_vol }, help = "change audio volume (100=normal)", argname = "volume" },
                new OptionDef { name = "filter_complex", flags = OptionDef.HAS_ARG | OptionDef.OPT_EXPERT, u = new OptionTarget { func_arg = opt_filter_complex }, help = "create a complex filtergraph", argname = "graph_description" },
                null
            };
            // The output group has no separator word, while the input group is started by each
            // "-i". GROUP_OUTFILE and GROUP_INFILE depend on this order.
            groups = new OptionGroupDef[]
            {
                new OptionGroupDef { name = "output url", sep = null, flags = OptionDef.OPT_OUTPUT },
                new OptionGroupDef { name = "input url", sep = "i", flags = OptionDef.OPT_INPUT }
            };
        }

        /// <summary>
        /// Takes the task to convert and registers the cleanup that runs when the converter exits.
        /// </summary>
        public void ResourceCleanupRegister(ConvertTask task)
        {
            converttask = task;
            // Registers ffmpeg_cleanup bound to this instance. VideoConvertInit passes this
            // converter to exit_program when it ends.
            register_exit(ffmpeg_cleanup);
        }

        /// <summary>
        /// Converts the task registered with ResourceCleanupRegister (or given here): builds its
        /// argument list, opens the files and transcodes. Blocks until done; returns 0 on success,
        /// a negative code on failure or cancel. Raises TASK_PROCESS events while running, then
        /// FINISH, or ERROR together with VideoConvertErrorEvent.
        /// </summary>
        public int VideoConvertInit(ConvertTask task)
        {
            // The task is set again here, so report and print_report read this task's duration and
            // out_file even if ResourceCleanupRegister was given another.
            converttask = task;
            InitOptions();
            int ret;
            try
            {
                List<string> argv = CommonClass.GetConvertCmdargv(task);
                // A null list means the task yields no arguments. This is reported as EINVAL
                // before any file is touched.
                if (argv == null)
                {
                    error = "Nothing to convert: the task names no input or output file.";
                    ret = AVError.EINVAL;
                }
                else
                {
                    // The interrupt callback must exist before parsing, because
                    // ffmpeg_parse_options opens the files.
                    int_cb = new AVIOInterruptCB();
                    int_cb.callback = decode_interrupt_cb;
                    // transcode runs only when every file opened. A failure in either call leaves
                    // its own text in error.
                    ret = ffmpeg_parse_options(argv.Count, argv);
                    if (ret >= 0)
                        ret = transcode();
                }
            }
            catch (Exception e)
            {
                // Any managed exception becomes EGENERIC carrying its message, so the cleanup and
                // the final events below still run.
                Log.E(e);
                error = e.Message;
                ret = (int)AVERROR.EGENERIC;
            }
            // A cancel that still ended with a non-negative code becomes -1, so it counts as a
            // failure.
            if (ret >= 0 && received_sigterm != 0)
                ret = -1;
            // main_return_code marks a write failure that did not make transcode return a negative
            // code; here it becomes EGENERIC.
            if (ret >= 0 && main_return_code != 0)
            {
                error = "Writing the output file failed.";
                ret = (int)AVERROR.EGENERIC;
            }
            // Gets 1 on failure and 0 on success, together with this converter. It runs before the
            // error and final progress events are raised.
            exit_program(ret < 0 ? 1 : 0, this);
            if (ret < 0)
            {
                // Order of the error text: a cancel overrides any earlier message. Otherwise a
                // message set along the way is kept, and only when none exists is the code turned
                // into text.
                if (received_sigterm != 0)
                    error = "The conversion was cancelled.";
                else if (string.IsNullOrEmpty(error))
                    error = "The conversion failed: " + AVUtil.av_err2str(ret);
                if (VideoConvertErrorEvent != null)
                    VideoConvertErrorEvent(new ErrorData { error = error }, null);
            }
            // report runs after exit_program. If the cleanup has zeroed nb_input_files, report
            // falls back on the total_duration saved earlier. FINISH reports the full duration as
            // the current time.
            report(ret < 0 ? Taskstate.ERROR : Taskstate.FINISH, 0);
            return ret;
        }

        /// <summary>Stops a running conversion: blocking reads and writes are interrupted and the loop ends.</summary>
        public void Cancel()
        {
            // Only a flag is set. The volatile field lets the converting thread see the write at
            // its next loop test and at the next interrupt check of a blocked read or write.
            received_sigterm = 1;
        }

        /// <summary>The interrupt callback of every opened file: nonzero once Cancel was called.</summary>
        private int decode_interrupt_cb(IntPtr ctx)
        {
            // A nonzero return asks the FFmpeg I/O layer to abort the operation in progress.
            return received_sigterm != 0 ? 1 : 0;
        }

        /// <summary>
        /// Duration comes from the task when it is positive, otherwise from the first input's
        /// container (AV_TIME_BASE units), and a finite recording time of the first output caps it.
        /// Example: the task has 120 000 000 and -t gives 30 000 000, so the duration is 30 000
        /// 000, which is 30 s.
        /// </summary>
        private void report(Taskstate state, double current)
        {
            if (VideoConvertProgressEvent == null)
                return;
            double duration = converttask != null && converttask.duration > 0 ? converttask.duration : 0;
            // FFmpeg leaves a negative value when the container duration is unknown; the Math.Max
            // below turns that into 0.
            if (duration <= 0 && nb_input_files > 0 && input_files[0].ctx != IntPtr.Zero)
                duration = ((AVFormatContext)Marshal.PtrToStructure(input_files[0].ctx, typeof(AVFormatContext))).duration;
            // long.MaxValue means no -t was given, so the cap is not applied.
            if (nb_output_files > 0 && output_files[0].recording_time != long.MaxValue)
                duration = duration > 0 ? Math.Min(duration, output_files[0].recording_time) : output_files[0].recording_time;
            // Saved only while the input files are open. After cleanup zeroes nb_input_files, the
            // last saved value is used instead.
            if (nb_input_files > 0)
                total_duration = duration;
            // Dividing by AV_TIME_BASE (1 000 000) gives seconds, so 30 000 000 becomes 30.
            duration = Math.Max(nb_input_files > 0 ? duration : total_duration, 0) / AVUtil.AV_TIME_BASE;
            if (state == Taskstate.FINISH)
                current = duration;
            // When the duration is known it caps the current time, so a stream running past -t
            // never reports more than the whole. With an unknown duration the time is passed on as
            // is. The handler gets null as its second argument.
            VideoConvertProgressEvent(new EventData { currentTime = Math.Min(current, duration > 0 ? duration : current), duration = duration, taskstate = state }, null);
        }

        /// <summary>
        /// Splits the argument list into global options and input/output file groups, applies the
        /// global options, then opens the input files and the output files.
        /// </summary>
        private int ffmpeg_parse_options(int argc, List<string> argv)
        {
            OptionParseContext octx = new OptionParseContext();
            // Sorts the arguments into global options and per-file groups according to the group
            // table.
            int ret = split_commandline(ref octx, argc, argv, options, groups, groups.Length);
            if (ret < 0)
            {
                error = "Error splitting the argument list: " + AVUtil.av_err2str(ret);
                return ret;
            }
            // Global options belong to no file, hence the null context.
            if ((ret = parse_optgroup(null, octx.global_opts)) < 0)
            {
                error = "Error parsing global options: " + AVUtil.av_err2str(ret);
                return ret;
            }
            // Inputs are opened first because output streams refer to input streams by
            // source_index.
            if ((ret = open_files(octx.groups[GROUP_INFILE], "input", open_input_file)) < 0)
            {
                // A message set while opening is kept; this general text only fills in when there
                // is none.
                if (string.IsNullOrEmpty(error))
                    error = "Error opening input files: " + AVUtil.av_err2str(ret);
                return ret;
            }
            if ((ret = open_files(octx.groups[GROUP_OUTFILE], "output", OpenOutputFile)) < 0)
            {
                if (string.IsNullOrEmpty(error))
                    error = "Error opening output files.";
                return ret;
            }
            return 0;
        }

        /// <summary>
        /// Sets up the streams and runs transcode_step until no output needs more, then flushes the
        /// decoders and encoders and writes the trailers.
        /// </summary>
        private int transcode()
        {
            // A failure while setting up codecs and filters stops the conversion before any packet
            // is read.
            int ret = transcode_init();
            if (ret < 0)
            {
                if (string.IsNullOrEmpty(error))
                    error = "Could not set up the conversion (codecs or filters): " + AVUtil.av_err2str(ret);
                return ret;
            }
            // Start of the wall-clock time shown in the final log line.
            long timer_start = AVUtil.av_gettime_relative();
            while (received_sigterm == 0)
            {
                // Taken before the step; print_report compares it with the last report time to
                // throttle progress events.
                long cur_time = AVUtil.av_gettime_relative();
                // Ends once every output stream is finished or has reached its size or frame
                // limit.
                if (need_output() == 0)
                    break;
                ret = transcode_step();
                if (ret < 0)
                {
                    // EOF or EAGAIN from a step ends the loop with code 0; any other negative code
                    // ends it with an error text.
                    if (ret == AVUtil.AVERROR_EOF() || ret == (int)AVERROR.EAGAIN)
                    {
                        ret = 0;
                        break;
                    }
                    error = "Error while converting: " + AVUtil.av_err2str(ret);
                    break;
                }
                print_report(0, timer_start, cur_time);
            }
            // A cancel skips the draining and the trailers and returns -1 at once.
            if (received_sigterm != 0)
                return -1;
            if (ret < 0)
                return ret;
            // Inputs not yet at their end may still hold frames in their decoders. An empty packet
            // passed to process_input_packet drains them.
            for (int i = 0; i < nb_input_streams; i++)
            {
                InputStream ist = input_streams[i];
                if (input_files[ist.file_index].eof_reached == 0 && ist.decoding_needed != 0)
                {
                    AVPacket empty = new AVPacket();
                    process_input_packet(ist, ref empty, false);
                }
            }
            // Frames the drained decoders pushed into the filters are encoded before the encoders
            // are flushed. With the order reversed, those frames would miss the output.
            reap_filters();
            if ((ret = flush_encoders()) < 0)
                return ret;
            term_exit();
            // Trailers are written only after the flush, so the last packets reach the file. The
            // first trailer that fails stops the rest.
            for (int i = 0; i < nb_output_files; i++)
            {
                if ((ret = AVFormatDll.av_write_trailer(output_files[i].ctx)) < 0)
                {
                    error = "Error writing the trailer of the output file: " + AVUtil.av_err2str(ret);
                    return ret;
                }
            }
            print_report(1, timer_start, AVUtil.av_gettime_relative());
            return 0;
        }

        /// <summary>1 while some output stream is neither finished nor over its size or frame limit.</summary>
        private int need_output()
        {
            // Streams already finished, or whose file position (a zero seek from the current
            // position) has reached limit_filesize, are skipped. A negative error from avio_seek,
            // cast to ulong, becomes a very large value and also counts as over the limit.
            for (int i = 0; i < nb_output_streams; i++)
            {
                OutputStream ost = output_streams[i];
                OutputFile of = output_files[ost.file_index];
                AVFormatContext os = (AVFormatContext)Marshal.PtrToStructure(of.ctx, typeof(AVFormatContext));
                if (ost.finished != 0 || (os.pb != IntPtr.Zero && (ulong)AVFormatDll.avio_seek(os.pb, 0, SEEK.SEEK_CUR) >= of.limit_filesize))
                    continue;
                // When one stream reaches max_frames, every stream of its file closes, from
                // ost_index to ost_index + nb_streams - 1. For example, -frames 250 on the video
                // stream also ends the audio stream of that file after frame 250.
                if (ost.frame_number >= ost.max_frames)
                {
                    for (int j = 0; j < os.nb_streams; j++)
                        close_output_stream(output_streams[of.ost_index + j]);
                    continue;
                }
                // One output still wanting data is enough to continue.
                return 1;
            }
            return 0;
        }

        /// <summary>The unfinished output stream that lags most (smallest muxed dts), null if it is unavailable.</summary>
        private OutputStream choose_output()
        {
            long opts_min = long.MaxValue;
            OutputStream ost_min = null;
            for (int i = 0; i < nb_output_streams; i++)
            {
                OutputStream ost = output_streams[i];
                AVStream st = (AVStream)Marshal.PtrToStructure(ost.st, typeof(AVStream));
                // The last muxed dts is rescaled to microseconds. long.MinValue means nothing has
                // been muxed yet, so such a stream is always chosen before the others.
                long opts = ost.last_mux_dts == long.MinValue ? long.MinValue : AVUtil.av_rescale_q(ost.last_mux_dts, st.time_base, AVUtil.AV_TIME_BASE_Q());
                // Only a strictly smaller value replaces the minimum, so the first of several
                // equal streams wins. If the stream holding the minimum is unavailable, null is
                // kept unless a later stream has a smaller value.
                if (ost.finished == 0 && opts < opts_min)
                {
                    opts_min = opts;
                    ost_min = ost.unavailable != 0 ? null : ost;
                }
            }
            return ost_min;
        }

        /// <summary>
        /// True when a step marked an output stream unavailable. transcode_step then reads a null
        /// from choose_output as "wait", not as the end.
        /// </summary>
        private bool got_eagain()
        {
            for (int i = 0; i < nb_output_streams; i++)
                if (output_streams[i].unavailable != 0)
                    return true;
            return false;
        }

        /// <summary>Clears the "busy" marks of the input files and output streams.</summary>
        private void reset_eagain()
        {
            for (int i = 0; i < nb_input_files; i++)
                input_files[i].eagain = 0;
            for (int i = 0; i < nb_output_streams; i++)
                output_streams[i].unavailable = 0;
        }

        /// <summary>
        /// One step: picks the output that lags most, asks its filter graph which input it needs,
        /// reads one packet of that input, and encodes what the filters give.
        /// </summary>
        private int transcode_step()
        {
            InputStream ist;
            int ret;
            OutputStream ost = choose_output();
            // With busy streams, the marks are cleared and the step sleeps 10000 microseconds (10
            // ms) before the loop retries. With no busy stream, a null means no unfinished output
            // is left, and EOF ends the loop.
            if (ost == null)
            {
                if (got_eagain())
                {
                    reset_eagain();
                    AVUtil.av_usleep(10000);
                    return 0;
                }
                return AVUtil.AVERROR_EOF();
            }
            // A filtered output asks its graph which input to feed. A null input means the graph
            // produced frames, closed, or has only busy inputs, so the step ends there.
            if (ost.filter != null)
            {
                if ((ret = transcode_from_filter(ost.filter.graph, out ist)) < 0)
                    return ret;
                if (ist == null)
                    return 0;
            }
            else
            {
                // An output with neither a filter nor a source stream cannot be fed, and this is
                // returned as an error.
                if (ost.source_index < 0)
                    return (int)AVERROR.EGENERIC;
                ist = input_streams[ost.source_index];
            }
            ret = process_input(ist.file_index);
            // EAGAIN means the file has no data yet. If the file is also marked busy, this output
            // waits until reset_eagain clears it.
            if (ret == (int)AVERROR.EAGAIN)
            {
                if (input_files[ist.file_index].eagain != 0)
                    ost.unavailable = 1;
                return 0;
            }
            // EOF of one file does not end the conversion, since other outputs may still need
            // data, so the step returns 0.
            if (ret < 0)
                return ret == AVUtil.AVERROR_EOF() ? 0 : ret;
            // Frames the new packet pushed through the filters are encoded now.
            return reap_filters();
        }

        /// <summary>
        /// Lets the graph run: frames ready are encoded; at its end its outputs close; otherwise
        /// best_ist is the input whose buffer source asked for frames most often.
        /// </summary>
        private int transcode_from_filter(FilterGraph graph, out InputStream best_ist)
        {
            uint nb_requests_max = 0;
            best_ist = null;
            // avfilter_graph_request_oldest asks the sink that has waited longest for a frame.
            // Success means frames are ready to reap, EOF means the graph is done, and EAGAIN
            // means an input must be fed.
            int ret = AVFilterDll.avfilter_graph_request_oldest(graph.graph);
            if (ret >= 0)
                return reap_filters();
            if (ret == AVUtil.AVERROR_EOF())
            {
                ret = reap_filters();
                for (int i = 0; i < graph.nb_outputs; i++)
                    close_output_stream(graph.outputs[i].ost);
                return ret;
            }
            if (ret != (int)AVERROR.EAGAIN)
                return ret;
            // The input whose buffer source failed the most requests is the one the graph waits
            // on; busy or finished files are skipped. Example: counts of 3 and 7 pick the second.
            // Since only counts above 0 qualify, inputs that all have 0 leave best_ist null.
            for (int i = 0; i < graph.nb_inputs; i++)
            {
                InputFilter ifilter = graph.inputs[i];
                InputStream ist = ifilter.ist;
                if (input_files[ist.file_index].eagain != 0 || input_files[ist.file_index].eof_reached != 0)
                    continue;
                uint nb_requests = AVFilterDll.av_buffersrc_get_nb_failed_requests(ifilter.filter);
                if (nb_requests > nb_requests_max)
                {
                    nb_requests_max = nb_requests;
                    best_ist = ist;
                }
            }
            // No input can be fed now, so every output of the graph is marked busy, and
            // transcode_step then sleeps and retries.
            if (best_ist == null)
                for (int i = 0; i < graph.nb_outputs; i++)
                    graph.outputs[i].ost.unavailable = 1;
            return 0;
        }

        /// <summary>Drains every encoder (a null frame) and writes the packets it still held.</summary>
        private int flush_encoders()
        {
            for (int i = 0; i < nb_output_streams; i++)
            {
                OutputStream ost = output_streams[i];
                // Outputs without encoding have no encoder to drain.
                if (ost.encoding_needed == 0)
                    continue;
                AVCodecContext enc = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
                // Only audio and video encoders are drained. Audio encoders with a frame_size of 1
                // or less are left out.
                if (enc.codec_type != AVMediaType.AVMEDIA_TYPE_AUDIO && enc.codec_type != AVMediaType.AVMEDIA_TYPE_VIDEO)
                    continue;
                if (enc.codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO && enc.frame_size <= 1)
                    continue;
                IntPtr os = output_files[ost.file_index].ctx;
                // A null frame asks the encoder for packets it still holds. The loop ends at the
                // first call that yields none.
                while (true)
                {
                    AVPacket pkt = new AVPacket();
                    int got_packet;
                    int ret = enc.codec_type == AVMediaType.AVMEDIA_TYPE_AUDIO
                        ? AVCodecDll.avcodec_encode_audio2(ost.enc_ctx, ref pkt, IntPtr.Zero, out got_packet)
                        : AVCodecDll.avcodec_encode_video2(ost.enc_ctx, ref pkt, IntPtr.Zero, out got_packet);
                    if (ret < 0)
                    {
                        error = "Encoding failed while flushing: " + AVUtil.av_err2str(ret);
                        return ret;
                    }
                    if (got_packet == 0)
                        break;
                    // If the muxer side of this stream has already stopped, drained packets are
                    // freed and dropped, and draining continues until the encoder is empty.
                    if ((ost.finished & OSTFinished.MUXER_FINISHED) != 0)
                    {
                        AVCodecDll.av_free_packet(ref pkt);
                        continue;
                    }
                    AVStream st = (AVStream)Marshal.PtrToStructure(ost.st, typeof(AVStream));
                    // Packets come out in the encoder time base and are rescaled to the stream
                    // time base before muxing. For example, pts 3 in 1/25 becomes 10800 in
                    // 1/90000.
                    AVCodecDll.av_packet_rescale_ts(ref pkt, enc.time_base, st.time_base);
                    write_frame(os, ref pkt, ost);
                }
            }
            return 0;
        }

        /// <summary>
        /// Reports the progress (the time reached by the output streams) at most every half second,
        /// and always for the last report.
        /// </summary>
        private void print_report(int is_last_report, long timer_start, long cur_time)
        {
            // A report that is not the last, after an earlier one and within 500000 microseconds
            // of it, is skipped.
            if (is_last_report == 0 && last_report_time != 0 && cur_time - last_report_time < 500000)
                return;
            last_report_time = cur_time;
            // pts becomes the largest muxed dts over all output streams, in microseconds. If none
            // has muxed, long.MinValue remains, and Math.Max clamps it to 0 below.
            long pts = long.MinValue;
            for (int i = 0; i < nb_output_streams; i++)
            {
                OutputStream ost = output_streams[i];
                AVStream st = (AVStream)Marshal.PtrToStructure(ost.st, typeof(AVStream));
                if (ost.last_mux_dts != long.MinValue)
                    pts = Math.Max(pts, AVUtil.av_rescale_q(ost.last_mux_dts, st.time_base, AVUtil.AV_TIME_BASE_Q()));
            }
            // The last report only goes to the log, with wall time as (cur_time - timer_start) /
            // 1e6 seconds; pts 12 500 000 prints as 12.50 s. Listeners get TASK_PROCESS here and
            // FINISH from VideoConvertInit.
            if (is_last_report != 0)
                Log.E(string.Format("Converted {0}: {1:0.00} s in {2:0.00} s, {3} frames duplicated, {4} dropped.", converttask != null ? converttask.out_file : "", Math.Max(pts, 0) / (double)AVUtil.AV_TIME_BASE, (cur_time - timer_start) / 1e6, nb_frames_dup, nb_frames_drop));
            else
                report(Taskstate.TASK_PROCESS, Math.Max(pts, 0) / (double)AVUtil.AV_TIME_BASE);
        }

        /// <summary>Ends the stream's encoding; with -shortest the file's recording time is cut to its length.</summary>
        private void close_output_stream(OutputStream ost)
        {
            OutputFile of = output_files[ost.file_index];
            // Sets only the encoder flag; MUXER_FINISHED is a separate bit, which flush_encoders
            // tests.
            ost.finished |= OSTFinished.ENCODER_FINISHED;
            if (of.shortest != 0)
            {
                AVCodecContext enc = (AVCodecContext)Marshal.PtrToStructure(ost.enc_ctx, typeof(AVCodecContext));
                // sync_opts minus first_pts in the encoder time base, rescaled to microseconds.
                // For example, 250 - 0 in 1/25 gives 10 000 000, which cuts a longer
                // recording_time to 10 s.
                long end = AVUtil.av_rescale_q(ost.sync_opts - ost.first_pts, enc.time_base, AVUtil.AV_TIME_BASE_Q());
                of.recording_time = Math.Min(of.recording_time, end);
            }
        }

        /// <summary>The processor time this process has used, in microseconds.</summary>
        private long getutime()
        {
            // TimeSpan ticks are 100 ns each, so dividing by 10 gives microseconds: 25 000 000
            // ticks (2.5 s) become 2 500 000.
            return Process.GetCurrentProcess().UserProcessorTime.Ticks / 10;
        }

        /// <summary>The input stream an output stream is made from; false when it has none (a filter output).</summary>
        private bool get_input_stream(OutputStream ost, ref InputStream ist)
        {
            // A negative source_index marks an output fed by a filter graph. In that case ist is
            // left as it was passed in.
            if (ost.source_index < 0)
                return false;
            ist = input_streams[ost.source_index];
            return true;
        }

        /// <summary>-1 (logged) when an option of the dictionary was not used by the codec or format it was given to.</summary>
        private int assert_avoptions(IntPtr m)
        {
            // Library calls that take options remove the ones they use from the dictionary. An
            // empty key with AV_DICT_IGNORE_SUFFIX returns the first entry still left, if there is
            // one.
            IntPtr t = AVUtil.av_dict_get(m, "", IntPtr.Zero, AVUtil.AV_DICT_IGNORE_SUFFIX);
            if (t == IntPtr.Zero)
                return 0;
            // Only the first leftover key is named. The text also becomes error, which feeds the
            // error event.
            error = string.Format("Option {0} not found.", ((AVDictionaryEntry)Marshal.PtrToStructure(t, typeof(AVDictionaryEntry))).key);
            Log.E(error);
            return -1;
        }

        /// <summary>
        /// The terminal set-up of the command-line tool: an interrupt (Ctrl+C) on the console
        /// stops the conversions as Cancel does.
        /// </summary>
        private void term_init()
        {
            // Removing before adding keeps a single subscription when term_init runs more than
            // once for the same converter.
            sigterm -= Cancel;
            sigterm += Cancel;
            // The console handler is attached once per process; later converters only join the
            // event.
            if (sigterm_handler_installed)
                return;
            sigterm_handler_installed = true;
            Console.CancelKeyPress += (s, e) =>
            {
                // Setting e.Cancel keeps the process from terminating, so the conversion can stop
                // through its own flag and clean up.
                e.Cancel = true;
                // The event is copied to a local before the null test, so a converter leaving it
                // at the same moment cannot cause a call through null.
                Action a = sigterm;
                if (a != null)
                    a();
            };
        }

        /// <summary>
        /// Frees everything the conversion holds: filter graphs, output files (closing their I/O),
        /// encoders and frames of the output streams, input files, decoders and frames of the input
        /// streams.
        /// </summary>
        private void ffmpeg_cleanup(int ret)
        {
            // Unsubscribes from Ctrl+C first, so Ctrl+C no longer cancels this converter.
            sigterm -= Cancel;
            for (int i = 0; i < nb_filtergraphs; i++)
            {
                FilterGraph fg = filtergraphs[i];
                // Each graph is freed, then any output links still held in out_tmp.
                AVFilterDll.avfilter_graph_free(ref fg.graph);
                for (int j = 0; j < fg.nb_outputs; j++)
                    if (fg.outputs[j].out_tmp != IntPtr.Zero)
                        AVFilterDll.avfilter_inout_free(ref fg.outputs[j].out_tmp);
            }
            // Each count is zeroed after its loop, so a second cleanup call loops over nothing.
            nb_filtergraphs = 0;
            for (int i = 0; i < nb_output_files; i++)
            {
                OutputFile of = output_files[i];
                if (of.ctx == IntPtr.Zero)
                    continue;
                AVFormatContext s = (AVFormatContext)Marshal.PtrToStructure(of.ctx, typeof(AVFormatContext));
                AVOutputFormat fmt = (AVOutputFormat)Marshal.PtrToStructure(s.oformat, typeof(AVOutputFormat));
                // Output formats that use their own file have their I/O context closed before the
                // format context is freed. Formats flagged AVFMT_NOFILE are freed directly.
                if ((fmt.flags & AVFormat.AVFMT_NOFILE) == 0 && s.pb != IntPtr.Zero)
                {
                    AVFormatDll.avio_closep(ref s.pb);
                    Marshal.WriteIntPtr(of.ctx, 32, IntPtr.Zero);
                }
                AVFormatDll.avformat_free_context(of.ctx);
                of.ctx = IntPtr.Zero;
                AVUtil.av_dict_free(ref of.opts);
            }
            nb_output_files = 0;
            for (int i = 0; i < nb_output_streams; i++)
            {
                OutputStream ost = output_streams[i];
                if (ost.filtered_frame != IntPtr.Zero)
                    AVUtil.av_frame_free(ref ost.filtered_frame);
                if (ost.parser != IntPtr.Zero)
                {
                    AVCodecDll.av_parser_close(ost.parser);
                    ost.parser = IntPtr.Zero;
                }
                if (ost.forced_keyframes_pexpr != IntPtr.Zero)
                {
                    AVUtil.av_expr_free(ost.forced_keyframes_pexpr);
                    ost.forced_keyframes_pexpr = IntPtr.Zero;
                }
                AVUtil.av_dict_free(ref ost.encoder_opts);
                AVUtil.av_dict_free(ref ost.swr_opts);
                AVUtil.av_dict_free(ref ost.resample_opts);
                // The encoder is closed first, then its context is freed through ref, which also
                // clears ost.enc_ctx.
                if (ost.enc_ctx != IntPtr.Zero)
                {
                    AVCodecDll.avcodec_close(ost.enc_ctx);
                    AVCodecDll.avcodec_free_context(ref ost.enc_ctx);
                }
            }
            nb_output_streams = 0;
            for (int i = 0; i < nb_input_files; i++)
                AVFormatDll.avformat_close_input(ref input_files[i].ctx);
            nb_input_files = 0;
            for (int i = 0; i < nb_input_streams; i++)
            {
                InputStream ist = input_streams[i];
                // The frames and dictionaries are freed through ref, so their fields end up zero.
                AVUtil.av_frame_free(ref ist.decoded_frame);
                AVUtil.av_frame_free(ref ist.filter_frame);
                AVUtil.av_frame_free(ref ist.sub2video.frame);
                AVUtil.av_dict_free(ref ist.decoder_opts);
                if (ist.dec_ctx != IntPtr.Zero)
                {
                    AVCodecDll.avcodec_close(ist.dec_ctx);
                    AVCodecDll.avcodec_free_context(ref ist.dec_ctx);
                }
            }
            nb_input_streams = 0;
            if (subtitle_out != IntPtr.Zero)
            {
                AVUtil.av_free(subtitle_out);
                subtitle_out = IntPtr.Zero;
            }
            // Option state is released last, given this converter.
            uninit_opts(this);
        }
    }
}
