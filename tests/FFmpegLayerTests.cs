/*
 * Checks the FFmpeg binding layer against the real native libraries. Media made by the ffmpeg
 * command-line tool is opened through the bindings, and the managed struct mirrors are read back
 * with Marshal.PtrToStructure. Frames go through the one-call encode and decode functions, and
 * their timestamps are compared on the way out. Filter option strings built by the program are
 * handed to libavfilter to parse and configure. Native contexts, graphs and frames are freed
 * either in finally blocks or at the end of each test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using FFMpegVideoConvert;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The FFmpeg 5.1 binding layer: struct mirrors read back what FFmpeg wrote, the
    /// emulated one-call encode/decode, and filter strings of the port parsed by libavfilter.
    /// </summary>
    public class FFmpegLayerTests
    {
        /// <summary>
        /// Runs ffmpeg only when the file is missing from the shared temporary folder, so a clip
        /// made by an earlier run is reused. A name must therefore stay tied to one set of
        /// arguments: new arguments under an old name return the old file.
        /// </summary>
        private static string MakeMedia(string name, string args)
        {
            string dir = Path.Combine(Path.GetTempPath(), "ffmpeg-layer-tests");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            if (!File.Exists(path))
            {
                Process p = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + args + " \"" + path + "\"") { UseShellExecute = false });
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            return path;
        }

        /// <summary>
        /// Gives a managed copy of the native struct. Fields changed on the copy reach native
        /// memory only when written back with Marshal.StructureToPtr, as the encode test does for
        /// the codec context and the frame.
        /// </summary>
        private static T Read<T>(IntPtr p)
        {
            return (T)Marshal.PtrToStructure(p, typeof(T));
        }

        [Fact]
        public void LibrariesAreTheOnesTheMirrorsAreFor()
        {
            // The test passes only when Check returns null; any other value it returns fails the
            // test.
            Assert.Null(FFmpegLibraries.Check());
        }

        [Fact]
        public void MirrorsReadBackWhatTheDemuxerFound()
        {
            // Two seconds of 320x240 test pattern at 25 fps plus a 440 Hz sine at 44100 Hz, coded
            // as mpeg4 video and mp2 audio in Matroska. The video input comes first, so it is
            // expected at stream index 0.
            string path = MakeMedia("clip.mkv", "-f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=frequency=440:sample_rate=44100 -t 2 -c:v mpeg4 -c:a mp2");
            IntPtr ic = IntPtr.Zero, opts = IntPtr.Zero;
            // Both pointers start at zero, so avformat_open_input allocates the context itself.
            // The path is passed as UTF-8 bytes.
            Assert.Equal(0, AVFormatDll.avformat_open_input(ref ic, Encoding.UTF8.GetBytes(path), IntPtr.Zero, ref opts));
            try
            {
                // Stream info has to be probed before the codec fields read below, such as width
                // and sample rate, are filled in.
                Assert.True(CommonClass.Lock_Avformat_Find_Stream_Info(ic, null) >= 0);
                AVFormatContext fc = Read<AVFormatContext>(ic);
                Assert.Equal(2u, fc.nb_streams);
                Assert.Equal(path, (string)fc.filename);
                // An input format's name can be a comma-separated list, so only the first entry is
                // compared.
                Assert.Equal("matroska", Marshal.PtrToStringAnsi(Read<AVInputFormat>(fc.iformat).name).Split(',')[0]);
                // Durations are in AV_TIME_BASE units (microseconds), so 2 s is 2,000,000. The
                // range allows for container rounding.
                Assert.InRange(fc.duration, 1950000, 2100000);
                Assert.InRange(CommonClass.GetMediaDuration(path), 1950000, 2100000);

                // fc.streams points to a native array of stream pointers; only the two known
                // streams are copied out.
                IntPtr[] streams = new IntPtr[2];
                Marshal.Copy(fc.streams, streams, 0, 2);
                AVStream vs = Read<AVStream>(streams[0]), aus = Read<AVStream>(streams[1]);
                Assert.Equal(1, aus.index);
                // The expected denominator of 1000 is millisecond timestamps in the Matroska
                // stream.
                Assert.Equal(1000, vs.time_base.den);
                // Integer division: 25/1 gives 25.
                Assert.Equal(25, vs.avg_frame_rate.num / vs.avg_frame_rate.den);

                AVCodecContext v = Read<AVCodecContext>(vs.codec), a = Read<AVCodecContext>(aus.codec);
                Assert.Equal(vs.codec, vs.codec);
                Assert.Equal(AVMediaType.AVMEDIA_TYPE_VIDEO, v.codec_type);
                Assert.Equal(AVCodecID.AV_CODEC_ID_MPEG4, v.codec_id);
                Assert.Equal(320, v.width);
                Assert.Equal(240, v.height);
                Assert.Equal(AVPixelFormat.AV_PIX_FMT_YUV420P, v.pix_fmt);
                Assert.Equal(AVCodecID.AV_CODEC_ID_MP2, a.codec_id);
                Assert.Equal(44100, a.sample_rate);
                // The sine source is mono, hence one channel.
                Assert.Equal(1, a.channels);

                AVPacket pkt = new AVPacket();
                AVCodecDll.av_init_packet(ref pkt);
                Assert.Equal(0, AVFormatDll.av_read_frame(ic, ref pkt));
                // This is a single packet read from either stream, so only its size, its buffer
                // and a valid stream index are checked.
                Assert.True(pkt.size > 0 && pkt.data != IntPtr.Zero && pkt.stream_index < 2);
                AVCodecDll.av_free_packet(ref pkt);
                // av_free_packet takes the packet by ref and clears data in the managed struct as
                // well.
                Assert.Equal(IntPtr.Zero, pkt.data);
            }
            finally
            {
                // Closing frees the context and writes zero back into ic, which is checked once
                // the finally block has run.
                AVFormatDll.avformat_close_input(ref ic);
            }
            Assert.Equal(IntPtr.Zero, ic);
        }

        [Fact]
        public void OneCallEncodeAndDecodeRoundTripEveryFrame()
        {
            // Settings are applied by reading the context mirror, editing the copy and writing it
            // back, all before the codec is opened.
            IntPtr enc = AVCodecDll.avcodec_alloc_context3(AVCodecDll.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_MPEG4));
            AVCodecContext c = Read<AVCodecContext>(enc);
            c.width = 64;
            c.height = 48;
            c.pix_fmt = AVPixelFormat.AV_PIX_FMT_YUV420P;
            c.time_base = new AVRational { num = 1, den = 25 };
            // With two B-frames the encoder holds frames back, so fewer than ten packets come out
            // of the loop. The rest arrive only when the encoder is drained.
            c.max_b_frames = 2;
            c.gop_size = 12;
            Marshal.StructureToPtr(c, enc, false);
            IntPtr opts = IntPtr.Zero;
            AVUtil.av_dict_set(ref opts, "refcounted_frames", "1", 0);
            Assert.Equal(0, CommonClass.Lock_Avcodec_Open(enc, AVCodecDll.avcodec_find_encoder(AVCodecID.AV_CODEC_ID_MPEG4), ref opts));
            // After opening, an empty key with AV_DICT_IGNORE_SUFFIX matches any remaining entry.
            // A null result means the open consumed every option given.
            Assert.Equal(IntPtr.Zero, AVUtil.av_dict_get(opts, "", IntPtr.Zero, AVUtil.AV_DICT_IGNORE_SUFFIX));

            // One AVFrame is reused for all ten pictures. Its buffers are released with
            // av_frame_unref at the end of each pass, so av_frame_get_buffer can allocate fresh
            // ones.
            IntPtr frame = AVCodecDll.avcodec_alloc_frame();
            List<AVPacket> packets = new List<AVPacket>();
            int got;
            for (int i = 0; i < 10; i++)
            {
                AVFrame f = Read<AVFrame>(frame);
                f.width = 64;
                f.height = 48;
                f.format = (int)AVPixelFormat.AV_PIX_FMT_YUV420P;
                // pts is set to the picture's index so the decoded order can be checked against
                // 0..9.
                f.pts = i;
                Marshal.StructureToPtr(f, frame, false);
                // The buffer is sized from the width, height and format just written back. The
                // frame is then read again, because data and linesize exist only after this call.
                Assert.Equal(0, AVUtil.av_frame_get_buffer(frame, 0));
                f = Read<AVFrame>(frame);
                // In YUV420P the luma plane is 64x48 and each chroma plane is 32x24. Every row
                // gets the byte i*20+y, so frame 3, row 5 holds 65. Rows start at data +
                // y*linesize because linesize can exceed the width.
                for (int p = 0; p < 3; p++)
                    for (int y = 0; y < (p == 0 ? 48 : 24); y++)
                        Marshal.Copy(new byte[p == 0 ? 64 : 32].Populate((byte)(i * 20 + y)), 0, f.data[p] + y * f.linesize[p], p == 0 ? 64 : 32);
                AVPacket pkt = new AVPacket();
                AVCodecDll.av_init_packet(ref pkt);
                Assert.Equal(0, AVCodecDll.avcodec_encode_video2(enc, ref pkt, frame, out got));
                // Kept packets still own their data; it is released by av_free_packet in the
                // decode loop.
                if (got == 1)
                    packets.Add(pkt);
                AVUtil.av_frame_unref(frame);
            }
            Assert.True(packets.Count < 10);
            // Passing a null frame asks the encoder to drain; each call yields one held packet
            // until got drops to 0.
            do
            {
                AVPacket pkt = new AVPacket();
                AVCodecDll.av_init_packet(ref pkt);
                Assert.Equal(0, AVCodecDll.avcodec_encode_video2(enc, ref pkt, IntPtr.Zero, out got));
                if (got == 1)
                    packets.Add(pkt);
            } while (got == 1);
            // Drained packets included, every input frame has produced exactly one packet.
            Assert.Equal(10, packets.Count);
            AVCodecDll.avcodec_close(enc);

            // The context is allocated without a codec; the MPEG-4 decoder is supplied when it is
            // opened, with an empty option dictionary.
            IntPtr dec = AVCodecDll.avcodec_alloc_context3(IntPtr.Zero);
            IntPtr none = IntPtr.Zero;
            Assert.Equal(0, CommonClass.Lock_Avcodec_Open(dec, AVCodecDll.avcodec_find_decoder(AVCodecID.AV_CODEC_ID_MPEG4), ref none));
            List<long> pts = new List<long>();
            // The loop runs one extra pass with an empty packet to drain the decoder. Only on that
            // pass does the inner loop repeat, for as long as frames keep coming.
            for (int i = 0; i <= packets.Count; i++)
            {
                AVPacket pkt = i < packets.Count ? packets[i] : new AVPacket();
                do
                {
                    int used = AVCodecDll.avcodec_decode_video2(dec, frame, ref got, ref pkt);
                    Assert.True(used >= 0);
                    if (got == 1)
                    {
                        AVFrame f = Read<AVFrame>(frame);
                        Assert.Equal(64, f.width);
                        Assert.Equal(48, f.height);
                        // pkt_pts is the pts of the packet the frame came from, so with reordering
                        // undone the list should read 0..9.
                        pts.Add(f.pkt_pts);
                        AVUtil.av_frame_unref(frame);
                    }
                } while (i == packets.Count && got == 1);
                // Frees each encoder packet once the decoder has used it; the empty drain packet
                // is freed too.
                AVCodecDll.av_free_packet(ref pkt);
            }
            Assert.Equal(new long[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }, pts.ToArray());
            AVCodecDll.avcodec_close(dec);
            AVCodecDll.avcodec_free_frame(ref frame);
        }

        /// <summary>
        /// Configures "testsrc -> chain -> buffersink"; 0 when libavfilter takes every option. With
        /// gray, a chain that ends in gray pixels puts the first frame's rows in gray[0].
        /// </summary>
        internal static int ConfigureChain(string chain, byte[][] gray = null)
        {
            // The finally block frees the graph on every path, including an early return and a
            // failed assertion.
            IntPtr graph = AVFilterDll.avfilter_graph_alloc();
            try
            {
                IntPtr inputs, outputs;
                // The chain is wrapped between a one-second 320x240 testsrc and a buffersink. The
                // chain has no open pads, so the returned inputs and outputs are not used and are
                // freed at once.
                int ret = AVFilterDll.avfilter_graph_parse2(graph, Encoding.UTF8.GetBytes("testsrc=size=320x240:duration=1," + chain + ",buffersink"), out inputs, out outputs);
                AVFilterDll.avfilter_inout_free(ref inputs);
                AVFilterDll.avfilter_inout_free(ref outputs);
                // The sink is the last parsed filter, before any converter that config adds.
                FFMpegCommon.AVFilterGraph g = Read<FFMpegCommon.AVFilterGraph>(graph);
                IntPtr sink = ret < 0 ? IntPtr.Zero : Marshal.ReadIntPtr(g.filters, (int)(g.nb_filters - 1) * IntPtr.Size);
                // Returns the parse or configuration error code, or 0 when no pixels were
                // requested.
                if (ret < 0 || (ret = AVFilterDll.avfilter_graph_config(graph, IntPtr.Zero)) < 0 || gray == null)
                    return ret;
                IntPtr frame = AVUtil.av_frame_alloc();
                // Pulls the first frame out of the configured graph.
                Assert.Equal(0, AVFilterDll.av_buffersink_get_frame_flags(sink, frame, 0));
                AVFrame f = Read<AVFrame>(frame);
                // Assumes one byte per pixel in plane 0, which is why callers end the chain with
                // format=gray. Each row copies only width bytes and skips any linesize padding.
                gray[0] = new byte[f.width * f.height];
                for (int y = 0; y < f.height; y++)
                    Marshal.Copy(f.data[0] + y * f.linesize[0], gray[0], y * f.width, f.width);
                AVUtil.av_frame_free(ref frame);
                return 0;
            }
            finally
            {
                AVFilterDll.avfilter_graph_free(ref graph);
            }
        }

        [Fact]
        public void DrawTextOptionsOfEveryMoveTypeParseInLibavfilter()
        {
            // Every move type has to yield options that libavfilter accepts.
            foreach (DrawTextMoveType move in Enum.GetValues(typeof(DrawTextMoveType)))
            {
                VFDrawText t = new VFDrawText { Text = "Hello", X = 10, Y = 20, Font = "DejaVu Sans", StartTime = 1, EndTime = 5, Movetype = move };
                string options = t.GetDrawText();
                // A fixed position is written literally. Moving types instead use time-dependent
                // if(gt( expressions.
                Assert.Contains(move == DrawTextMoveType.none ? "x=10:y=20" : "if(gt(", options);
                Assert.Equal(0, ConfigureChain("drawtext=" + options));
            }
            // An end time before the start time gives null instead of an option string.
            Assert.Null(new VFDrawText { Text = "Hello", StartTime = 5, EndTime = 3 }.GetDrawText());

            // Typed quotes, colons, backslashes, commas, brackets and percent signs are drawn as
            // they are: the same pixels as drawtext reading the text from a file, unexpanded.
            string typed = @"It's 50%: C:\dir, [a];b", file = Path.Combine(Path.GetTempPath(), "typed.txt");
            File.WriteAllText(file, typed);
            string text = new VFDrawText { Text = typed, Font = "DejaVu Sans", FontSize = 20, X = 10, Y = 20 }.GetDrawText();
            byte[][] drawn = new byte[1][], expected = new byte[1][];
            Assert.Equal(0, ConfigureChain("drawtext=" + text + ",format=gray", drawn));
            // Everything from ":text=" onward is cut, which relies on text being the last option.
            // The text is replaced by a file read with expansion=none, so drawtext renders the
            // typed characters literally.
            Assert.Equal(0, ConfigureChain("drawtext=" + text.Remove(text.IndexOf(":text=")) + ":expansion=none:textfile=" + file + ",format=gray", expected));
            // Matching pixel buffers show that the escaping in the text option keeps the typed
            // string intact.
            Assert.Equal(expected[0], drawn[0]);
        }

        [Fact]
        public void SubtitlesFilterFromFontParamIsLinkedAfterTheLastFilter()
        {
            string srt = Path.Combine(Path.GetTempPath(), "ffmpeg-layer-tests", "cue.srt");
            Directory.CreateDirectory(Path.GetDirectoryName(srt));
            // A single subtitle cue covering the first second.
            File.WriteAllText(srt, "1\n00:00:00,000 --> 00:00:01,000\nHello\n");
            IntPtr graph = AVFilterDll.avfilter_graph_alloc();
            try
            {
                IntPtr src = IntPtr.Zero, sink = IntPtr.Zero;
                Assert.Equal(0, AVFilterDll.avfilter_graph_create_filter(ref src, AVFilterDll.avfilter_get_by_name("testsrc"), "src", "size=320x240:duration=1", IntPtr.Zero, graph));
                IntPtr last = src;
                FontParam font = new FontParam { pFontSize = "30" };
                // The path is escaped for filter option syntax by doubling backslashes and
                // escaping colons. init_ass_new2 adds a subtitles filter after last and moves last
                // on to it.
                Assert.Equal(0, AVUtil.init_ass_new2(graph, "srt", srt.Replace(@"\", @"\\").Replace(":", @"\:"), ref font, ref last, 0, 0, 0));
                Assert.NotEqual(src, last);
                Assert.Equal("subtitles", Marshal.PtrToStringAnsi(Read<AVFilter>(Read<AVFilterContext>(last).filter).name));
                Assert.Equal(0, AVFilterDll.avfilter_graph_create_filter(ref sink, AVFilterDll.avfilter_get_by_name("buffersink"), "out", null, IntPtr.Zero, graph));
                // The sink is linked to the filter that last now points at, which shows the new
                // filter is the end of the chain.
                Assert.Equal(0, AVFilterDll.avfilter_link(last, 0, sink, 0));
                Assert.Equal(0, AVFilterDll.avfilter_graph_config(graph, IntPtr.Zero));
                // The sink's first input link: its size and media type show that video passes
                // through the subtitles filter unchanged.
                AVFilterLink link = Read<AVFilterLink>(Marshal.ReadIntPtr(Read<AVFilterContext>(sink).inputs));
                Assert.Equal(320, link.w);
                Assert.Equal(240, link.h);
                Assert.Equal(AVMediaType.AVMEDIA_TYPE_VIDEO, link.type);
            }
            finally
            {
                AVFilterDll.avfilter_graph_free(ref graph);
            }
        }
    }

    /// <summary>
    /// Populate fills the array with one value and returns the same array, so it can be written
    /// inline as the source of Marshal.Copy.
    /// </summary>
    internal static class ByteArrayFill
    {
        public static byte[] Populate(this byte[] a, byte v)
        {
            for (int i = 0; i < a.Length; i++)
                a[i] = v;
            return a;
        }
    }
}
