/*
 * Builds the ffmpeg video filter text that turns a 2D source into a stereo 3D layout, or converts
 * between packed stereo layouts, and updates the task to match. VideoTo3DParam picks a branch from
 * the source and target layout, writes the resulting output width and height into the ConvertTask,
 * then derives the task's aspect_ratio from them. A 2D source is split into two copies one frame
 * apart, optionally shifted sideways by depth, and joined with framepack; packed sources go
 * through the stereo3d filter. Get3DDepth maps depth to a pixel shift banded by output width.
 */
using System;
using Zenvitor.Infrastructure.Utility;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// Serializable so it can travel inside a serialized ConvertTask through info_3D.
    /// </summary>
    [Serializable]
    public class Info3D
    {
        /// <summary>
        /// With these defaults, a 2D source and a red-cyan anaglyph target, a fresh object converts
        /// plain video to anaglyph.
        /// </summary>
        public Type3D dst_type = Type3D.arcc;//目标3D格式
        public Type3D src_type = Type3D.d2;//源3D格式
        /// <summary>
        /// Used in pixels by the 2D-to-anaglyph branch, which widens the frame by 2 * depth and
        /// offsets the second eye by that much; 0 skips the shift. Get3DDepth treats it as a step
        /// count instead.
        /// </summary>
        public int depth = 0;

        /// <summary>
        /// 获得3D参数，用于encoder阶段
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        public string VideoTo3DParam(ConvertTask task)
        {
            // Returns null after logging when the task, its info_3D or either input dimension is
            // missing, before anything on the task changes. Otherwise the result is a filter
            // string, an empty string when source and target layout are the same, or null for an
            // unsupported pair.
            if (task == null || task.info_3D == null || task.reso_w == 0 || task.reso_h == 0)
            {
                Zenvitor.Infrastructure.Utility.Log.E("Get3DParam error:task or info_3D=null or reso_w or reso_h=0");
                return null;

            }
            // Packed-source branches append "input:output" to this prefix, so sbsl to abl yields
            // "stereo3d=sbsl:abl"; the 2D branch and same-layout cases replace it entirely.
            string param="stereo3d=";
            // The layout switches read this object's src_type and dst_type, while depth comes from
            // task.info_3D; calling task.info_3D.VideoTo3DParam(task) keeps both on the same
            // object.
            switch(src_type)
            {
                case Type3D.d2:
                    // Frame count from the helper, used as trim bounds so both eye copies end up
                    // the same length.
                    long frames= CommonClass.GetVideoFrameCount(task);
                    switch (dst_type)
                    {
                        case Type3D.arcc:
                        case Type3D.arccr:
                            // arccr reads the packed pair as right-first, which swaps the eyes
                            // as for the stereo sources.
                            string pair = dst_type == Type3D.arccr ? "sbsr" : "sbsl";
                            if(task.info_3D.depth==0)
                            {
                                // Trace with frames = 250: trim drops from end_frame on, so copy a
                                // keeps frames 0 to 248 and copy b keeps 1 to 249. Each has 249
                                // frames and b leads by one frame. framepack puts them side by
                                // side, and stereo3d merges the pair into one anaglyph frame.
                                param = string.Format("split[a][b],[a]trim=start_frame=0:end_frame={0}[f1],[b]trim=start_frame=1:end_frame={1}[f2],[f1][f2]framepack=sbs[fp],[fp]stereo3d={2}:arcc", frames - 1, frames, pair);
                            }
                            else
                            {
                                // With depth, the frame is first stretched 2 * depth pixels wider
                                // and each eye is cropped back to the input width, the left from x
                                // = 0 and the right from x = 2 * depth. For 1280x720 with depth 10
                                // this gives scale=1300:720 and crops at x = 0 and x = 20.
                                param = string.Format("scale={0}:{1},split[a][b],[a]trim=start_frame=0:end_frame={4},crop={2}:{1}:0:0[f1],[b]trim=start_frame=1:end_frame={5},crop={2}:{1}:{3}:0[f2],[f1][f2]framepack=sbs[fp],[fp]stereo3d={6}:arcc", task.reso_w+(task.info_3D.depth * 2), task.reso_h, task.reso_w, (task.info_3D.depth * 2), frames - 1, frames, pair);
                            }
                            // The anaglyph step folds the double-width packed frame back into a
                            // single frame, so the output keeps the input size.
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.sbsl:
                        case Type3D.sbsr:
                            // Left-first and right-first targets get the same text here. Packing
                            // two full frames doubles the width, 1280 becoming 2560, though the
                            // out_reso_w getter may cap that at 1920 depending on the output
                            // codec.
                            param = string.Format("split[a][b],[a]trim=start_frame=0:end_frame={0}[f1],[b]trim=start_frame=1:end_frame={1}[f2],[f1][f2]framepack=sbs", frames - 1, frames);
                            task.out_reso_w = task.reso_w * 2; ;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.sbs2l:
                        case Type3D.sbs2r:
                            // Each copy is halved in width before packing, so 1280 becomes two 640
                            // halves and the packed frame stays 1280 wide; no trim is applied, so
                            // both halves show the same frame.
                            param = "scale=w=iw/2:h=ih[sc],[sc]split[a][b],[a][b]framepack=sbs";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.abl:
                        case Type3D.abr:
                            // Top-bottom packing of two full frames doubles the height, 720
                            // becoming 1440; both halves show the same frame.
                            param = "split[a][b],[a][b]framepack=tab";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h * 2;
                            break;
                        case Type3D.ab2l:
                        case Type3D.ab2r:
                            // Halving the height first keeps the packed frame at the input size,
                            // with two 360-line halves in a 720-line frame.
                            param = "scale=w=iw:h=ih/2[sc],[sc]split[a][b],[a][b]framepack=tab";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        default:
                            // Any other target, d2 itself included, yields null and leaves the
                            // task's sizes alone.
                            param = null;
                            break;
                    }
                    break;
                // A full side-by-side source holds each eye at half the frame width, so targets
                // showing one eye per frame or stacking the eyes halve the width: 3840x1080 to
                // arcc gives 1920x1080, and to abl gives 1920x2160.
                case Type3D.sbsl:
                    switch(dst_type)
                    {
                        case Type3D.arcc:
                            param += "sbsl:arcc";
                            task.out_reso_w = task.reso_w / 2;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.arccr:
                            param += "sbsr:arcc";
                            task.out_reso_w = task.reso_w / 2;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.sbsl:
                            // Same layout: the empty string means no 3D filter is needed, and the
                            // size is kept.
                            param = "";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.sbsr:
                            param += "sbsl:sbsr";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.sbs2l:
                            param += "sbsl:sbs2l";
                            task.out_reso_w = task.reso_w / 2;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.sbs2r:
                            param += "sbsl:sbs2r";
                            task.out_reso_w = task.reso_w / 2;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.abl:
                            param += "sbsl:abl";
                            task.out_reso_w = task.reso_w / 2;
                            task.out_reso_h = task.reso_h * 2;
                            break;
                        case Type3D.abr:
                            param += "sbsl:abr";
                            task.out_reso_w = task.reso_w / 2;
                            task.out_reso_h = task.reso_h * 2;
                            break;
                        case Type3D.ab2l:
                            param += "sbsl:ab2l";
                            task.out_reso_w = task.reso_w / 2;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.ab2r:
                            param += "sbsl:ab2r";
                            task.out_reso_w = task.reso_w / 2;
                            task.out_reso_h = task.reso_h;
                            break;
                        default:
                            param = null;
                            break;
                    }
                    break;
                // A half-width side-by-side source already fits both eyes in one frame width, so
                // anaglyph and half-size targets keep the input size, full side-by-side doubles
                // the width and full top-bottom doubles the height.
                case Type3D.sbs2l:
                    switch (dst_type)
                    {
                        case Type3D.arcc:
                            param += "sbs2l:arcc";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.arccr:
                            param += "sbs2r:arcc";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.sbsl:
                            param += "sbs2l:sbsl";
                            task.out_reso_w = task.reso_w * 2;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.sbsr:
                            param += "sbs2l:sbsr";
                            task.out_reso_w = task.reso_w * 2;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.sbs2l:
                            param = "";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.sbs2r:
                            param += "sbs2l:sbs2r";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.abl:
                            param += "sbs2l:abl";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h * 2;
                            break;
                        case Type3D.abr:
                            param += "sbs2l:abr";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h * 2;
                            break;
                        case Type3D.ab2l:
                            param += "sbs2l:ab2l";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.ab2r:
                            param += "sbs2l:ab2r";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        default:
                            param = null;
                            break;
                    }
                    break;
                // A full top-bottom source holds each eye at half the frame height, so anaglyph
                // and side-by-side targets halve the height: 1920x2160 to arcc gives 1920x1080,
                // and to sbsl gives 3840x1080.
                case Type3D.abl:
                    switch (dst_type)
                    {
                        case Type3D.arcc:
                            param += "abl:arcc";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h / 2;
                            break;
                        case Type3D.arccr:
                            param += "abr:arcc";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h / 2;
                            break;
                        case Type3D.sbsl:
                            param += "abl:sbsl";
                            task.out_reso_w = task.reso_w * 2;
                            task.out_reso_h = task.reso_h / 2;
                            break;
                        case Type3D.sbsr:
                            param += "abl:sbsr";
                            task.out_reso_w = task.reso_w * 2;
                            task.out_reso_h = task.reso_h / 2;
                            break;
                        case Type3D.sbs2l:
                            param += "abl:sbs2l";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h / 2;
                            break;
                        case Type3D.sbs2r:
                            param += "abl:sbs2r";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h / 2;
                            break;
                        case Type3D.abl:
                            param = "";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.abr:
                            param += "abl:abr";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.ab2l:
                            param += "abl:ab2l";
                            task.out_reso_w = task.reso_w ;
                            task.out_reso_h = task.reso_h / 2;
                            break;
                        case Type3D.ab2r:
                            param += "abl:ab2r";
                            task.out_reso_w = task.reso_w ;
                            task.out_reso_h = task.reso_h / 2;
                            break;
                        default:
                            param = null;
                            break;
                    }
                    break;
                // A half-height top-bottom source keeps the input size for anaglyph and half-size
                // targets; full side-by-side doubles the width and full top-bottom doubles the
                // height.
                case Type3D.ab2l:
                    switch (dst_type)
                    {
                        case Type3D.arcc:
                            param += "ab2l:arcc";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.arccr:
                            param += "ab2r:arcc";
                            task.out_reso_w = task.reso_w ;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.sbsl:
                            param += "ab2l:sbsl";
                            task.out_reso_w = task.reso_w * 2;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.sbsr:
                            param += "ab2l:sbsr";
                            task.out_reso_w = task.reso_w * 2;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.sbs2l:
                            param += "ab2l:sbs2l";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.sbs2r:
                            param += "ab2l:sbs2r";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.abl:
                            param += "ab2l:abl";
                            task.out_reso_w = task.reso_w ;
                            task.out_reso_h = task.reso_h * 2;
                            break;
                        case Type3D.abr:
                            param += "ab2l:abr";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h * 2;
                            break;
                        case Type3D.ab2l:
                            param = "";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h;
                            break;
                        case Type3D.ab2r:
                            param += "ab2l:ab2r";
                            task.out_reso_w = task.reso_w;
                            task.out_reso_h = task.reso_h ;
                            break;
                        default:
                            param = null;
                            break;
                    }
                    break;
                default:
                    param = null;
                    break;

            }
            // Derived through the property getters, so the sizes are already rounded to even and
            // possibly capped; 1920x1080 gives about 1.778, written with a dot by the invariant
            // culture. An empty-string result still updates it, while every null path leaves
            // aspect_ratio and the output sizes as they were.
            if (param != null)
                task.aspect_ratio = ((double)task.out_reso_w / task.out_reso_h).ToString(System.Globalization.CultureInfo.InvariantCulture);
            return param;
        }
        /// <summary>
        /// 获取3d去重影效果
        /// ffmpeg 滤镜 调试下平行位移参数
        /// </summary>
        /// <param name="task"></param>
        /// <returns></returns>
        private int Get3DDepth(ConvertTask task)
        {
            // Gives a pixel shift only for a 2D source with an anaglyph target, read from
            // task.info_3D; every other pairing returns -1. The band between shift_min and
            // shift_max for the output width is cut into ten integer steps, and depth picks the
            // step.
            int shift_min = 10;
            int shift_max = 20;
            if (task.info_3D.src_type == Type3D.d2)
            {
                if (task.info_3D.dst_type == Type3D.arcc || task.info_3D.dst_type == Type3D.arccr)
                {
                    // Brackets are inclusive at the top, so 480 stays in the first band and 481
                    // falls in the second; out_reso_w reports reso_w while the output width is
                    // unset.
                    if (task.out_reso_w <= 480)
                    {
                        shift_min = 10;
                        shift_max = 20;
                    }
                    else if (task.out_reso_w <= 852)
                    {
                        shift_min = 10;
                        shift_max = 30;
                    }
                    else if (task.out_reso_w <= 1280)
                    {
                        shift_min = 20;
                        shift_max = 60;
                    }
                    else
                    {
                        shift_min = 20;
                        shift_max = 80;
                    }
                    // Integer division sizes each step: at 1280 the band 20 to 60 gives steps of
                    // 4, so depth 5 yields 40; at 852 the steps are 2, so depth 10 yields 30.
                    // depth is not clamped, so 15 at 1280 yields 80.
                    return shift_min + ((shift_max - shift_min) / 10) * task.info_3D.depth;
                }
            }
            return -1;
        }
    }
}
