using System;
using System.Collections.Generic;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// A per-stream option value of the ffmpeg tool: the stream specifier and the value.
    /// </summary>
    public class SpecifierOpt
    {
        /// <summary>The value of a SpecifierOpt (a C union of string and numbers).</summary>
        public struct Value
        {
            public string str;
            public int i;
            public long i64;
            public float f;
            public double dbl;
        }

        /// <summary>The stream specifier ("" for all streams).</summary>
        public string specifier;
        /// <summary>The value.</summary>
        public Value u;
    }

    /// <summary>
    /// Where an option of OptionDef goes: a handler, a variable, or the name of an OptionsContext field.
    /// </summary>
    public struct OptionTarget
    {
        /// <summary>int func_arg(void *optctx, const char *opt, const char *arg).</summary>
        public delegate int FuncArg(OptionsContext optctx, string opt, string arg);

        /// <summary>The variable the option sets.</summary>
        public object dst_ptr;
        /// <summary>The handler of the option.</summary>
        public FuncArg func_arg;
        /// <summary>The OptionsContext field the option sets.</summary>
        public string off;
    }

    /// <summary>
    /// One output pad of a filter graph and the output stream it feeds.
    /// </summary>
    public class OutputFilter
    {
        /// <summary>The buffersink filter context.</summary>
        public IntPtr filter;
        /// <summary>The stream it feeds.</summary>
        public OutputStream ost;
        /// <summary>The graph it belongs to.</summary>
        public FilterGraph graph;
        /// <summary>Its name.</summary>
        public string name;
        /// <summary>The unlinked AVFilterInOut of the graph description, until it is bound.</summary>
        public IntPtr out_tmp;
    }

    /// <summary>
    /// One -map: input file and stream, sync stream, or a filter graph output label.
    /// </summary>
    public class StreamMap
    {
        /// <summary>1 if this is a negative map.</summary>
        public int disabled;
        public int file_index;
        public int stream_index;
        public int sync_file_index;
        public int sync_stream_index;
        /// <summary>The filter graph output label (native string), or null.</summary>
        public IntPtr linklabel;
    }

    /// <summary>
    /// One -map_channel; the port only keeps the (empty) array of them, so it holds no fields.
    /// </summary>
    public class AudioChannelMap
    {
    }

    /// <summary>
    /// A kind of option group on the command line (input or output file) and the separator that ends it.
    /// </summary>
    public class OptionGroupDef
    {
        /// <summary>The group's name.</summary>
        public string name;
        /// <summary>The option that ends the group ("i" for inputs; null: a plain argument).</summary>
        public string sep;
        /// <summary>The OPT_INPUT/OPT_OUTPUT flags its options must have (0: any).</summary>
        public int flags;
    }

    /// <summary>
    /// All groups of one kind found on the command line.
    /// </summary>
    public class OptionGroupList
    {
        public OptionGroupDef group_def;
        public List<OptionGroup> groups;
        public int nb_groups;
    }

    /// <summary>
    /// The state of splitting a command line: the global options, the group lists and the group being built.
    /// </summary>
    public class OptionParseContext
    {
        public OptionGroup global_opts;
        public OptionGroupList[] groups;
        public int nb_groups;
        /// <summary>The group being built, until its separator.</summary>
        public OptionGroup cur_group;
    }

    /// <summary>
    /// One option found on the command line: its definition, name and value.
    /// </summary>
    public class Option
    {
        public OptionDef opt;
        public string key;
        public string val;
    }

    /// <summary>
    /// An opened input file of the converter.
    /// </summary>
    public class InputFile
    {
        /// <summary>The AVFormatContext.</summary>
        public IntPtr ctx;
        /// <summary>1 once the whole file was read.</summary>
        public int eof_reached;
        /// <summary>1 if the last read returned EAGAIN.</summary>
        public int eagain;
        /// <summary>Index of its first stream in input_streams.</summary>
        public int ist_index;
        public long input_ts_offset;
        public long ts_offset;
        public long last_ts;
        /// <summary>Start time (microseconds, long.MinValue: none).</summary>
        public long start_time;
        public long recording_time;
        public int nb_streams;
        public int nb_streams_warn;
        public int rate_emu;
        public int accurate_seek;
    }

    /// <summary>
    /// A hardware decoder the converter knows: name, init function, id and pixel format. The list ends
    /// with an entry whose name is null.
    /// </summary>
    public class HWAccel
    {
        /// <summary>int init(AVCodecContext *s).</summary>
        public delegate int InitCallback(ref AVCodecContext s);

        public string name;
        public InitCallback init;
        public HWAccelID id;
        public AVPixelFormat pix_fmt;
    }

    /// <summary>void cb(int ret): run when the program exits.</summary>
    public delegate void ExitCallback(int ret);

    /// <summary>int parse_arg_function(void *optctx, const char *arg): handles an argument that is no option.</summary>
    public delegate int ParseArgCallback(OptionsContext optctx, string arg);
}
