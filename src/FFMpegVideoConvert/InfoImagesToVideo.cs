/*
 * Builds an AviSynth script that turns a list of still pictures into a slideshow, with a
 * transition between each pair of pictures, optional rotation, pan and zoom, a background and a
 * soundtrack. A caller fills the public fields, then calls ImagesToVideoAVS for ImageEffect
 * transitions or ImagesToVideoAVS1 for ImageEffect1 transitions plus pan and zoom. Either method
 * first checks the parallel per-picture lists and runs SetImageSize, which sets the frame size in
 * Back_Width and Back_Height. It then writes the script line by line to a fixed file in the temp
 * folder. Each picture becomes a clip variable that the string-returning helpers reshape, and each
 * transition segment is spliced into v. Audio is looped or trimmed to the video's length in
 * seconds and dubbed in. Both methods return the script path, or null after logging a failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using Zenvitor.Infrastructure.Utility;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// Holds the settings for one slideshow and writes them out as an AviSynth script. The
    /// per-picture lists are parallel: entry i of each list belongs to the picture ListImages[i].
    /// SetImageSize overwrites the size fields on every script build, so a value set on Back_Width,
    /// Back_Height, Over_Width, Over_Height, X or Y before the call is replaced.
    /// </summary>
    [Serializable]
    public class InfoImagesToVideo
    {
        /// <summary>
        /// Target frame shape as width over height, 16/9 (about 1.778) by default. SetImageSize
        /// passes it to GetCropRect and compares it with 1.7, 1.3 and the source picture's own
        /// ratio.
        /// </summary>
        public double aspect_ration = 16.0 / 9;
        /// <summary>
        /// Picture file paths in slideshow order. A path whose file does not exist when the script
        /// is written is skipped and gets no clip variable.
        /// </summary>
        public List<String> ListImages = null;
        /// <summary>
        /// One transition per picture, read only by ImagesToVideoAVS. Its count must equal
        /// ListImages.Count, and entry i is the transition into picture i.
        /// </summary>
        public List<ImageEffect> ListTypes = null;
        /// <summary>
        /// One transition per picture for ImagesToVideoAVS1. Its count must equal ListImages.Count,
        /// and it is also the count used for the video length.
        /// </summary>
        public List<ImageEffect1> ListTypes1 = null;
        /// <summary>
        /// Optional per-picture rotation or flip. It may be null, but when set its count must match
        /// the transition list. RotateNoneFlipNone writes no extra line.
        /// </summary>
        public List<RotateFlipType> ListRotateAndFlip = null;
        /// <summary>
        /// Optional per-picture pan or zoom, used only by ImagesToVideoAVS1. It may be null, but
        /// when set its count must match ListTypes1. LenPanZoom.None writes no line.
        /// </summary>
        public List<LenPanZoom> ListPanAndZoom = null;
        /// <summary>
        /// Optional per-picture flags. True makes the background call for that picture pass 1
        /// instead of 0 as its last argument.
        /// </summary>
        public List<bool> ListOverKeepOrigin = null;
        /// <summary>
        /// Source picture size in pixels. Both script builders refuse to run when either value is
        /// 0, because SetImageSize divides by Image_Height and passes these values to GetCropRect.
        /// </summary>
        public int Image_Width = 0;
        public int Image_Height = 0;
        /// <summary>
        /// Size of the area the picture fills inside the frame, set by SetImageSize. It is widened
        /// to the full frame when the centring margin is under 10 pixels.
        /// </summary>
        public int Over_Width = 0;
        public int Over_Height = 0;
        /// <summary>
        /// Output frame size, set by SetImageSize and always rounded up to a multiple of 4. Every
        /// clip size written to the script comes from these two fields.
        /// </summary>
        public int Back_Width = 0;
        public int Back_Height = 0;
        /// <summary>
        /// Background picture file. It is read only when BackgroudType is BackgroudImage, and
        /// BackImageLayout chooses how it is fitted to the frame.
        /// </summary>
        public string BackImage_Path = null;
        public MVBackImageLayout BackImageLayout;
        /// <summary>
        /// Left and top offsets that centre the picture area inside the frame. SetImageSize
        /// computes them as half the leftover space and sets them to 0 when that is under 10
        /// pixels.
        /// </summary>
        public int X = 0;
        public int Y = 0;
        /// <summary>
        /// Soundtrack file. When no file exists at this path, the script returns the picture clip
        /// with no audio.
        /// </summary>
        public string Audio_Path = null;
        /// <summary>
        /// Audio length in seconds. A value of 0 or less makes the builder look the length up from
        /// the file and store it back here, so later builds reuse that value until it is reset.
        /// </summary>
        public double DurationAudio = 0;
        /// <summary>
        /// Start offset in seconds within the audio. It is used only when the audio is at least as
        /// long as the video; the looping path always starts from 0.
        /// </summary>
        public double StartAudio = 0;
        /// <summary>
        /// Chooses the background behind each picture. BlurImage calls FFBlurBack. Every other
        /// value calls FFSingleBack with the script variable backgroud, which is defined only for
        /// PureColor and BackgroudImage.
        /// </summary>
        public MVBackgroudType BackgroudType = MVBackgroudType.BlurImage;
        /// <summary>
        /// Written into the script verbatim as the color argument of FFPureColorClip, so it must
        /// already be in the script's own colour syntax.
        /// </summary>
        public String Back_Color = "$000000";
        /// <summary>
        /// Seconds each picture stays on screen. The frame arithmetic uses 25 frames per second,
        /// and the effect helpers return null for values below 1.
        /// </summary>
        public int DurationPerImage = 1;
        internal bool PresentOneImage = false;

        /// <summary>
        /// Writes the script for ImageEffect transitions and returns its path, or null on failure.
        /// The argument only selects the SetMemoryMax value (250 when true, 400 when false). Each
        /// picture's clip is looped, and its transition segment is spliced after the previous
        /// picture's segment, starting from a black clip.
        /// </summary>
        internal String ImagesToVideoAVS(bool bconvert)
        {
            
            // Validation happens before anything is written, so bad input leaves the previous
            // script file untouched. The rotation and keep-origin lists may be null but must not
            // be a different length. ListPanAndZoom is not checked here because this method never
            // reads it.
            if (ListImages == null
                || ListTypes == null
                || ListTypes.Count == 0
                || ListImages.Count == 0
                || ListImages.Count != ListTypes.Count
                || (ListRotateAndFlip != null && ListRotateAndFlip.Count != ListTypes.Count)
                || (ListOverKeepOrigin != null && ListOverKeepOrigin.Count != ListTypes.Count)
                || Image_Width == 0
                || Image_Height == 0)
            {
                Log.E("ImagesToVideoAVS params error");
                return null;
            }
            
            // Stays null until the path is built and is set back to null in the catch, so the
            // method returns a path only when every line was written.
            string filename = null;
            string temppath = null;
            StreamWriter sw = null;
            
            // Any exception below is caught, logged and turned into a null return; the finally
            // block still closes the writer.
            try
            {
                // Must run before any script line that uses Back_Width or Back_Height, because it
                // computes those fields from the source size and aspect_ration.
                SetImageSize();
                //write avs script to temp file
                temppath = Path.Combine(Path.GetTempPath(), "Zenvitor\\Zenvitor Video Converter");
                // The folder is created on first use. Both builders write the same images.avs
                // here, so each call replaces the script from the previous call.
                if (!Directory.Exists(temppath)) 
                { 
                    Directory.CreateDirectory(temppath);
                }
                filename = temppath + "\\images.avs";
                // Opened with append set to false, so any earlier content of images.avs is
                // discarded, and written in the platform's default encoding.
                sw = new StreamWriter(filename, false, Encoding.Default);

                // Plugin paths are absolute, built by appending a fixed relative path to the
                // application's startup folder and wrapping the result in quotes.
                string script = String.Format("LoadPlugin(\"{0}{1}\")", Application.StartupPath, @"\avs\plugins\TransAll.dll");
                sw.WriteLine(script);
                script = String.Format("LoadPlugin(\"{0}{1}\")", Application.StartupPath, @"\avs\plugins\variableblur.dll");
                sw.WriteLine(script);
                script = String.Format("LoadPlugin(\"{0}{1}\")", Application.StartupPath, @"\avs\plugins\BassAudio\BassAudio.dll");
                sw.WriteLine(script);
                // The argument changes only this memory limit line; the rest of the script is the
                // same for both values.
                if (bconvert)
                    script = "SetMemoryMax(250)";
                else
                    script = "SetMemoryMax(400)";
                sw.WriteLine(script);

                // The plugin loads and this import are written ahead of every line that calls an
                // FF-prefixed function.
                script = String.Format("Import(\"{0}{1}\")", Application.StartupPath, @"\avs\scripts\ImageTrans.avs");
                sw.WriteLine(script);

                // The first picture's transition uses this black clip, named left, as its outgoing
                // side, so the slideshow starts from black.
                script = String.Format("left=FFBlackClip(width={0},height={1})", Back_Width, Back_Height);
                sw.WriteLine(script);

                // Defines the variable backgroud, which FFSingleBack receives for each picture.
                if (BackgroudType == MVBackgroudType.PureColor)
                {
                    script = String.Format("backgroud=FFPureColorClip(frame_num=1,width={0},height={1},color={2})", Back_Width, Back_Height, Back_Color);
                    sw.WriteLine(script);
                }

                // Each layout writes one statement, or several lines for the tiled layout, that
                // assigns backgroud. A layout with no case, or a tiled layout that
                // CreateTitleImage rejects, throws, so the script is abandoned and null is
                // returned.
                if (BackgroudType == MVBackgroudType.BackgroudImage)
                {
                    switch (BackImageLayout)
                    {
                        case MVBackImageLayout.Title:
                            // CreateTitleImage returns a multi-line block joined with newlines,
                            // which is written with one WriteLine like the single-line cases.
                            script = CreateTitleImage(BackImage_Path, Back_Width, Back_Height);
                            break;
                        case MVBackImageLayout.Fill:
                            script = String.Format("backgroud=FFImageFillBack(source=\"{0}\",width={1},height={2})", BackImage_Path, Back_Width, Back_Height);
                            break;
                        case MVBackImageLayout.Streching:
                            script = String.Format("backgroud=FFImageStrechBack(source=\"{0}\",width={1},height={2})", BackImage_Path, Back_Width, Back_Height);
                            break;
                        default:
                            script = null;
                            break;
                    }
                    if (String.IsNullOrEmpty(script))
                        throw new Exception(String.Format("backimage error:imgsource={0},layout={1}", BackImage_Path, BackImageLayout));
                    sw.WriteLine(script);
                }
                
                // Collects the final splice statement. Each segment is added followed by " ++ ",
                // and the last separator is cut off after the loop.
                string str_images = "v=";
                string img_filename = null;
                string pre_right = null;
                // List index of the last picture that was written, -1 before the first.
                int pre = -1;
                // Reset after each picture, so a true flag applies only to that picture's
                // background call.
                bool KeepOriginSize = false;
                for (int i = 0; i < ListImages.Count; i++)
                {
                    img_filename = ListImages[i];
                    if (!File.Exists(img_filename))
                    {
                        // A missing picture file is skipped silently. Its variable is never
                        // defined, so the next picture takes the last written one as its outgoing
                        // clip.
                        continue;
                    }
                    // The variable is named after the list index, not after a count of written
                    // pictures, so skipped files leave gaps such as right0 followed by right2.
                    script = String.Format("right{0} = FFImage_Source(\"{1}\")", i, img_filename);
                    sw.WriteLine(script);
                    // The rotate or flip line reassigns the same variable, so later lines for this
                    // picture work on the turned image.
                    if (ListRotateAndFlip != null && ListRotateAndFlip[i] != RotateFlipType.RotateNoneFlipNone)
                    {
                        // Null here means the enum value had no case in SetRotateAndFlipFunction.
                        // The exception abandons the whole script.
                        script = SetRotateAndFlipFunction("right" + i, ListRotateAndFlip[i]);
                        if (script == null)
                        {
                            Log.E("SetRotateAndFlipFunction params error");
                            throw new Exception("SetRotateAndFlipFunction error");
                        }
                        sw.WriteLine(script);
                    }

                    if (ListOverKeepOrigin != null && ListOverKeepOrigin[i])
                    {
                        KeepOriginSize = true;
                    }
                    // InvariantCulture keeps the width-over-height ratio written with a dot. With
                    // a comma decimal separator the number would split into two script arguments.
                    // For example, a 356 by 200 frame writes 1.78.
                    if (BackgroudType == MVBackgroudType.BlurImage)
                        script = String.Format(CultureInfo.InvariantCulture, "right{0} = FFBlurBack(right{0},{1},{2},{3},{4})", i, Back_Width, Back_Height, (double)Back_Width / Back_Height, KeepOriginSize ? 1 : 0);
                    else
                        script = String.Format(CultureInfo.InvariantCulture, "right{0} = FFSingleBack(right{0},backgroud,{1},{2},{3},{4})", i, Back_Width, Back_Height, (double)Back_Width / Back_Height, KeepOriginSize ? 1 : 0);

                    // Reset here so the next picture starts with the flag off unless its own entry
                    // is true.
                    KeepOriginSize = false;

                    sw.WriteLine(script);
                    //loop
                    script = String.Format("right{0} =FFLoopVideo(right{0},{1})", i, DurationPerImage == 1 ? 25 : (DurationPerImage - 1) * 25);
                    sw.WriteLine(script);
                    //effect
                    if (pre < 0) pre_right = "left";
                    else pre_right = String.Format("right{0}.Trim(0,24)", pre);
                    // The segment is the transition from pre_right into this picture, followed for
                    // D > 1 by this picture's full looped clip. The outgoing side here is the
                    // first 25 frames, Trim(0,24), of the last written picture, or the black clip
                    // for the first one.
                    str_images += GetVideobyImageEffect(pre_right, "right" + i, ListTypes[i], DurationPerImage) + " ++ ";
                    // Updated only for pictures that were written, so a skipped file does not move
                    // the outgoing clip.
                    pre = i;
                }
                // The builder still holds only "v=" (2 characters) when no picture file was found.
                // Without pictures there is nothing to return, so this throws.
                if (str_images.Length < 3)
                {
                    Log.E("video_avs error");
                    throw new Exception("video_avs error");
                }
                // Removes the 4-character " ++ " left after the last segment, giving, for example,
                // "v=A ++ B".
                str_images = str_images.Substring(0, str_images.Length - 4);
                sw.WriteLine(str_images);
                // File.Exists returns false for a null path, so a missing soundtrack needs no
                // separate null check.
                if (System.IO.File.Exists(Audio_Path))
                {
                    script = String.Format("a=FFAudioSource(\"{0}\")", Audio_Path);
                    sw.WriteLine(script);
                    // Video length in seconds is taken as the transition list's length times
                    // DurationPerImage. For example, 4 pictures at 3 seconds give 12.
                    double viddurtion = (ListTypes.Count * DurationPerImage);
                    if (DurationAudio <= 0)
                    {
                        // Looked up only when no positive length was given. The result is stored
                        // in the field, so later builds reuse it.
                        DurationAudio = CommonClass.GetMediaDuration(Audio_Path) / 1000000.0;
                    }
                    // When the audio is shorter than the video, it is repeated n whole times and a
                    // partial tail may be added. Otherwise a window of exactly the video's length
                    // is cut from StartAudio.
                    if (DurationAudio < viddurtion)
                    {
                        // Whole repeats, rounded down. For example, a 12 s video with 5 s of audio
                        // gives n = 2, which covers 10 s.
                        int n = (int)(viddurtion / DurationAudio);
                        script = string.Format("a = FFLoopAudio(a,{0})", n);
                        // The leftover, 12 - 2 * 5 = 2 s in the example, is added as a trim from
                        // the start of the audio when CompareDouble reports it above 0.5. A
                        // leftover of 0.3 s would add nothing.
                        if (CommonClass.CompareDouble(viddurtion - n * DurationAudio,0.5)>0)
                            script += String.Format(CultureInfo.InvariantCulture, " ++ a.AudioTrim({0},{1})", 0, viddurtion-n*DurationAudio);
                        // Console trace of the three lengths used above; it does not change the
                        // script.
                        Console.WriteLine(String.Format(CultureInfo.InvariantCulture, "video:{0} audio:{1} trim:{2}", viddurtion, DurationAudio, viddurtion - n * DurationAudio));
                    }
                    else
                    {
                        // Cuts from StartAudio to StartAudio plus the video length. For example,
                        // StartAudio 4 and a 12 s video give AudioTrim(4,16).
                        script = String.Format(CultureInfo.InvariantCulture, "a=a.AudioTrim({0},{1})", StartAudio, StartAudio + viddurtion);
                    }
                    sw.WriteLine(script);
                    // Written as the script's last line, so its value becomes the script's result
                    // in AviSynth. The picture clip v and the audio a are combined here.
                    script = "AudioDubEx(v,a)";
                    sw.WriteLine(script);
                }
                else
                {
                    // Without audio the picture clip alone is returned.
                    script = "return v";
                    sw.WriteLine(script);
                }
               

            }
            catch (Exception e)
            {
                // The script file may remain on disk partly written, but returning null tells the
                // caller not to use it.
                Log.E(e.Message);
                filename = null;
            }
            finally
            {
                // The writer is null when the temp folder or file could not be opened, so it is
                // closed only if it was created. It is closed on the failure path too.
                if (sw != null)
                {
                    sw.Flush();
                    sw.Close();
                }
            }
            return filename;
        }
        //with pans and zooms
        internal String ImagesToVideoAVS1(bool bconvert)
        {

            // Same script build as ImagesToVideoAVS, but using ListTypes1 transitions, an optional
            // pan or zoom per picture, and different frame counts. Each looped clip is one second
            // longer than the picture's time. Its first second goes into the incoming transition
            // and its last second becomes the next picture's outgoing clip. Validation also
            // requires ListPanAndZoom, when set, to match ListTypes1 in length.
            if (ListImages == null
                || ListTypes1 == null
                || ListTypes1.Count == 0
                || ListImages.Count == 0
                || ListImages.Count != ListTypes1.Count
                || (ListRotateAndFlip != null && ListRotateAndFlip.Count != ListTypes1.Count)
                || (ListPanAndZoom!=null && ListPanAndZoom.Count!=ListTypes1.Count)
                || (ListOverKeepOrigin != null && ListOverKeepOrigin.Count != ListTypes1.Count)
                || Image_Width == 0
                || Image_Height == 0)
            {
                Log.E("ImagesToVideoAVS params error");
                return null;
            }

            string filename = null;
            string temppath = null;
            StreamWriter sw = null;

            try
            {
                // Sets Back_Width and Back_Height before they are written into the black clip,
                // background and per-picture lines below.
                SetImageSize();
                //write avs script to temp file
                temppath = Path.Combine(Path.GetTempPath(), "Zenvitor\\Zenvitor Video Converter");
                // The folder and file are the same ones ImagesToVideoAVS writes to, so whichever
                // builder ran last owns images.avs.
                if (!Directory.Exists(temppath))
                {
                    Directory.CreateDirectory(temppath);
                }
                filename = temppath + "\\images.avs";
                sw = new StreamWriter(filename, false, Encoding.Default);

                string script = String.Format("LoadPlugin(\"{0}{1}\")", Application.StartupPath, @"\avs\plugins\TransAll.dll");
                sw.WriteLine(script);
                script = String.Format("LoadPlugin(\"{0}{1}\")", Application.StartupPath, @"\avs\plugins\variableblur.dll");
                sw.WriteLine(script);
                // The extra plugin loaded here is the one difference in the header. No other part
                // of the header changes.
                script = String.Format("LoadPlugin(\"{0}{1}\")", Application.StartupPath, @"\avs\plugins\zoom.dll");
                sw.WriteLine(script);
                script = String.Format("LoadPlugin(\"{0}{1}\")", Application.StartupPath, @"\avs\plugins\BassAudio\BassAudio.dll");
                sw.WriteLine(script);
                // As in the other builder, the argument affects only this memory limit line.
                if (bconvert)
                    script = "SetMemoryMax(250)";
                else
                    script = "SetMemoryMax(400)";
                sw.WriteLine(script);

                script = String.Format("Import(\"{0}{1}\")", Application.StartupPath, @"\avs\scripts\ImageTrans.avs");
                sw.WriteLine(script);

                // The first picture's outgoing side is this black clip.
                script = String.Format("left=FFBlackClip(width={0},height={1})", Back_Width, Back_Height);
                sw.WriteLine(script);

                // The background variable is built exactly as in ImagesToVideoAVS, and only
                // FFSingleBack reads it.
                if (BackgroudType == MVBackgroudType.PureColor)
                {
                    script = String.Format("backgroud=FFPureColorClip(frame_num=1,width={0},height={1},color={2})", Back_Width, Back_Height, Back_Color);
                    sw.WriteLine(script);
                }

                // An unhandled layout or a rejected tiled background throws, and the method
                // returns null.
                if (BackgroudType == MVBackgroudType.BackgroudImage)
                {
                    switch (BackImageLayout)
                    {
                        case MVBackImageLayout.Title:
                            script = CreateTitleImage(BackImage_Path, Back_Width, Back_Height);
                            break;
                        case MVBackImageLayout.Fill:
                            script = String.Format("backgroud=FFImageFillBack(source=\"{0}\",width={1},height={2})", BackImage_Path, Back_Width, Back_Height);
                            break;
                        case MVBackImageLayout.Streching:
                            script = String.Format("backgroud=FFImageStrechBack(source=\"{0}\",width={1},height={2})", BackImage_Path, Back_Width, Back_Height);
                            break;
                        default:
                            script = null;
                            break;
                    }
                    if (String.IsNullOrEmpty(script))
                        throw new Exception(String.Format("backimage error:imgsource={0},layout={1}", BackImage_Path, BackImageLayout));
                    sw.WriteLine(script);
                }

                string str_images = "v=";
                string img_filename = null;
                string pre_right = null;
                // List index of the last picture that was written, -1 before the first.
                int pre = -1;
                bool KeepOriginSize = false;
                // The loop writes one block of lines per picture file that exists. The last
                // written index is kept in pre for the next transition.
                for (int i = 0; i < ListImages.Count; i++)
                {
                    img_filename = ListImages[i];
                    // Same silent skip as in the other builder. A skipped index gets no variable,
                    // and pre keeps pointing at the last picture written.
                    if (!File.Exists(img_filename))
                    {
                        continue;
                    }
                    // Variable names use the list index, so they match the index used in the later
                    // Trim on pre.
                    script = String.Format("right{0} = FFImage_Source(\"{1}\")", i, img_filename);
                    sw.WriteLine(script);
                    // The rotate or flip is applied before the background and loop lines, so those
                    // lines work on the turned image.
                    if (ListRotateAndFlip != null && ListRotateAndFlip[i] != RotateFlipType.RotateNoneFlipNone)
                    {
                        script = SetRotateAndFlipFunction("right" + i, ListRotateAndFlip[i]);
                        if (script == null)
                        {
                            Log.E("SetRotateAndFlipFunction params error");
                            throw new Exception("SetRotateAndFlipFunction error");
                        }
                        sw.WriteLine(script);
                    }

                    // This flag is read only by the background call just below and cleared right
                    // after it.
                    if (ListOverKeepOrigin != null && ListOverKeepOrigin[i])
                    {
                        KeepOriginSize = true;
                    }
                    // The ratio is written with InvariantCulture, so it keeps a dot as its decimal
                    // separator.
                    if (BackgroudType == MVBackgroudType.BlurImage)
                        script = String.Format(CultureInfo.InvariantCulture, "right{0} = FFBlurBack(right{0},{1},{2},{3},{4})", i, Back_Width, Back_Height, (double)Back_Width / Back_Height, KeepOriginSize ? 1 : 0);
                    else
                        script = String.Format(CultureInfo.InvariantCulture, "right{0} = FFSingleBack(right{0},backgroud,{1},{2},{3},{4})", i, Back_Width, Back_Height, (double)Back_Width / Back_Height, KeepOriginSize ? 1 : 0);

                    // Clearing here limits the flag to this picture.
                    KeepOriginSize = false;

                    sw.WriteLine(script);
                    //loop
                    script = String.Format("right{0} =FFLoopVideo(right{0},{1})", i, DurationPerImage == 1 ? 25 : (DurationPerImage +1) * 25);
                    sw.WriteLine(script);
                    // The pan or zoom is applied after looping, so the move spans the whole looped
                    // clip. A null entry or None writes nothing.
                    if (ListPanAndZoom != null && ListPanAndZoom[i]!=LenPanZoom.None)
                    {
                        // SetPanAndZoom returns only the right-hand expression; this line adds the
                        // assignment back to the same variable.
                        script = String.Format("right{0} ={1}", i,SetPanAndZoom("right"+i, ListPanAndZoom[i]));
                        sw.WriteLine(script);
                    }
   
                    //effect
                    // The outgoing clip is the last second of the previous looped clip: frames
                    // D*25 to (D+1)*25-1, or the whole 25-frame clip at one second per picture.
                    if (pre < 0) pre_right = "left";
                    else pre_right = String.Format("right{0}.Trim({1},{2})", pre, DurationPerImage == 1 ? 0 : DurationPerImage * 25, DurationPerImage == 1 ? 24 : (DurationPerImage + 1) * 25-1);
                    // The helper adds the rest of this picture after its transition. It reads
                    // DurationPerImage for the trim, matching the loop length chosen above.
                    str_images += GetVideobyImageEffect1(pre_right, "right" + i, ListTypes1[i], DurationPerImage) + " ++ ";
                    pre = i;
                }
                // Only "v=" remains when every file was missing, and the script cannot be
                // finished.
                if (str_images.Length < 3)
                {
                    Log.E("video_avs error");
                    throw new Exception("video_avs error");
                }
                // Drops the trailing " ++ " separator before the statement is written.
                str_images = str_images.Substring(0, str_images.Length - 4);
                sw.WriteLine(str_images);
                // The audio handling is the same as in ImagesToVideoAVS, except for which list
                // sets the length.
                if (System.IO.File.Exists(Audio_Path))
                {
                    script = String.Format("a=FFAudioSource(\"{0}\")", Audio_Path);
                    sw.WriteLine(script);
                    // Length in seconds is ListTypes1's count times the per-picture time, for
                    // example 6 pictures at 5 s = 30 s.
                    double viddurtion = (ListTypes1.Count*DurationPerImage);
                    // The looked-up length is cached in the field for later builds.
                    if (DurationAudio <= 0)
                    {
                        DurationAudio = CommonClass.GetMediaDuration(Audio_Path) / 1000000.0;
                    }
                    // Shorter audio is looped and tail-trimmed; longer or equal audio is cut from
                    // StartAudio.
                    if (DurationAudio < viddurtion)
                    {
                        // For example, 30 s of video with 8 s of audio gives n = 3 (24 s) and a 6
                        // s leftover, which is more than 0.5 s and so is added.
                        int n = (int)(viddurtion / DurationAudio);
                        script = string.Format("a = FFLoopAudio(a,{0})", n);
                        // The leftover is taken from the start of the audio, not from StartAudio.
                        if (CommonClass.CompareDouble(viddurtion - n * DurationAudio, 0.5) > 0)
                            script += String.Format(CultureInfo.InvariantCulture, " ++ a.AudioTrim({0},{1})", 0, viddurtion - n * DurationAudio);
                        Console.WriteLine(String.Format(CultureInfo.InvariantCulture, "video:{0} audio:{1} trim:{2}", viddurtion, DurationAudio, viddurtion - n * DurationAudio));
                    }
                    else
                    {
                        // StartAudio is applied only in this branch.
                        script = String.Format(CultureInfo.InvariantCulture, "a=a.AudioTrim({0},{1})", StartAudio, StartAudio+viddurtion);
                    }
                    sw.WriteLine(script);
                    // As the last expression, this sets the script's result.
                    script = "AudioDubEx(v,a)";
                    sw.WriteLine(script);
                }
                else
                {
                    // The script ends with the silent picture clip when no audio file exists.
                    script = "return v";
                    sw.WriteLine(script);
                }


            }
            catch (Exception e)
            {
                // The error is logged and null is returned, even though the file may already hold
                // part of the script.
                Log.E(e.Message);
                filename = null;
            }
            finally
            {
                // The writer is closed whether or not writing succeeded, so the file handle is
                // released before returning.
                if (sw != null)
                {
                    sw.Flush();
                    sw.Close();
                }
            }
            return filename;
        }
        /// <summary>
        /// Returns one script line that reassigns the named variable through an FF image function
        /// for the given rotate or flip, or null for a value with no case. In System.Drawing
        /// several RotateFlipType names share one value; for example, Rotate180FlipX equals
        /// RotateNoneFlipY, and Rotate270FlipX equals Rotate90FlipY. The seven cases therefore
        /// cover every value except RotateNoneFlipNone, which the callers never pass.
        /// </summary>
        private string SetRotateAndFlipFunction(string right, RotateFlipType RotateAndFlip)
        {
            string function = null;
            switch(RotateAndFlip)
            {
                case RotateFlipType.Rotate90FlipNone:
                    function=String.Format("{0} = FFImage_Rotate90FlipNone({0})",right);
                    break;
                case RotateFlipType.Rotate180FlipNone:
                    function=String.Format("{0} = FFImage_Rotate180FlipNone({0})",right);
                    break;
                case RotateFlipType.Rotate270FlipNone:
                    function = String.Format("{0} = FFImage_Rotate270FlipNone({0})", right);
                    break;
               case RotateFlipType.RotateNoneFlipX:
                    function = String.Format("{0} = FFImage_RotateNoneFlipX({0})", right);
                    break;
                case RotateFlipType.Rotate90FlipX:
                    function = String.Format("{0} = FFImage_Rotate90FlipX({0})", right);
                    break;
                case RotateFlipType.Rotate180FlipX:
                    // The function name matches the enum's alias RotateNoneFlipY, which has the
                    // same value as Rotate180FlipX.
                    function = String.Format("{0} = FFImage_RotateNoneFlipY({0})", right);
                    break;
                case RotateFlipType.Rotate270FlipX:
                    // Rotate270FlipX and Rotate90FlipY are the same enum value, which is why this
                    // function name is used.
                    function = String.Format("{0} = FFImage_Rotate90FlipY({0})", right);
                    break;
                // Reached only by a value outside the named members, or by RotateNoneFlipNone. The
                // callers treat null as an error.
                default:
                    function = null;
                    break;
            }
            return function;
        }
        /// <summary>
        /// Returns a KenBurnsEffect expression for the named clip, without an assignment, or the
        /// clip name itself for None. Zoom factors grow with DurationPerImage, and StartAlign and
        /// EndAlign are always opposite positions, so each move crosses the frame. Null is returned
        /// and logged for a value with no case.
        /// </summary>
        private string SetPanAndZoom(String right,LenPanZoom panzoom)
        {
            String trans=null;
            // zoom1 is used for straight pans and both zooms, and zoom2 for diagonal pans. They
            // are 120 and 110 for 5 seconds or less. The bands are 130/120 up to 10 s, 140/130 up
            // to 20 s, 160/140 up to 40 s and 200/150 above that; for example, 15 s gives 140 and
            // 130.
            int zoom1=120;
            int zoom2=110;
            // Bands are checked from the top down, and the upper bound of each band is inclusive,
            // so 10 s gets 130/120, not 140/130.
            if(DurationPerImage>5)
            {
                if(DurationPerImage<=10)
                {
                    zoom1=130;
                    zoom2=120;
                }
                else if(DurationPerImage<=20)
                {
                    zoom1=140;
                    zoom2=130;
                }
                else if(DurationPerImage<=40)
                {
                    zoom1=160;
                    zoom2=140;
                }
                else
                {
                    zoom1=200;
                    zoom2=150;
                }
            }
            // Straight pans keep the zoom fixed and move between 8 and 2, or 4 and 6. Diagonal
            // pans move between 1 and 9, or 3 and 7. The two zooms stay at 5 and only change the
            // factor.
            switch (panzoom)
            {
                case LenPanZoom.PanDown:
                    // The same factor is used for start and end, so this pan only moves and does
                    // not zoom.
                    trans = String.Format("KenBurnsEffect({0},startZoomFactor={1},endZoomFactor={1},StartAlign=8,EndAlign=2)",right,zoom1);
                    break;
                case LenPanZoom.PanUp:
                    trans = String.Format("KenBurnsEffect({0},startZoomFactor={1},endZoomFactor={1},StartAlign=2,EndAlign=8)", right, zoom1);
                    break;
                case LenPanZoom.PanLeft:
                    trans = String.Format("KenBurnsEffect({0},startZoomFactor={1},endZoomFactor={1},StartAlign=6,EndAlign=4)", right, zoom1);
                        break;
                case LenPanZoom.PanRight:
                    trans = String.Format("KenBurnsEffect({0},startZoomFactor={1},endZoomFactor={1},StartAlign=4,EndAlign=6)", right, zoom1);
                    break;
                case LenPanZoom.PanLeftDown:
                    // Diagonal moves use the smaller zoom2 factor.
                    trans = String.Format("KenBurnsEffect({0},startZoomFactor={1},endZoomFactor={1},StartAlign=3,EndAlign=7)", right, zoom2);
                    break;
                case LenPanZoom.PanLeftUp:
                    trans = String.Format("KenBurnsEffect({0},startZoomFactor={1},endZoomFactor={1},StartAlign=9,EndAlign=1)", right, zoom2);
                    break;
                case LenPanZoom.PanRightDown:
                    trans = String.Format("KenBurnsEffect({0},startZoomFactor={1},endZoomFactor={1},StartAlign=1,EndAlign=9)", right, zoom2);
                    break;
                case LenPanZoom.PanRightUp:
                    trans = String.Format("KenBurnsEffect({0},startZoomFactor={1},endZoomFactor={1},StartAlign=7,EndAlign=3)", right, zoom2);
                    break;
                case LenPanZoom.ZoomIn:
                    // Starts at 100, no zoom, and ends at zoom1, for example 120 for short
                    // pictures.
                    trans = String.Format("KenBurnsEffect({0},startZoomFactor=100,endZoomFactor={1},StartAlign=5,EndAlign=5)", right, zoom1);
                    break;
                case LenPanZoom.ZoomOut:
                    // Reverse of ZoomIn, from zoom1 back down to 100.
                    trans = String.Format("KenBurnsEffect({0},startZoomFactor={1},endZoomFactor=100,StartAlign=5,EndAlign=5)", right, zoom1);
                    break;
                // Returns the bare name, so a caller that used it would write a plain
                // self-assignment. The builders never call this method with None.
                case LenPanZoom.None:
                    trans = right;
                    break;
                // The null goes back to the caller, which formats it into the assignment line
                // without checking.
                default:
                    trans = null;
                    Log.E("SetPanAndZoom error:no panzoom type");
                    break;
            }
            return trans;
        }
        /// <summary>
        /// Returns script lines that tile the picture at source into a width by height background
        /// named backgroud, or null after logging when the file is missing or a size is not
        /// positive. It reads the picture once with System.Drawing to learn its size. The image is
        /// stacked vertically, the column is stacked horizontally, and the result is cropped from
        /// the top-left. The caller treats null as a reason to abandon the script.
        /// </summary>
        private String CreateTitleImage(String source, int width, int height)
        {
            String vertical = null;
            // Both target dimensions must be positive; a zero or negative value would give an
            // empty crop.
            if (!File.Exists(source) || width <= 0 | height <= 0)
            {
                Log.E("CreateTitleImage param error: {0} doesn't exit or width={1} height={2}", source, width, height);
                return null;
            }
            // Image.FromFile throws on a file it cannot decode. The exception reaches the caller's
            // catch and the script build returns null.
            Image bgImage = Image.FromFile(source);
            if (bgImage == null || bgImage.Width <= 0 || bgImage.Height <= 0)
            {
                Log.E("source img error: img=null or width={0} height={1}", bgImage.Width, bgImage.Height);
                return null;
            }
            // The first line loads the picture, and every later line builds on the backgroud
            // variable it defines.
            vertical = String.Format("backgroud=FFImage_Source(\"{0}\")", source);
            // When the picture already covers the target on both axes, no tiling is needed and
            // only the top-left part is kept. For example, a 1920 by 1080 picture for a 356 by 200
            // frame becomes Crop(backgroud, 0, 0, 356, 200).
            if (width <= bgImage.Width && height <= bgImage.Height)
            {
                vertical += String.Format("\nbackgroud=Crop(backgroud, 0, 0, {0}, {1})", width, height);
                return vertical;
            }
            // Tile counts are integer division plus one, so count times tile size always exceeds
            // the target. For example, a 300 by 200 picture for 640 by 360 gives V_count = 360 /
            // 200 + 1 = 2 and H_count = 640 / 300 + 1 = 3, a 900 by 400 mosaic. An exact multiple
            // still gets one extra tile.
            int V_count = height / bgImage.Height + 1;
            int H_count = width / bgImage.Width + 1;
            // The argument lists are built by appending a name and a comma per tile, and the final
            // comma is removed afterwards.
            string hor = "hor=StackHorizontal(";
            string ver = "ver=StackVertical(";
            for (int i = 0; i < V_count; i++)
            {
                ver += "backgroud,";
            }
            // A single tile uses a plain assignment, because the stacking functions are not called
            // with one clip here.
            if (V_count == 1)
                ver = "ver=backgroud";
            else
            {
                // Drops the trailing comma and closes the call, for example
                // "ver=StackVertical(backgroud,backgroud)".
                ver = ver.Substring(0, ver.Length - 1);
                ver += ")";
            }
            for (int i = 0; i < H_count; i++)
            {
                // The horizontal stack repeats the finished column, not the single picture, so the
                // grid is built in two passes.
                hor += "ver,";
            }
            if (H_count == 1)
                hor = "hor=ver";
            else
            {
                // Removes the last comma and closes the argument list, as for the vertical stack.
                hor = hor.Substring(0, hor.Length - 1);
                hor += ")";
            }
            
            // Lines are joined with newlines in dependency order: ver first, then hor, which uses
            // ver, and finally the crop, which uses hor.
            vertical += String.Format("\n{0}\n{1}", ver, hor);
            // Cropping from the top-left gives the exact frame size, such as 640 by 360 out of 900
            // by 400 in the example above.
            vertical += String.Format("\nbackgroud=Crop(hor, 0, 0, {0}, {1})", width, height);
            return vertical;

        }
        /// <summary>
        /// Returns the segment for one picture: an ImageEffect transition from left into right,
        /// followed for more than one second by the whole of right. Null is returned for an empty
        /// name, for seconds below 1 or for an effect with no case. The incoming side is always at
        /// most 25 frames, so the transition input has the same length whatever the picture's time.
        /// </summary>
        private String GetVideobyImageEffect(String left, String right, ImageEffect effect, int seconds)
        {
            String trans = null;
            // These checks run before any text is built, so a bad argument gives null with a log
            // entry instead of a partial expression.
            if (String.IsNullOrEmpty(left) || String.IsNullOrEmpty(right) || seconds < 1)
            {
                Log.E("GetVideobyImageEffect error:left or right IsNullOrEmpty,or seconds<1");
                return null;
            }
            string pre_right = right;
            // For more than one second, only the first 25 frames (Trim(0,24), inclusive in
            // AviSynth) go into the transition. For one second, the 25-frame clip goes in whole.
            if (seconds > 1)
            {
                pre_right = right + ".Trim(0,24)";
            }
            else
            {
                pre_right = right;
            }
            // trans starts as null, and += on a null string gives just the added text, so each
            // case produces exactly one call.
            switch (effect)
            {
                // No transition: the incoming clip starts straight away and left is not used.
                case ImageEffect.None:
                    trans += pre_right;
                    break;
                // Each remaining case passes left and the trimmed incoming clip, plus, for some
                // cases, a direction or style option that chooses a variant of the same FF
                // transition.
                case ImageEffect.TransAccord:
                    trans += String.Format("FFTransAccord({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransBubbles:
                    trans += String.Format("FFTransBubbles({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransCentral:
                    trans += String.Format("FFTransCentral({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransCentralTurn:
                    trans += String.Format("FFTransCentral({0},{1},nturns=-1)", left, pre_right);
                    break;
                case ImageEffect.TransCrumple:
                    trans += String.Format("FFTransCrumple({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransCrumpleClose:
                    trans += String.Format("FFTransCrumple({0},{1},fold=false)", left, pre_right);
                    break;
                case ImageEffect.TransDisco:
                    trans += String.Format("FFTransDisco({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransDoor:
                    trans += String.Format("FFTransDoor({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransDoorClose:
                    trans += String.Format("FFTransDoor({0},{1},open=false)", left, pre_right);
                    break;
                case ImageEffect.TransFlipPage:
                    trans += String.Format("FFTransFlipPage({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransFlipPageDown:
                    trans += String.Format("FFTransFlipPage({0},{1},dir=\"down\")", left, pre_right);
                    break;
                case ImageEffect.TransFunnel:
                    trans += String.Format("FFTransFunnel({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransFunnelUp:
                    trans += String.Format("FFTransFunnel({0},{1},dir=\"up\")", left, pre_right);
                    break;
                case ImageEffect.TransMarbles:
                    trans += String.Format("FFTransMarbles({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransPeel:
                    trans += String.Format("FFTransPeel({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransPeelDown:
                    trans += String.Format("FFTransPeel({0},{1},dir=\"down\")", left, pre_right);
                    break;
                case ImageEffect.TransPush:
                    trans += String.Format("FFTransPush({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransRipple:
                    trans += String.Format("FFTransRipple({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransRippleNW:
                    trans += String.Format("FFTransRipple({0},{1},origin=\"nw\")", left, pre_right);
                    break;
                case ImageEffect.TransScratch:
                    trans += String.Format("FFTransScratch({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransScratchMerge:
                    trans += String.Format("FFTransScratch({0},{1},style=\"merge\")", left, pre_right);
                    break;
                case ImageEffect.TransShuffle:
                    trans += String.Format("FFTransShuffle({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransSlantRollIn:
                    trans += String.Format("FFTransSlantRollIn({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransSlideIn:
                    trans += String.Format("FFTransSlideIn({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransSlideInSW:
                    trans += String.Format("FFTransSlideIn({0},{1},dir=\"sw\")", left, pre_right);
                    break;
                case ImageEffect.TransSwing:
                    trans += String.Format("FFTransSwing({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransVenetianBlinds:
                    trans += String.Format("FFTransVenetianBlinds({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransVenetianBlindsHOR:
                    trans += String.Format("FFTransVenetianBlinds({0},{1},dir=\"hor\")", left, pre_right);
                    break;
                case ImageEffect.TransVenetianBlindsCheq:
                    trans += String.Format("FFTransVenetianBlinds({0},{1},dir=\"cheq\")", left, pre_right);
                    break;
                case ImageEffect.TransVenetianBlindsDiam:
                    trans += String.Format("FFTransVenetianBlinds({0},{1},dir=\"diam\")", left, pre_right);
                    break;
                case ImageEffect.TransWeave:
                    trans += String.Format("FFTransWeave({0},{1})", left, pre_right);
                    break;
                case ImageEffect.TransWeaveHOR:
                    trans += String.Format("FFTransWeave({0},{1},type=\"hor\")", left, pre_right);
                    break;
                // An ImageEffect value with no case gives null, which the final check turns into a
                // null return.
                default:
                    trans = null;
                    break;
            }
            // Returning here keeps an unknown effect from producing " ++ right" on its own.
            if (trans == null)
                return null;
            // For D > 1 the whole looped clip follows the transition, including the 25 frames the
            // transition already used. For example, D = 3 gives the transition on frames 0-24,
            // then all 50 frames of the clip.
            if (seconds > 1)
            {
                trans += String.Format(" ++ {0}", right);
            }
            return trans;
        }
        /// <summary>
        /// Returns the segment for one picture using ImageEffect1 transitions: the transition from
        /// left into the first second of right, then the rest of right up to DurationPerImage*25-1.
        /// Null is returned for an empty name, seconds below 1 or an effect with no case. The
        /// seconds argument only decides whether the rest is appended and whether the incoming side
        /// is trimmed. The trim end comes from the DurationPerImage field, which ImagesToVideoAVS1
        /// also passes as seconds.
        /// </summary>
        private String GetVideobyImageEffect1(String left, String right, ImageEffect1 effect, int seconds)
        {
            String trans = null;
            if (String.IsNullOrEmpty(left) || String.IsNullOrEmpty(right) || seconds < 1)
            {
                Log.E("GetVideobyImageEffect error:left or right IsNullOrEmpty,or seconds<1");
                return null;
            }
            string pre_right = right;
            if (seconds > 1)
            {
                pre_right = right + ".Trim(0,24)";
            }
            else
            {
                pre_right = right;
            }
            // Most cases map to one FF transition and differ only in the extra arguments they
            // pass. Named options such as dir= or style= sit beside positional values in the same
            // family of calls.
            switch (effect)
            {
                // No transition: the incoming first second plays with no effect and left is
                // ignored.
                case ImageEffect1.None:
                    trans += pre_right;
                    break;
                // Positional booleans after the two clips choose the variant for each case. For
                // example, this case passes false, false, false, and the TwinsOpenVert case passes
                // false, true, true.
                case ImageEffect1.TransAccordSingleCloseVert:
                    trans += String.Format("FFTransAccord({0},{1},false,false,false)", left, pre_right);
                    break;
                case ImageEffect1.TransAccordSingleCloseHor:
                    trans += String.Format("FFTransAccord({0},{1},true,false,false)", left, pre_right);
                    break;
                case ImageEffect1.TransAccordSingleOpenHor:
                    trans += String.Format("FFTransAccord({0},{1},true,false,true)", left, pre_right);
                    break;
                case ImageEffect1.TransAccordSingleOpenVert:
                    trans += String.Format("FFTransAccord({0},{1},false,false,true)", left, pre_right);
                    break;
                case ImageEffect1.TransAccordTwinsCloseHor:
                    trans += String.Format("FFTransAccord({0},{1},true,true,false)", left, pre_right);
                    break;
                case ImageEffect1.TransAccordTwinsCloseVert:
                    trans += String.Format("FFTransAccord({0},{1},false,true,false)", left, pre_right);
                    break;
                case ImageEffect1.TransAccordTwinsOpenHor:
                    trans += String.Format("FFTransAccord({0},{1},true,true,true)", left, pre_right);
                    break;
                case ImageEffect1.TransAccordTwinsOpenVert:
                    trans += String.Format("FFTransAccord({0},{1},false,true,true)", left, pre_right);
                    break;
                // The bstatic option is the only difference between these two cases.
                case ImageEffect1.TransBubblesStatic:
                    trans += String.Format("FFTransBubbles({0},{1},bstatic=true)", left, pre_right);
                    break;
                case ImageEffect1.TransBubblesDynamic:
                    trans += String.Format("FFTransBubbles({0},{1},bstatic=false)", left, pre_right);
                    break;
                case ImageEffect1.TransCentralEmerge:
                    trans += String.Format("FFTransCentral({0},{1})", left, pre_right);
                    break;
                // Clockwise and anticlockwise use -1 and 1 as the second extra argument; the first
                // extra argument is true in the Emerge cases and false in the Disappear cases.
                case ImageEffect1.TransCentralTurnClockwise:
                    trans += String.Format("FFTransCentral({0},{1},true,-1)", left, pre_right);
                    break;
                case ImageEffect1.TransCentralTurnAnticlockwise:
                    trans += String.Format("FFTransCentral({0},{1},true,1)", left, pre_right);
                    break;
                case ImageEffect1.TransCentralDisappear:
                    trans += String.Format("FFTransCentral({0},{1},false)", left, pre_right);
                    break;
                case ImageEffect1.TransCentralTurnClockwiseDisappear:
                    trans += String.Format("FFTransCentral({0},{1},false,-1)", left, pre_right);
                    break;
                case ImageEffect1.TransCentralTurnAnticlockwiseDisappear:
                    trans += String.Format("FFTransCentral({0},{1},false,1)", left, pre_right);
                    break;
                case ImageEffect1.TransCrumple:
                    trans += String.Format("FFTransCrumple({0},{1})", left, pre_right);
                    break;
                case ImageEffect1.TransCrumpleClose:
                    trans += String.Format("FFTransCrumple({0},{1},fold=false)", left, pre_right);
                    break;
                // The first extra value is 0, -1 or 1 for the same turn choices as the central
                // transitions. The second is true for the Emerge cases and false for the Disappear
                // cases.
                case ImageEffect1.TransDiscoEmerge:
                    trans += String.Format("FFTransDisco({0},{1},0,true)", left, pre_right);
                    break;
                case ImageEffect1.TransDiscoClockwiseEmerge:
                    trans += String.Format("FFTransDisco({0},{1},-1,true)", left, pre_right);
                    break;
                case ImageEffect1.TransDiscoAnticlockwiseEmerge:
                    trans += String.Format("FFTransDisco({0},{1},1,true)", left, pre_right);
                    break;
                case ImageEffect1.TransDiscoDisappear:
                    trans += String.Format("FFTransDisco({0},{1},0,false)", left, pre_right);
                    break;
                case ImageEffect1.TransDiscoClockwiseDisappear:
                    trans += String.Format("FFTransDisco({0},{1},-1,false)", left, pre_right);
                    break;
                case ImageEffect1.TransDiscoAnticlockwiseDisappear:
                    trans += String.Format("FFTransDisco({0},{1},1,false)", left, pre_right);
                    break;
                case ImageEffect1.TransDoor:
                    trans += String.Format("FFTransDoor({0},{1})", left, pre_right);
                    break;
                case ImageEffect1.TransDoorClose:
                    trans += String.Format("FFTransDoor({0},{1},open=false)", left, pre_right);
                    break;
                case ImageEffect1.TransFlipPageRight:
                    trans += String.Format("FFTransFlipPage({0},{1},dir=\"right\")", left, pre_right);
                    break;
                case ImageEffect1.TransFlipPageDown:
                    trans += String.Format("FFTransFlipPage({0},{1},dir=\"down\")", left, pre_right);
                    break;
                case ImageEffect1.TransFlipPageLeft:
                    trans += String.Format("FFTransFlipPage({0},{1},dir=\"left\")", left, pre_right);
                    break;
                case ImageEffect1.TransFlipPageUp:
                    trans += String.Format("FFTransFlipPage({0},{1},dir=\"up\")", left, pre_right);
                    break;
                // Three integers follow the clips. The HFlip cases start with 0,2 and the VFlip
                // cases with 2,0, and the last value is 0, 1 or -1 for no turn, anticlockwise or
                // clockwise.
                case ImageEffect1.TransHFlipNoTurn:
                    trans += String.Format("FFTransFlipTurn({0},{1},0,2,0)", left, pre_right);
                    break;
                case ImageEffect1.TransHFlipTurnAnticlockwise:
                    trans += String.Format("FFTransFlipTurn({0},{1},0,2,1)", left, pre_right);
                    break;
                case ImageEffect1.TransHFlipTurnClockwise:
                    trans += String.Format("FFTransFlipTurn({0},{1},0,2,-1)", left, pre_right);
                    break;
                case ImageEffect1.TransVFlipNoTurn:
                    trans += String.Format("FFTransFlipTurn({0},{1},2,0,0)", left, pre_right);
                    break;
                case ImageEffect1.TransVFlipTurnAnticlockwise:
                    trans += String.Format("FFTransFlipTurn({0},{1},2,0,1)", left, pre_right);
                    break;
                case ImageEffect1.TransVFlipTurnClockwise:
                    trans += String.Format("FFTransFlipTurn({0},{1},2,0,-1)", left, pre_right);
                    break;
                case ImageEffect1.TransFunnelRight:
                    trans += String.Format("FFTransFunnel({0},{1},dir=\"right\")", left, pre_right);
                    break;
                case ImageEffect1.TransFunnelLeft:
                    trans += String.Format("FFTransFunnel({0},{1},dir=\"left\")", left, pre_right);
                    break;
                case ImageEffect1.TransFunnelDown:
                    trans += String.Format("FFTransFunnel({0},{1},dir=\"down\")", left, pre_right);
                    break;
                case ImageEffect1.TransFunnelUp:
                    trans += String.Format("FFTransFunnel({0},{1},dir=\"up\")", left, pre_right);
                    break;
                case ImageEffect1.TransMarbles:
                    trans += String.Format("FFTransMarbles({0},{1})", left, pre_right);
                    break;
                // The paint style is passed as a positional string after the clips, one per case.
                case ImageEffect1.TransPaintFence:
                    trans += String.Format("FFTransPaint({0},{1},\"fence\")", left, pre_right);
                    break;
                case ImageEffect1.TransPaintBricks:
                    trans += String.Format("FFTransPaint({0},{1},\"bricks\")", left, pre_right);
                    break;
                case ImageEffect1.TransPaintStrokes:
                    trans += String.Format("FFTransPaint({0},{1},\"paint\")", left, pre_right);
                    break;
                case ImageEffect1.TransPaintRings:
                    trans += String.Format("FFTransPaint({0},{1},\"rings\")", left, pre_right);
                    break;
                case ImageEffect1.TransPeelRight:
                    trans += String.Format("FFTransPeel({0},{1},\"right\")", left, pre_right);
                    break;
                case ImageEffect1.TransPeelLeft:
                    trans += String.Format("FFTransPeel({0},{1},\"left\")", left, pre_right);
                    break;
                case ImageEffect1.TransPeelDown:
                    trans += String.Format("FFTransPeel({0},{1},dir=\"down\")", left, pre_right);
                    break;
                case ImageEffect1.TransPeelUp:
                    trans += String.Format("FFTransPeel({0},{1},dir=\"up\")", left, pre_right);
                    break;
                case ImageEffect1.TransPushLeft:
                    trans += String.Format("FFTransPush({0},{1},\"left\")", left, pre_right);
                    break;
                case ImageEffect1.TransPushRight:
                    trans += String.Format("FFTransPush({0},{1},\"right\")", left, pre_right);
                    break;
                case ImageEffect1.TransPushDown:
                    trans += String.Format("FFTransPush({0},{1},\"down\")", left, pre_right);
                    break;
                case ImageEffect1.TransPushUp:
                    trans += String.Format("FFTransPush({0},{1},\"up\")", left, pre_right);
                    break;
                case ImageEffect1.TransRippleCenter:
                    trans += String.Format("FFTransRipple({0},{1},\"center\")", left, pre_right);
                    break;
                case ImageEffect1.TransRippleEast:
                    trans += String.Format("FFTransRipple({0},{1},\"east\")", left, pre_right);
                    break;
                case ImageEffect1.TransRippleWest:
                    trans += String.Format("FFTransRipple({0},{1},\"west\")", left, pre_right);
                    break;
                case ImageEffect1.TransRippleNorth:
                    trans += String.Format("FFTransRipple({0},{1},\"north\")", left, pre_right);
                    break;
                case ImageEffect1.TransRippleSouth:
                    trans += String.Format("FFTransRipple({0},{1},\"south\")", left, pre_right);
                    break;
                case ImageEffect1.TransRippleNE:
                    trans += String.Format("FFTransRipple({0},{1},\"ne\")", left, pre_right);
                    break;
                case ImageEffect1.TransRippleSE:
                    trans += String.Format("FFTransRipple({0},{1},\"se\")", left, pre_right);
                    break;
                case ImageEffect1.TransRippleSW:
                    trans += String.Format("FFTransRipple({0},{1},\"sw\")", left, pre_right);
                    break;
                case ImageEffect1.TransRippleNW:
                    trans += String.Format("FFTransRipple({0},{1},origin=\"nw\")", left, pre_right);
                    break;
                case ImageEffect1.TransScratchRain:
                    trans += String.Format("FFTransScratch({0},{1},\"rain\")", left, pre_right);
                    break;
                case ImageEffect1.TransScratchMerge:
                    trans += String.Format("FFTransScratch({0},{1},style=\"merge\")", left, pre_right);
                    break;
                case ImageEffect1.TransScratchDust:
                    trans += String.Format("FFTransScratch({0},{1},\"dust\")", left, pre_right);
                    break;
                case ImageEffect1.TransScratchFount:
                    trans += String.Format("FFTransScratch({0},{1},style=\"fount\")", left, pre_right);
                    break;
                case ImageEffect1.TransScratchHline:
                    trans += String.Format("FFTransScratch({0},{1},\"hline\")", left, pre_right);
                    break;
                case ImageEffect1.TransScratchLaser:
                    trans += String.Format("FFTransScratch({0},{1},style=\"laser\")", left, pre_right);
                    break;
                case ImageEffect1.TransScratchOring:
                    trans += String.Format("FFTransScratch({0},{1},\"oring\")", left, pre_right);
                    break;
                case ImageEffect1.TransScratchVline:
                    trans += String.Format("FFTransScratch({0},{1},style=\"vline\")", left, pre_right);
                    break;
                case ImageEffect1.TransShuffleUp:
                    trans += String.Format("FFTransShuffle({0},{1},\"up\")", left, pre_right);
                    break;
                case ImageEffect1.TransShuffleDown:
                    trans += String.Format("FFTransShuffle({0},{1},\"down\")", left, pre_right);
                    break;
                case ImageEffect1.TransShuffleLeft:
                    trans += String.Format("FFTransShuffle({0},{1},\"left\")", left, pre_right);
                    break;
                case ImageEffect1.TransShuffleRight:
                    trans += String.Format("FFTransShuffle({0},{1},\"right\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlantRollInSE:
                    trans += String.Format("FFTransSlantRollIn({0},{1},\"se\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlantRollInNE:
                    trans += String.Format("FFTransSlantRollIn({0},{1},\"ne\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlantRollInNW:
                    trans += String.Format("FFTransSlantRollIn({0},{1},\"nw\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlantRollInSW:
                    trans += String.Format("FFTransSlantRollIn({0},{1},\"sw\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlantRollOutSE:
                    trans += String.Format("FFTransSlantRollOut({0},{1},\"se\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlantRollOutNE:
                    trans += String.Format("FFTransSlantRollOut({0},{1},\"ne\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlantRollOutNW:
                    trans += String.Format("FFTransSlantRollOut({0},{1},\"nw\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlantRollOutSW:
                    trans += String.Format("FFTransSlantRollOut({0},{1},\"sw\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlantWipeSE:
                    trans += String.Format("FFTransSlantWipe({0},{1},\"se\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlantWipeNE:
                    trans += String.Format("FFTransSlantWipe({0},{1},\"ne\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlantWipeNW:
                    trans += String.Format("FFTransSlantWipe({0},{1},\"nw\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlantWipeSW:
                    trans += String.Format("FFTransSlantWipe({0},{1},\"sw\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideInNorth:
                    trans += String.Format("FFTransSlideIn({0},{1},\"north\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideInSouth:
                    trans += String.Format("FFTransSlideIn({0},{1},\"south\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideInEast:
                    trans += String.Format("FFTransSlideIn({0},{1},\"east\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideInWest:
                    trans += String.Format("FFTransSlideIn({0},{1},\"west\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideInNW:
                    trans += String.Format("FFTransSlideIn({0},{1},\"nw\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideInSW:
                    trans += String.Format("FFTransSlideIn({0},{1},dir=\"sw\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideInNE:
                    trans += String.Format("FFTransSlideIn({0},{1},\"ne\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideInSE:
                    trans += String.Format("FFTransSlideIn({0},{1},dir=\"se\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideInCenter:
                    trans += String.Format("FFTransSlideIn({0},{1},\"center\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideOutNorth:
                    trans += String.Format("FFTransSlideOut({0},{1},\"north\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideOutSouth:
                    trans += String.Format("FFTransSlideOut({0},{1},\"south\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideOutEast:
                    trans += String.Format("FFTransSlideOut({0},{1},\"east\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideOutWest:
                    trans += String.Format("FFTransSlideOut({0},{1},\"west\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideOutNW:
                    trans += String.Format("FFTransSlideOut({0},{1},\"nw\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideOutSW:
                    trans += String.Format("FFTransSlideOut({0},{1},dir=\"sw\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideOutNE:
                    trans += String.Format("FFTransSlideOut({0},{1},\"ne\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideOutSE:
                    trans += String.Format("FFTransSlideOut({0},{1},dir=\"se\")", left, pre_right);
                    break;
                case ImageEffect1.TransSlideOutCenter:
                    trans += String.Format("FFTransSlideOut({0},{1},\"center\")", left, pre_right);
                    break;
                case ImageEffect1.TransSpriteDown:
                    trans += String.Format("FFTransSprite({0},{1},\"down\")", left, pre_right);
                    break;
                case ImageEffect1.TransSpriteUp:
                    trans += String.Format("FFTransSprite({0},{1},\"up\")", left, pre_right);
                    break;
                case ImageEffect1.TransSpriteLeft:
                    trans += String.Format("FFTransSprite({0},{1},\"left\")", left, pre_right);
                    break;
                case ImageEffect1.TransSpriteRight:
                    trans += String.Format("FFTransSprite({0},{1},\"right\")", left, pre_right);
                    break;
                // The Swing cases pass four values after the clips: false for In and true for Out,
                // then the door count 1, 2 or 4, then the corner 1 to 4, then true for the normal
                // direction and false for ReDir.
                case ImageEffect1.TransSwingInOneDoorFirstCorner:
                    trans += String.Format("FFTransSwing({0},{1},false,1,1,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInOneDoorFirstCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},false,1,1,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInOneDoorSecondCorner:
                    trans += String.Format("FFTransSwing({0},{1},false,1,2,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInOneDoorSecondCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},false,1,2,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInOneDoorThirdCorner:
                    trans += String.Format("FFTransSwing({0},{1},false,1,3,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInOneDoorThirdCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},false,1,3,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInOneDoorFourthCorner:
                    trans += String.Format("FFTransSwing({0},{1},false,1,4,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInOneDoorFourthCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},false,1,4,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInTwoDoorsFirstCorner:
                    trans += String.Format("FFTransSwing({0},{1},false,2,1,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInTwoDoorsFirstCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},false,2,1,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInTwoDoorsSecondCorner:
                    trans += String.Format("FFTransSwing({0},{1},false,2,2,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInTwoDoorsSecondCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},false,2,2,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInTwoDoorsThirdCorner:
                    trans += String.Format("FFTransSwing({0},{1},false,2,3,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInTwoDoorsThirdCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},false,2,3,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInTwoDoorsFourthCorner:
                    trans += String.Format("FFTransSwing({0},{1},false,2,4,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInTwoDoorsFourthCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},false,2,4,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInFourDoorsFirstCorner:
                    trans += String.Format("FFTransSwing({0},{1},false,4,1,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInFourDoorsFirstCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},false,4,1,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInFourDoorsSecondCorner:
                    trans += String.Format("FFTransSwing({0},{1},false,4,2,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInFourDoorsSecondCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},false,4,2,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInfourDoorsThirdCorner:
                    trans += String.Format("FFTransSwing({0},{1},false,4,3,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInfourDoorsThirdCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},false,4,3,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInFourDoorsFourthCorner:
                    trans += String.Format("FFTransSwing({0},{1},false,4,4,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingInFourDoorsFourthCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},false,4,4,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutOneDoorFirstCorner:
                    trans += String.Format("FFTransSwing({0},{1},true,1,1,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutOneDoorFirstCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},true,1,1,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutOneDoorSecondCorner:
                    trans += String.Format("FFTransSwing({0},{1},true,1,2,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutOneDoorSecondCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},true,1,2,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutOneDoorThirdCorner:
                    trans += String.Format("FFTransSwing({0},{1},true,1,3,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutOneDoorThirdCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},true,1,3,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutOneDoorFourthCorner:
                    trans += String.Format("FFTransSwing({0},{1},true,1,4,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutOneDoorFourthCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},true,1,4,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutTwoDoorsFirstCorner:
                    trans += String.Format("FFTransSwing({0},{1},true,2,1,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutTwoDoorsFirstCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},true,2,1,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutTwoDoorsSecondCorner:
                    trans += String.Format("FFTransSwing({0},{1},true,2,2,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutTwoDoorsSecondCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},true,2,2,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutTwoDoorsThirdCorner:
                    trans += String.Format("FFTransSwing({0},{1},true,2,3,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutTwoDoorsThirdCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},true,2,3,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutTwoDoorsFourthCorner:
                    trans += String.Format("FFTransSwing({0},{1},true,2,4,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutTwoDoorsFourthCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},true,2,4,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutFourDoorsFirstCorner:
                    trans += String.Format("FFTransSwing({0},{1},true,4,1,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutFourDoorsFirstCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},true,4,1,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutFourDoorsSecondCorner:
                    trans += String.Format("FFTransSwing({0},{1},true,4,2,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutFourDoorsSecondCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},true,4,2,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutfourDoorsThirdCorner:
                    trans += String.Format("FFTransSwing({0},{1},true,4,3,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutfourDoorsThirdCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},true,4,3,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutFourDoorsFourthCorner:
                    trans += String.Format("FFTransSwing({0},{1},true,4,4,true)", left, pre_right);
                    break;
                case ImageEffect1.TransSwingOutFourDoorsFourthCornerReDir:
                    trans += String.Format("FFTransSwing({0},{1},true,4,4,false)", left, pre_right);
                    break;
                case ImageEffect1.TransSwirlClock:
                    trans += String.Format("FFTransSwirl({0},{1},\"clock\")", left, pre_right);
                    break;
                case ImageEffect1.TransSwirlAntiClock:
                    trans += String.Format("FFTransSwirl({0},{1},\"anti\")", left, pre_right);
                    break;
                case ImageEffect1.TransVenetianBlinds:
                    trans += String.Format("FFTransVenetianBlinds({0},{1})", left, pre_right);
                    break;
                case ImageEffect1.TransVenetianBlindsHOR:
                    trans += String.Format("FFTransVenetianBlinds({0},{1},dir=\"hor\")", left, pre_right);
                    break;
                case ImageEffect1.TransVenetianBlindsCheq:
                    trans += String.Format("FFTransVenetianBlinds({0},{1},dir=\"cheq\")", left, pre_right);
                    break;
                case ImageEffect1.TransVenetianBlindsDiam:
                    trans += String.Format("FFTransVenetianBlinds({0},{1},dir=\"diam\")", left, pre_right);
                    break;
                case ImageEffect1.TransWeave:
                    trans += String.Format("FFTransWeave({0},{1})", left, pre_right);
                    break;
                case ImageEffect1.TransWeaveHOR:
                    trans += String.Format("FFTransWeave({0},{1},type=\"hor\")", left, pre_right);
                    break;
                case ImageEffect1.TransWeaveJigsawPuzzle:
                    trans += String.Format("FFTransWeave({0},{1},type=\"jigsaw\")", left, pre_right);
                    break;
                // An ImageEffect1 value with no case gives null, and the check below returns it
                // before anything is appended.
                default:
                    trans = null;
                    break;
            }
            // A null transition is returned as is, so no stray tail clip is added.
            if (trans == null)
                return null;
            // This tail skips the first 25 frames already used in the transition. It also stops
            // before the last 25 frames of the looped clip, which ImagesToVideoAVS1 uses as the
            // next picture's outgoing side.
            if (seconds > 1)
            {
                // Appends frames 25 through D*25-1 of the incoming clip, after its first second has
                // been used in the transition. For example, 5 s gives Trim(25,124). That is 100
                // frames, plus 25 in the transition.
                trans += String.Format(" ++ {0}.Trim(25,{1})", right,DurationPerImage*25-1);
            }
            return trans;
        }
        
        /// <summary>
        /// Derives the output frame size and the picture area inside it from Image_Width,
        /// Image_Height and aspect_ration, and stores them in Back_Width, Back_Height, Over_Width,
        /// Over_Height, X and Y. Both script builders call it before writing anything, and it
        /// always returns 0. The frame has a minimum height of 200 and is rounded up to multiples
        /// of 4. The picture area is centred and widened to the frame on an axis whose margin is
        /// under 10 pixels.
        /// </summary>
        private int SetImageSize()
        {
            // The rectangle starts empty; GetCropRect fills it through the ref parameter.
            Rectangle rect = new Rectangle();
                        
            // Fits a rectangle of the target ratio to the source size. Its result is the starting
            // frame size before the minimum and the rounding are applied.
            CommonClass.GetCropRect(ref rect, Image_Width, Image_Height, aspect_ration);
            // A height under 200 is raised to 200. The width is set from the ratio: 356 for ratios
            // within 0.1 of 1.7 (the default 16/9, about 1.778, qualifies), 268 within 0.1 of 1.3
            // (4:3, about 1.333), and 200 otherwise.
            if (rect.Height < 200)
            {
                rect.Height = 200;
                // The checks use a tolerance of 0.1, so ratios near these values also match. For
                // example, 1.65 counts as 1.7, and any ratio that matches neither value gets a
                // square 200 width.
                if (Math.Abs(aspect_ration - 1.7) < 0.1)
                {
                    rect.Width = 356;
                }
                else if (Math.Abs(aspect_ration - 1.3) < 0.1)
                {
                    rect.Width = 268;
                }
                else
                    rect.Width = 200;
            }


            // Width and height are each rounded up to the next multiple of 4. For example, a width
            // of 358 leaves 2, so Back_Width becomes 358 + 2 = 360. Widths of 356 and 268 already
            // divide by 4 and stay as they are.
            int par = rect.Width % 4;
            if (par != 0)
            {
                Back_Width = rect.Width + (4 - par);
            }
            else
            {
                Back_Width = rect.Width;
            }

            par = rect.Height % 4;
            if (par != 0)
            {
                Back_Height = rect.Height + (4 - par);
            }
            else
            {
                Back_Height = rect.Height;
            }
            
            // The source ratio is computed in floating point to avoid integer division. For
            // example, 800 by 600 gives 1.333 instead of 1.
            double srcRatio = (double)Image_Width / Image_Height;
            
            // When the source shape differs from the target by more than 0.1, rect is refitted
            // inside the rounded frame at the source's own ratio. Otherwise rect keeps the
            // pre-rounding size, which can be up to 3 pixels smaller than the frame on each axis.
            if (Math.Abs(aspect_ration - srcRatio) > 0.1)
            {
                CommonClass.GetCropRect(ref rect, Back_Width, Back_Height, srcRatio);
            }
            // The picture area is whatever rect holds now: either the refitted source-shaped box
            // or the frame-shaped box from before rounding.
            Over_Width = rect.Width;
            Over_Height = rect.Height;
            // Integer halving centres the area. For example, a 360-wide frame with a 270-wide area
            // gives X = 45; an odd leftover rounds down.
            X = (Back_Width - Over_Width) / 2;
            Y = (Back_Height - Over_Height) / 2;
            // A margin under 10 pixels is dropped: the offset becomes 0 and the area takes the
            // full frame size on that axis. For example, a leftover of 16 gives X = 8, so X
            // becomes 0 and Over_Width becomes Back_Width.
            if (X < 10)
            {
                X = 0;
                Over_Width = Back_Width;
            }
            if (Y < 10)
            {
                Y = 0;
                Over_Height = Back_Height;
            }
            // The return value is always 0, and both callers ignore it; the results are passed
            // back only through the fields.
            return 0;
        }
        
    }
}
