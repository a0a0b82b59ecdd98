/*
 * Declares the P/Invoke bindings for three native libraries: filtering, scaling and resampling,
 * with one static partial class for each library. Every DllImport in a class names its library
 * through that class's DLL constant. Most methods call native code directly. The few managed
 * wrappers adapt their arguments first and then call a private import that EntryPoint binds to the
 * native symbol of the same name, so callers see a single method name. Native objects appear only
 * as IntPtr handles, which are released through the matching free imports.
 */
using System;
using System.Runtime.InteropServices;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// libavfilter (8, FFmpeg 5.1) as the port calls it, with avfilter_link_get_channels (removed)
    /// over the link's channel layout.
    /// </summary>
    public static partial class AVFilterDll
    {
        /// <summary>
        /// The name carries the library's major number, so the runtime's probing finds only a
        /// library built with that exact name.
        /// </summary>
        internal const string DLL = "avfilter-8";

        /// <summary>The link's channel count (5.1: ch_layout.nb_channels).</summary>
        public static int avfilter_link_get_channels(ref AVFilterLink link)
        {
            // The count comes from the caller's managed copy of the link, so it reflects the
            // native link only as it was when that copy was marshalled.
            return link.ch_layout_nb_channels;
        }

        /// <summary>Parses a graph description given as UTF-8 bytes (a NUL is added).</summary>
        public static int avfilter_graph_parse2(IntPtr graph, byte[] filters, out IntPtr inputs, out IntPtr outputs)
        {
            // inputs and outputs are out parameters: the native parser hands back fresh lists of
            // the pads left unlinked, which are later released with avfilter_inout_free.
            return avfilter_graph_parse2_native(graph, AVUtil.cstr(filters), out inputs, out outputs);
        }

        /// <summary>Parses a graph description given as UTF-8 bytes (a NUL is added) between open inputs and outputs.</summary>
        public static int avfilter_graph_parse_ptr(IntPtr graph, byte[] filters, ref IntPtr inputs, ref IntPtr outputs, IntPtr log_ctx)
        {
            // inputs and outputs are ref parameters: the native call takes the lists passed in and
            // writes back the ones still open, so the caller's IntPtr values change.
            return avfilter_graph_parse_ptr_native(graph, AVUtil.cstr(filters), ref inputs, ref outputs, log_ctx);
        }


        /// <summary>
        /// This import is private so that only the byte[] wrapper can be called, and EntryPoint
        /// binds it to the native name the wrapper reuses.
        /// </summary>
        [DllImport(DLL, EntryPoint = "avfilter_graph_parse2")] private static extern int avfilter_graph_parse2_native(IntPtr graph, byte[] filters, out IntPtr inputs, out IntPtr outputs);
        [DllImport(DLL, EntryPoint = "avfilter_graph_parse_ptr")] private static extern int avfilter_graph_parse_ptr_native(IntPtr graph, byte[] filters, ref IntPtr inputs, ref IntPtr outputs, IntPtr log_ctx);
        [DllImport(DLL)] public static extern int av_buffersink_get_frame_flags(IntPtr ctx, IntPtr frame, int flags);
        [DllImport(DLL)] public static extern AVRational av_buffersink_get_frame_rate(IntPtr ctx);
        [DllImport(DLL)] public static extern AVRational av_buffersink_get_time_base(IntPtr ctx);
        [DllImport(DLL)] public static extern void av_buffersink_set_frame_size(IntPtr ctx, uint frame_size);
        [DllImport(DLL)] public static extern int av_buffersrc_add_frame_flags(IntPtr ctx, IntPtr frame, int flags);
        [DllImport(DLL)] public static extern int av_buffersrc_add_frame(IntPtr ctx, IntPtr frame);
        [DllImport(DLL)] public static extern uint av_buffersrc_get_nb_failed_requests(IntPtr ctx);
        [DllImport(DLL)] public static extern IntPtr avfilter_get_by_name(string name);
        [DllImport(DLL)] public static extern IntPtr avfilter_graph_alloc();
        [DllImport(DLL)] public static extern IntPtr avfilter_graph_alloc_filter(IntPtr graph, IntPtr filter, string name);
        [DllImport(DLL)] public static extern int avfilter_graph_config(IntPtr graphctx, IntPtr log_ctx);
        /// <summary>
        /// name and args use the default ANSI string marshalling, unlike the byte[] path that the
        /// parse wrappers take.
        /// </summary>
        [DllImport(DLL)] public static extern int avfilter_graph_create_filter(ref IntPtr filt_ctx, IntPtr filt, string name, string args, IntPtr opaque, IntPtr graph_ctx);
        /// <summary>
        /// ref lets the native call null the caller's handle after freeing it, so a repeated free
        /// finds nothing to release.
        /// </summary>
        [DllImport(DLL)] public static extern void avfilter_graph_free(ref IntPtr graph);
        [DllImport(DLL)] public static extern int avfilter_graph_request_oldest(IntPtr graph);
        [DllImport(DLL)] public static extern void avfilter_graph_set_auto_convert(IntPtr graph, int flags);
        [DllImport(DLL)] public static extern int avfilter_init_str(IntPtr ctx, string args);
        [DllImport(DLL)] public static extern IntPtr avfilter_inout_alloc();
        [DllImport(DLL)] public static extern void avfilter_inout_free(ref IntPtr inout);
        [DllImport(DLL)] public static extern int avfilter_link(IntPtr src, uint srcpad, IntPtr dst, uint dstpad);
        [DllImport(DLL)] public static extern IntPtr avfilter_pad_get_name(IntPtr pads, int pad_idx);
        [DllImport(DLL)] public static extern AVMediaType avfilter_pad_get_type(IntPtr pads, int pad_idx);
        /// <summary>
        /// The version is packed into one uint as major, minor and micro.
        /// </summary>
        [DllImport(DLL)] public static extern uint avfilter_version();
    }

    /// <summary>
    /// libswscale (6, FFmpeg 5.1).
    /// </summary>
    public static partial class SWScale
    {
        /// <summary>
        /// The scaling imports bind only context freeing, the class and the version.
        /// </summary>
        internal const string DLL = "swscale-6";

        [DllImport(DLL)] public static extern void sws_freeContext(IntPtr swsContext);
        [DllImport(DLL)] public static extern IntPtr sws_get_class();
        [DllImport(DLL)] public static extern uint swscale_version();
    }

    /// <summary>
    /// libswresample (4, FFmpeg 5.1).
    /// </summary>
    public static partial class SWResample
    {
        internal const string DLL = "swresample-4";

        [DllImport(DLL)] public static extern IntPtr swr_alloc();
        /// <summary>
        /// ref lets the native call clear the caller's handle after freeing.
        /// </summary>
        [DllImport(DLL)] public static extern void swr_free(ref IntPtr s);
        [DllImport(DLL)] public static extern IntPtr swr_get_class();
        /// <summary>
        /// Channel layouts are passed as 64-bit masks, and the context returned here still needs
        /// swr_init before swr_convert will accept it.
        /// </summary>
        [DllImport(DLL)] public static extern IntPtr swr_alloc_set_opts(IntPtr s, long out_ch_layout, AVSampleFormat out_sample_fmt, int out_sample_rate, long in_ch_layout, AVSampleFormat in_sample_fmt, int in_sample_rate, int log_offset, IntPtr log_ctx);
        [DllImport(DLL)] public static extern int swr_init(IntPtr s);
        /// <summary>
        /// Each array holds one pointer per plane, the counts are samples per channel, and the
        /// result is the number of samples written per channel or a negative error.
        /// </summary>
        [DllImport(DLL)] public static extern int swr_convert(IntPtr s, IntPtr[] @out, int out_count, IntPtr[] @in, int in_count);
        [DllImport(DLL)] public static extern int swr_set_compensation(IntPtr s, int sample_delta, int compensation_distance);
        [DllImport(DLL)] public static extern uint swresample_version();
    }
}
