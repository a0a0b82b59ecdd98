/*
 * Checks ConvertTask's property rules without running a conversion. Output sizes are rounded down
 * to even numbers, capped for mpeg2video but not for libx264, and fall back to the input size when
 * unset; frame rate and loop are clamped. Info3D filter strings are built from a task and passed
 * to FFmpegLayerTests.ConfigureChain, which must return 0 for each one libavfilter accepts.
 * Building these strings also changes the task's output size.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using FFMpegVideoConvert;
using Xunit;

namespace Tests
{
    /// <summary>
    /// ConvertTask's size and frame-rate rules, and Info3D's filter strings parsed by libavfilter.
    /// </summary>
    public class ConvertTaskTests
    {
        [Fact]
        public void SizesAreEvenCappedForOtherCodecsAndFallBackToTheInput()
        {
            // When out_reso_w/h are unset, they read back as reso_w/h, the input size.
            ConvertTask t = new ConvertTask { reso_w = 1280, reso_h = 720 };
            Assert.Equal(1280, t.out_reso_w);
            Assert.Equal(720, t.out_reso_h);
            // Odd sizes are rounded down to even: 641x361 gives 640x360.
            t.out_reso_w = 641;
            t.out_reso_h = 361;
            Assert.Equal(640, t.out_reso_w);
            Assert.Equal(360, t.out_reso_h);
            // For mpeg2video, 2560x1440 is held to 1920x1080. Switching to libx264 lifts the cap.
            t.out_vcname = "mpeg2video";
            t.out_reso_w = 2560;
            t.out_reso_h = 1440;
            Assert.Equal(1920, t.out_reso_w);
            Assert.Equal(1080, t.out_reso_h);
            t.out_vcname = "libx264";
            t.out_reso_w = 2560;
            Assert.Equal(2560, t.out_reso_w);
            // Still on libx264: 120 fps reads back as 20, while 60 is kept.
            t.out_framerate = 120;
            Assert.Equal(20, t.out_framerate);
            t.out_framerate = 60;
            Assert.Equal(60, t.out_framerate);
            // A negative loop reads back as 1, and the channel layout defaults to stereo when
            // never set.
            t.loop = -3;
            Assert.Equal(1, t.loop);
            Assert.Equal("stereo", t.out_channel_layout);
        }

        [Fact]
        public void ThreeDFiltersForStereoAnd2DSourcesParseInLibavfilter()
        {
            // A duration of 2000000 at 25 fps gives the 50 frames that the 2D trims below count
            // on.
            ConvertTask t = new ConvertTask { reso_w = 320, reso_h = 240, duration = 2000000, in_framerate = 25 };
            t.info_3D = new Info3D { src_type = Type3D.sbsl, dst_type = Type3D.arcc };
            string stereo = t.info_3D.VideoTo3DParam(t);
            Assert.Equal("stereo3d=sbsl:arcc", stereo);
            // Building the sbsl filter halves the output width from 320 to 160, one side of the
            // pair.
            Assert.Equal(160, t.out_reso_w);
            Assert.Equal(0, FFmpegLayerTests.ConfigureChain(stereo));

            t.info_3D = new Info3D { src_type = Type3D.d2, dst_type = Type3D.arcc, depth = 5 };
            string flat = t.info_3D.VideoTo3DParam(t);
            // For a 2D source the two trims cover frames 0..49 and 1..50 of the 50, one frame
            // apart.
            Assert.Contains("trim=start_frame=0:end_frame=49", flat);
            Assert.Contains("trim=start_frame=1:end_frame=50", flat);
            Assert.Equal(320, t.out_reso_w);
            Assert.Equal(0, FFmpegLayerTests.ConfigureChain(flat));

            t.info_3D = new Info3D { src_type = Type3D.d2, dst_type = Type3D.abl };
            Assert.Equal(0, FFmpegLayerTests.ConfigureChain(t.info_3D.VideoTo3DParam(t)));
            // stereo3d's abl output stacks the two views above and below, so 240 rows become 480.
            Assert.Equal(480, t.out_reso_h);
        }
    }
}
