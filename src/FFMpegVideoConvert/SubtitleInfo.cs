/*
 * Prepares subtitle files for FFmpeg conversion. CreateUTF8Subtitle copies an external file into a
 * UTF-8 temp file. GetSubtitleContent decodes that copy through the FFmpeg libraries into AssLine
 * entries timed in milliseconds. CreateSRTSubtitle writes those entries, shifted by an offset, to
 * a new SRT temp file, whose path SetSubtitleTime stores and CreateUTF8CleanSubtitle returns. The
 * temp path, the parsed list and the change flag are shared state: a new path drops the first two,
 * and a new path, code page or offset raises change. GetEmbeddedSubtitle extracts a video's
 * subtitle stream through a separate conversion task.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Zenvitor.Infrastructure.Utility;
using Zenvitor.Infrastructure.Extension;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// sub_temp_path names the working copy that GetSubtitleContent parses: first the UTF-8 copy,
    /// then, after SetSubtitleTime with a nonzero offset, the shifted SRT file. Both are written
    /// with GUID names into a fixed subfolder of the user temp directory, so each call creates a
    /// new file.
    /// </summary>
    [Serializable]
    public class SubtitleInfo
    {
        /*
         * 临时字幕文件，用来处理编码不支持的字符集
         */
        public string sub_temp_path;
        /*
         * 字幕路径（字幕文件的路径）
         */
        private string _subtitles_path;
        public string subtitles_path { 
            get 
            { 
                return _subtitles_path; 
            } 
            set 
            {
                // && binds tighter than ||, so the value is taken when it is null or empty, or
                // when it differs from the current path and names an existing file. A missing file
                // or the same non-empty path leaves every field as it was.
                if (string.IsNullOrEmpty(value) ||
                    string.Compare(value, _subtitles_path) != 0 && File.Exists(value))
                {
                    _subtitles_path = value;
                    if (string.IsNullOrEmpty(value))
                    {
                        // Clearing the path drops only the temp path; the parsed lines and the
                        // change flag keep their values.
                        sub_temp_path = null;
                    }
                    else
                    {
                        // A new file likewise drops the temp copy and the lines parsed from the
                        // previous one.
                        sub_temp_path = null;
                        _list_assline = null;
                        change = true;
                    }
                }
            } 
        }
        /*
         * 是否是内嵌字幕
         */
        internal bool sub_embedded_text;
        /*
         * 字幕类型(srt或ass文件，其它使用默认字幕流处理)
         */
        public string subtitles_type;
        /*
         * 上一次使用的字幕流,每一个视频添加一次字幕就会+1
         */
        public int last_stream = -1;
        /*
         * 字幕编码,-1是自动检测
         */
        private int _codec_page = -1;
        /// <summary>
        /// -1 lets CreateUTF8Subtitle guess the encoding; any other value goes to
        /// Encoding.GetEncoding as a code page. Only a value that differs from the current one
        /// raises change.
        /// </summary>
        public int codec_page {
            get {
                return _codec_page;
            }
            set {
                if(value!=_codec_page){
                    _codec_page = value;
                    change = true;
                }
            }
        }
        /*
         * 字幕偏移
         */
        private int _forward_backward_time;
        /// <summary>
        /// Offset in milliseconds that CreateSRTSubtitle adds to every start and end time when
        /// SetSubtitleTime applies it. Only a value that differs from the current one raises
        /// change.
        /// </summary>
        public int forward_backward_time {
            get {
                return _forward_backward_time;
            }
            set {
                if (value != _forward_backward_time) {
                    _forward_backward_time = value;
                    change = true;
                }
            }
        }
        /// <summary>
        /// 字幕变化
        /// </summary>
        public bool change = true;
        /// <summary>
        /// 对应视频的字幕轨道
        /// </summary>
        public int sub_index;
        public FontParam subtitle_params;
        /// <summary>
        /// 字幕，显示的每行文本
        /// </summary>
        private List<AssLine> _list_assline;
        /// <summary>
        /// Filled by GetSubtitleContent and set to null by a new subtitles_path. The private setter
        /// does nothing, so the list is replaced only through _list_assline.
        /// </summary>
        internal List<AssLine> list_assline 
        { 
            get 
            { 
                return _list_assline; 
            }
            private set { }
        }
        /// <summary>
        /// 对于运行时添加的外部字幕，需要先获取其分镜头（不能再视频转化前添加），通过FFMPEG自带的方法，先读取字幕文件中剩余数据到AssLine中
        /// </summary>
        /// <returns></returns>
        private int GetSubtitleContent()
        {
            // Returns -1 when the UTF-8 copy can't be made or any step throws, AVError.EINVAL when
            // no decoder exists, and AVERROR_PATCHWELCOME for codecs without the text-subtitle
            // property. Otherwise it returns ret as the loop left it: the last decode result, or
            // the stream index if no packet of that stream was decoded.
            int ret = 0;
            // 输入格式参数
            IntPtr opt = IntPtr.Zero;
            IntPtr fmt_ctx = IntPtr.Zero;

            IntPtr codec_ctx = IntPtr.Zero;

            IntPtr codec;
            IntPtr av_codec_desc;

            AVPacket packet;
            packet = new AVPacket();

            try
            {
                // An existing temp file, such as the one CreateUTF8CleanSubtitle sets first, is
                // parsed as it is; otherwise a fresh UTF-8 copy is made and kept in sub_temp_path.
                if (!File.Exists(sub_temp_path))
                {
                    sub_temp_path = CreateUTF8Subtitle();
                    if(!File.Exists(sub_temp_path)){
                        Log.E("create utf8 subtitle error: path = "+subtitles_path);
                        return -1;
                    }
                }
                // The native open call takes the path as a byte array, encoded here as UTF-8.
                byte[] srcbuf = Encoding.UTF8.GetBytes(sub_temp_path);
                ret = AVFormatDll.avformat_open_input(ref fmt_ctx, srcbuf, IntPtr.Zero, IntPtr.Zero);
                if (ret < 0)
                {
                    throw new Exception("error on avformat_open_input,Unable to open " + subtitles_path);
                }
                ret = CommonClass.Lock_Avformat_Find_Stream_Info(fmt_ctx, null);
                if (ret < 0)
                {
                    throw new Exception("error on Avformat_Find_Stream_Info " + subtitles_path);
                }
                // The index of the best subtitle stream is matched against each packet's
                // stream_index in the read loop.
                ret = AVFormatDll.av_find_best_stream(fmt_ctx, AVMediaType.AVMEDIA_TYPE_SUBTITLE, -1, -1, IntPtr.Zero, 0);
                if (ret < 0)
                {
                    throw new Exception("Unable to locate subtitle stream in " + subtitles_path);
                }
                int stream_id = ret;

                // The context is copied into a managed struct only to read nb_streams and the
                // streams pointer array. That array is then copied into stream_ptr to reach the
                // chosen stream's codec context.
                AVFormatContext fmt = (AVFormatContext)Marshal.PtrToStructure(fmt_ctx, typeof(AVFormatContext));
                if(fmt.nb_streams<=0 || fmt.nb_streams<stream_id){
                    throw new Exception("fmt.nb_streams error");
                }
                IntPtr[] stream_ptr = new IntPtr[fmt.nb_streams];
                Marshal.Copy(fmt.streams, stream_ptr, 0, (int)fmt.nb_streams);
                codec_ctx = ((AVStream)Marshal.PtrToStructure(stream_ptr[stream_id], typeof(AVStream))).codec;
                AVCodecContext cctx = (AVCodecContext)Marshal.PtrToStructure(codec_ctx, typeof(AVCodecContext));
                codec = AVCodecDll.avcodec_find_decoder(cctx.codec_id);
                if(codec == IntPtr.Zero){
                    Log.E("Failed to find subtitle codec ", Marshal.PtrToStringAnsi(AVCodecDll.avcodec_get_name(cctx.codec_id)));
                    return AVError.EINVAL;
                }
                av_codec_desc = AVCodecDll.avcodec_descriptor_get(cctx.codec_id);
                if(av_codec_desc!= IntPtr.Zero){
                    AVCodecDescriptor codec_desc = (AVCodecDescriptor)Marshal.PtrToStructure(av_codec_desc, typeof(AVCodecDescriptor));
                    // Only decoders marked as text subtitles are accepted, since the loop reads
                    // each rect's ass text.
                    if((codec_desc.props&AVDescriptorProperties.AV_CODEC_PROP_TEXT_SUB) == 0){
                        Log.E("Only text based subtitles are currently supported");
                        return AVUtil.AVERROR_PATCHWELCOME();
                    }
                }
                ret = CommonClass.Lock_Avcodec_Open(codec_ctx, codec, ref opt);
                if(ret < 0){
                    throw new Exception("subtitle avcodec_open2 error");
                }
                // A null data pointer and zero size let av_read_frame fill the packet itself.
                AVCodecDll.av_init_packet(ref packet);
                packet.data = IntPtr.Zero;
                packet.size = 0;
                int got = 0;
                AVSubtitle sub;
                sub = new AVSubtitle();
                int len;
                _list_assline = new List<AssLine>();
                long starttime = 0;
                string strline = null;
                Regex reg1 = new Regex(@"\{.*?\}");
                // 逐包读取字幕
                while (AVFormatDll.av_read_frame(fmt_ctx, ref packet) >= 0)
                {
                    // Packets of other streams are only freed at the end of the loop.
                    if(packet.stream_index == stream_id){
                        // 解码获得AVSubtitle结构
                        ret = AVCodecDll.avcodec_decode_subtitle2(codec_ctx, out sub, ref got, ref packet);
                        // got is nonzero only when the packet produced a complete subtitle;
                        // subtitles without rects are skipped.
                        if(ret >= 0 && got != 0 && sub.num_rects>0){
                            //ass字幕keeppts会产生重复字幕
                            if (sub.rects == IntPtr.Zero)
                            {
                                // Each skip path frees the packet and the subtitle itself, because
                                // continue bypasses the frees at the end of the loop.
                                AVCodecDll.av_free_packet(ref packet);
                                AVCodecDll.avsubtitle_free(ref sub);
                                continue;
                            }
                            // rects points to an array of rect pointers, and only the first rect
                            // of each subtitle is read.
                            IntPtr sub_rects = Marshal.ReadIntPtr(sub.rects);
                            if (sub_rects == IntPtr.Zero)
                            {
                                AVCodecDll.av_free_packet(ref packet);
                                AVCodecDll.avsubtitle_free(ref sub);
                                continue;
                            }
                            IntPtr sub_ass_ptr = ((AVSubtitleRect)Marshal.PtrToStructure(sub_rects, typeof(AVSubtitleRect))).ass;
                            if(sub_ass_ptr == IntPtr.Zero){
                                AVCodecDll.av_free_packet(ref packet);
                                AVCodecDll.avsubtitle_free(ref sub);
                                continue;
                            }
                            len = CommonClass.IntptrBytesLen(sub_ass_ptr);
                            if(len > 0){
                                //解析ass字符串，获得Dialogue行
                                byte[] bytes = new byte[len];
                                Marshal.Copy(sub_ass_ptr, bytes, 0, len);
                                // FFmpeg 5.1's ass string of a rect has eight fields before Text
                                // (ReadOrder, Layer, Style, Name, MarginL, MarginR, MarginV,
                                // Effect), so index 8 onward is the text; commas inside the text
                                // split it further and are joined back below.
                                String[] line_splits = Encoding.UTF8.GetString(bytes).Split(new char[]{','});
                                // Fewer than nine pieces means there is no Text field, so the
                                // event is dropped.
                                if(line_splits == null ||line_splits.Length<9){
                                    AVCodecDll.av_free_packet(ref packet);
                                    AVCodecDll.avsubtitle_free(ref sub);
                                    continue;
                                }
                                strline = null;
                                // The rejoin adds a comma after every piece, and Substring then
                                // removes the trailing one: pieces "a" and "bc" give "a,bc".
                                if(line_splits.Length>9){
                                    for (int i = 8; i < line_splits.Length; i++)
			                        {
			                         strline += line_splits[i] + ",";
			                        }
                                    strline = strline.Substring(0, strline.Length - 1);
                                }else{
                                    strline = line_splits[8];
                                }
                                //去掉{}中的标签
                                strline = reg1.Replace(strline, "");
                                
                                // pts is in FFmpeg's microsecond time base, so dividing by 1000
                                // gives milliseconds: a pts of 5000000 gives 5000.
                                starttime = sub.pts / 1000;

                                // The display times are milliseconds relative to pts:
                                // start_display_time 0 and end_display_time 2500 with a start of
                                // 5000 give an EndTime of 7500.
                                _list_assline.Add(new AssLine
                                {
                                    StartTime = starttime,
                                    EndTime = sub.end_display_time - sub.start_display_time + starttime,
                                    Text = strline
                                });
                            }
                        }
                    }
                    AVCodecDll.av_free_packet(ref packet);
                    AVCodecDll.avsubtitle_free(ref sub);
                }
                return ret;
            }
            catch (Exception ex)
            {
                Log.E(ex.Message);
                return -1;
            }
            finally
            {
                // Runs on every exit, including the early returns. It frees the option dictionary,
                // closes the decoder and closes the input, skipping the pointers that are still
                // zero.
                AVUtil.av_dict_free(ref opt);

                if (codec_ctx != IntPtr.Zero)
                {
                    AVCodecDll.avcodec_close(codec_ctx);
                }
                    // 释放输入的AVFormatContext结构
                if (fmt_ctx != IntPtr.Zero)
                {
                    AVFormatDll.avformat_close_input(ref fmt_ctx);
                }
            }
        }

        /// <summary>
        /// Builds a ConvertTask that extracts subtitle stream subtitle_index of videoPath into
        /// subtitle_path, and returns the result of VideoConvertInit. InitOptions and then
        /// ResourceCleanupRegister are called on the converter first, in that order.
        /// </summary>
        public static int GetEmbeddedSubtitle(string videoPath, int subtitle_index, string subtitle_path)
        {
            ConvertTask task = new ConvertTask();
            task.in_file = videoPath;
            task.subtitle_stream = subtitle_index;
            task.bGetSubtitle = true;
            task.out_file = subtitle_path;

            VideoConvert vedioConvert = new VideoConvert();
            vedioConvert.InitOptions();
            vedioConvert.ResourceCleanupRegister(task);
            return vedioConvert.VideoConvertInit(task);
        }
        
        /// <summary>
        /// 将字幕转换成UTF-8编码
        /// </summary>
        /// <returns></returns>
        internal string CreateUTF8Subtitle()
        {
            // Returns null after logging when the source file is missing or its encoding can't be
            // determined.
            if(!File.Exists(subtitles_path)){
                Log.E(string.Format("subtitle file {0} doesn't exist!",subtitles_path));
                return null;
            }
            string tempfile = Path.Combine(Path.GetTempPath(), "Northwind\\Northwind Media Studio");
            if (!Directory.Exists(tempfile))
            {
                Directory.CreateDirectory(tempfile);
            }
            // The temp name is a 32-digit GUID with the source file's extension, so the copy keeps
            // the source format's extension.
            tempfile = tempfile.GetValidPath(Guid.NewGuid()
                .ToString("N", System.Globalization.CultureInfo.InvariantCulture),
                Path.GetExtension(subtitles_path));
            Encoding originEncoding;
            if (codec_page == -1)
            {
                originEncoding = new FileInfo(subtitles_path).GuessTextEncoding();
            }
            else
            {
                // A set code page is handed to GuessTextEncoding rather than used directly.
                originEncoding = new FileInfo(subtitles_path).GuessTextEncoding(Encoding.GetEncoding(codec_page));
            }
            if (originEncoding == null)
            {
                Log.E("error subtitles format!");
                return null;
            }
            // With BOM detection on, a byte order mark in the file overrides the chosen encoding.
            // The writer's UTF8Encoding(false) writes no BOM.
            using (StreamReader reader = new StreamReader(subtitles_path, originEncoding, true))
            {
                using (StreamWriter writer = new StreamWriter(tempfile,false, new UTF8Encoding(false)))
                {
                    writer.Write(reader.ReadToEnd());
                }
            }
            return tempfile;
        }

        /// <summary>
        /// 创建干净的UTF-8字幕，会移除无效字符
        /// </summary>
        internal string CreateUTF8CleanSubtitle()
        {
            if(!File.Exists(subtitles_path)){
                Log.E(string.Format("subtitle file {0} doesn't exist!",subtitles_path));
                return null;
            }
            // The UTF-8 copy must become sub_temp_path before GetSubtitleContent runs, so that it
            // parses this copy instead of making another one.
            string utfsub = CreateUTF8Subtitle();
            if(utfsub == null){
                return null;
            }
            sub_temp_path = utfsub;
            if(GetSubtitleContent()<0){
                return null;
            }
            // The list was just filled, so CreateSRTSubtitle writes it unshifted without parsing
            // again; sub_temp_path still names the UTF-8 copy, not this SRT file.
            utfsub = CreateSRTSubtitle(0);
            return utfsub;
        }

        /// <summary>
        /// 设置视频字幕偏移时间
        /// </summary>
        internal int SetSubtitleTime()
        {
            // A zero offset keeps the current temp file and reports success.
            if (forward_backward_time == 0)
            {
                return 0;
            }
            string subpath = CreateSRTSubtitle(forward_backward_time);
            if (subpath == null)
            {
                return -1;
            }
            // Later parsing reads this shifted SRT, since GetSubtitleContent reuses an existing
            // sub_temp_path.
            sub_temp_path = subpath;
            return 0;
        }
        /// <summary>
        /// 按_assline创建srt字幕
        /// </summary>
        /// <param name="time">偏移时间</param>
        /// <returns>字幕路径</returns>
        private string CreateSRTSubtitle(int time){
            // Parses only when no lines are loaded yet; an existing list is written as it is.
            if(list_assline == null||list_assline.Count == 0){
                if(GetSubtitleContent()<0){
                    return null;
                }
            }
            string tempfile = Path.Combine(Path.GetTempPath(), "Northwind\\Northwind Media Studio");
            if (!Directory.Exists(tempfile))
            {
                Directory.CreateDirectory(tempfile);
            }
            tempfile = tempfile.GetValidPath(Guid.NewGuid()
                .ToString("N", System.Globalization.CultureInfo.InvariantCulture),
                ".srt");
            using (StreamWriter writer = new StreamWriter(tempfile, false,new UTF8Encoding(false)))
            {
                AssLine curline;
                int moved=0;
                for (int i = 0; i < _list_assline.Count; i++)
                {
                    curline = _list_assline[i];
                    long newStart = curline.StartTime + time;
                    long newEnd = curline.EndTime + time;
                    // With a negative offset, cues that end before zero are dropped and counted in
                    // moved, so numbering stays consecutive. For example, with lines ending at
                    // 2000 and 6000 and an offset of -3000, the first line is dropped and the
                    // second is written as cue 0.
                    if(time < 0 && newEnd < 0){
                        moved++;
                        continue;
                    }
                    // Cue numbers start at 0. A start pushed below zero is written as 0, while the
                    // end is written as shifted.
                    writer.WriteLine(i - moved);
                    writer.WriteLine(string.Format("{0} --> {1}",
                                CommonClass.ConvertMillisecondToTime(newStart > 0 ? newStart : 0),
                                CommonClass.ConvertMillisecondToTime(newEnd)));
                    writer.WriteLine(curline.Text);
                    // A blank line ends each cue, so the next number is not read as its text.
                    writer.WriteLine();
                }
            }
            return tempfile;
        }
    }
}
