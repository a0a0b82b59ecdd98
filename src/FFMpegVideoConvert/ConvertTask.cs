/*
 * Holds one ffmpeg conversion job: facts read from the input file, the output settings, and
 * editing options such as clip times, crop, color levels, rotation, watermarks, subtitles,
 * concatenation, 3D and image-to-video data. Most properties pass straight through to private
 * fields that carry defaults. The rest normalize on access. Output width and height round odd
 * values down to even and report the input size while zero. On read they are also capped at
 * 1920x1080 for a named output codec other than libxvid, mpeg4, libx264 and libvpx, so set
 * out_vcname before reading sizes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Zenvitor.Infrastructure.Utility;

namespace FFMpegVideoConvert
{
    /// <summary>
    /// Marked serializable so the runtime's binary serialization can copy a whole task, private
    /// fields included; for that to succeed every field type, such as SubtitleInfo, Info3D or
    /// ExternalAudioInfo, has to be serializable too.
    /// </summary>
    [Serializable]
    public class ConvertTask
    {
        #region 文件输入参数
        private string _in_file;                        //输入文件路径
        private long _in_size;                          //输入文件大小

        private string _out_file;                       //输出文件路径

        //多线程格式io线程数量
        private string _threads = "auto";

        private string _in_fname;                       //输入文件容器格式
        private string _out_fname;                      //输出文件容器格式
        #endregion

        #region video part
        private string _in_vcname;                      //输入视频编码名字
        private string _out_vcname;                     //输出视频编码名字

        private bool _highquality;                      //高画质开关，当普通画质和高画质都无法满足要求时开启
        private string _h264_profile = "baseline";      //An enum {baseline, main, high, high10, high422, high444}
        /// <summary>
        /// Kept as free text like the profile; neither setter checks the other, so the profile and
        /// level pairing in the note beside it holds only if whoever sets them keeps it.
        /// </summary>
        private string _h264_profile_level = "3.0";     //h264_profile为high、high10、main时可以是4.0，h264_profile为baseline、high422、high444时可以是5.0

        private int _in_vbitrate;                       //输入视频码率
        /// <summary>
        /// Written as 800 * 1000, so the default is 800000; the output audio bitrate below defaults
        /// to 128000 the same way.
        /// </summary>
        private int _out_vbitrate = 800 * 1000;         //输出视频码率
        private double _in_framerate;                   //输入视频帧率
        private double _out_framerate;                  //输出视频帧率

        private int _reso_w;                            //输入视频宽度
        private int _reso_h;                            //输入视频高度
        /// <summary>
        /// Zero means no output size chosen: the out_reso_w and out_reso_h getters then report the
        /// input width and height instead, so reso 1280x720 with both output fields at 0 reads as
        /// 1280x720.
        /// </summary>
        private int _out_reso_w;                        //输出视频图像宽度
        private int _out_reso_h;                        //输出视频图像高度
        #endregion

        #region audio part
        private string _in_acname;                      //输入音频音频名字
        private string _out_acname;                     //输出音频音频编码名字

        private int _in_abitrate;                       //输入音频码率
        private int _out_abitrate = 128 * 1000;         //输出音频码率

        private int _in_samplerate;                     //输入音频采样率
        private int _out_samplerate = 44100;            //输出音频采样率
        private string _in_channel_layout;              //输入声道
        /// <summary>
        /// Stays null until set or first read; the getter then stores and returns "stereo" for a
        /// null or empty value.
        /// </summary>
        private string _out_channel_layout;             //输出声道

        #endregion

        private string _pix_format;                     //输入视频的像素格式

        private long _duration;                         //输入视频、音频的总时长
        private long _bitrate;                          //输入文件的总比特率

        /// <summary>
        /// Null until assigned; the property never creates a list, so reading clip_time_list on a
        /// fresh task gives null, not an empty list.
        /// </summary>
        private List<ClipTime> _clip_time_list;         //视频剪切时间列表
        /// <summary>
        /// Rectangle is a struct, so an unset crop area is the rectangle at the origin with zero
        /// width and height, never null.
        /// </summary>
        private Rectangle _clip_rect;                   //转换生成矩形区域

        private int _saturation;                        //饱和度
        private int _brightness;                        //亮度
        private int _contrast;                          //对比度
        /// <summary>
        /// Volume starts at 100 percent while saturation, brightness and contrast start at 0.
        /// </summary>
        private int _volume = 100;                      //音量百分比

        /// <summary>
        /// The audio setters below do not touch this flag, so changing out_acname or out_abitrate
        /// on its own leaves it false until it is set as well.
        /// </summary>
        private bool _audio_par_change;                 //更改音频参数开关，当更改码率、音频编码、采样率、声道中的任意一项时开启

        /// <summary>
        /// Kept as text; Info3D.VideoTo3DParam fills it with output width divided by output height
        /// in invariant-culture form, so 1920x1080 gives about 1.778 written with a dot.
        /// </summary>
        private string _aspect_ratio;                   //用于固定视频的长宽比
        private string _display_aspect_ratio;           //用于设置显示长宽比
        /// <summary>
        /// Numeric, unlike the two ratio strings above; nothing in this class derives it from the
        /// input width and height.
        /// </summary>
        private double _in_aspect_ratio;                //源片视频的长宽比

        /// <summary>
        /// Starts at -1, outside the 0 to 3 values listed below.
        /// </summary>
        private int _transpose = -1;                    //视频的方向 ；A transpose value of '1' or '3' according to the documentation 
        //is a vertical flip but it puts '1' to non-flipped and '3' to flipped.
        //So you will have a vertical flip if you use 0 or 3.
        //0 = 逆时针旋转90度，同时做垂直翻转
        //1 = 顺时针旋转90度
        //2 = 逆时针旋转90度
        //3 = 顺时针旋转90度，同时做垂直翻转


        private bool _hflip;                            //视频的水平镜像反转
        private bool _vflip;                            //视频的垂直镜像反转

        /// <summary>
        /// A public field rather than a property, so it has no accessor logic and is serialized
        /// along with the private fields.
        /// </summary>
        public string sub_temp_path;                    //静态字幕存放目录

        private SubtitleInfo _sub_info;                 //字幕属性列表
        private List<VFDrawText> _list_water_text;      //各段落的字幕区域信息，如字幕宽度、字幕高度、字幕背景颜色、字幕边框测宽度等
        private string _warter_img_path;                //图片水印路径
        /// <summary>
        /// Defaults to a 1x1 rectangle at the origin rather than the empty rectangle, so a fresh
        /// task's watermark area has nonzero width and height.
        /// </summary>
        private Rectangle _water_rect = new Rectangle(0, 0, 1, 1);//水印区域
        private double _pts_rate = 1;
        /// <summary>
        /// Starts at 1; the loop setter ignores negative values and keeps the previous count, but
        /// accepts 0.
        /// </summary>
        private int _loop = 1;

        private bool _istrim;                           //转换时是在缩小视频图像区域以适合原始分辨率还是在放大图像区域以适合原始分辨率，
        //取决于该值，如果istrim为true，则是在缩小，反之在放大

        public int last_stream = -1;                    //之前最后一次选择的视频音轨
        /// <summary>
        /// Starts at -1, as do _audio_stream, _subtitle_stream and last_stream.
        /// </summary>
        private int _video_stream = -1;                 //视频音轨
        private bool _external_subtitle;                //是否是外挂字幕 
        private int _audio_stream = -1;                 //音轨    
        private long _adelay;                           //音频指定毫秒数增
        /// <summary>
        /// Starts at 10; stored as a double, so fractional quality values are kept as given.
        /// </summary>
        private double _qscale = 10;                    //画质值

        private int _subtitle_stream = -1;              //字幕音轨

        /// <summary>
        /// Both stream lists stay null until assigned; neither property creates an empty list on
        /// read.
        /// </summary>
        private List<StreamInfo> _subList;              //输入文件字幕单轨列表
        private List<StreamInfo> _audioList;            //输入文件音频单轨列表

        private ExternalAudioInfo _external_audioinfo;  //输入外部文件属性
        private StreamInfo _video_info;                 //输入文件视频信息

        /// <summary>
        /// These job switches all start false and the concat type starts at none, so a fresh task
        /// has every mode switch off.
        /// </summary>
        private bool _change;                            //更改开关
        private bool _capture;                           //截图开关，只要转换视频
        private bool _contact_files;                    //视频合并开关
        private bool _contact_videoandaudio;            //视频和音频合并开关
        private ConcatType _concat_type = ConcatType.none; //二维转3D，混流

        /// <summary>
        /// Null until assigned; Info3D.VideoTo3DParam logs and returns null for a task whose
        /// info_3D is null.
        /// </summary>
        private Info3D _info_3D;                        //3D格式转换参数
        private InfoImagesToVideo _info_ImagesToVideo;  //静态图
        public bool bGetSubtitle = false;               //是否加载字幕
        #region 文件输入参数
        /// <summary>
        /// 输入文件路径
        /// </summary>
        public string in_file
        {
            get { return _in_file; }
            set { _in_file = value; }
        }
        /// <summary>
        /// 输入文件大小
        /// </summary>
        public long in_size
        {
            get { return _in_size; }
            set { _in_size = value; }
        }
        /// <summary>
        /// 输出文件路径
        /// </summary>
        public string out_file
        {
            get { return _out_file; }
            set { _out_file = value; }
        }



        /// <summary>
        /// 多线程格式io线程数量
        /// </summary>
        public string Threads
        {
            get { return _threads; }
            set { _threads = value; }
        }
        /// <summary>
        /// 输入文件容器格式名称
        /// </summary>
        public string in_fname
        {
            get { return _in_fname; }
            set { _in_fname = value; }
        }
        /// <summary>
        /// 输出文件容器格式名称
        /// </summary>
        public string out_fname
        {
            get { return _out_fname; }
            set { _out_fname = value; }
        }
        #endregion

        #region video part
        /// <summary>
        /// 输入视频编码名称
        /// </summary>
        public string in_vcname
        {
            get { return _in_vcname; }
            set { _in_vcname = value; }
        }
        /// <summary>
        /// 输出视频编码名称
        /// </summary>
        public string out_vcname
        {
            get { return _out_vcname; }
            set { _out_vcname = value; }
        }
        /// <summary>
        /// 高质量开关
        /// </summary>
        public bool highquality
        {
            get { return _highquality; }
            set { _highquality = value; }
        }
        /// <summary>
        /// h264编码配置
        /// </summary>
        public string h264_profile
        {
            get { return _h264_profile; }
            set { _h264_profile = value; }
        }
        /// <summary>
        /// h264编码配置等级
        /// </summary>
        public string h264_profile_level
        {
            get { return _h264_profile_level; }
            set { _h264_profile_level = value; }
        }

        /// <summary>
        /// 输入视频码率
        /// </summary>
        public int in_vbitrate
        {
            get { return _in_vbitrate; }
            set { _in_vbitrate = value; }
        }
        /// <summary>
        /// 输出视频码率
        /// </summary>
        public int out_vbitrate
        {
            get { return _out_vbitrate; }
            set { _out_vbitrate = value; }
        }
        /// <summary>
        /// 输入视频帧率
        /// </summary>
        public double in_framerate
        {
            get { return _in_framerate; }
            set
            {
                // Stored exactly as given; only the output frame rate applies the above-60 rule.
                _in_framerate = value;
            }
        }

        /// <summary>
        /// 输出视频帧率
        /// </summary>
        public double out_framerate
        {
            get { return _out_framerate; }
            set
            {
                // Values above 60 become 20 rather than 60: 120 is stored as 20, while 60 and
                // 59.94 stay as given, and zero or negative values are stored unchanged.
                if (value > 60)
                {
                    _out_framerate = 20;
                }
                else
                {
                    _out_framerate = value;
                }
            }
        }
        /// <summary>
        /// 输入视频宽度
        /// </summary>
        public int reso_w
        {
            get { return _reso_w; }
            set { _reso_w = value; }
        }
        /// <summary>
        /// 输入视频高度
        /// </summary>
        public int reso_h
        {
            get
            {
                return _reso_h;
            }
            set
            {
                _reso_h = value;
            }
        }

        /// <summary>
        /// 输出视频宽度
        /// </summary>
        public int out_reso_w
        {
            get
            {
                // On read, a stored width above 1920 is capped when out_vcname is set and matches
                // none of libxvid, mpeg4, libx264 or libvpx; names compare case-sensitively. With
                // 3840 stored, mpeg2video reads 1920, libx264 reads 3840, and no codec at all
                // reads 3840.
                if (_out_reso_w > 1920 && !String.IsNullOrEmpty(_out_vcname) && String.Compare(_out_vcname, "libxvid") != 0 && String.Compare(_out_vcname, "mpeg4") != 0 && String.Compare(_out_vcname, "libx264") != 0 && String.Compare(_out_vcname, "libvpx") != 0)
                {
                    // The cap is written back to the field, so the width stays 1920 even if the
                    // codec is later changed to one of the exempt names.
                    _out_reso_w = 1920;
                }
                // Checked after the cap, so an unset width reports reso_w unchanged, even when the
                // input is wider than 1920.
                if (_out_reso_w == 0)
                {
                    return _reso_w;
                }
                return _out_reso_w;
            }
            set
            {
                if (value > 1920 && !String.IsNullOrEmpty(_out_vcname) && String.Compare(_out_vcname, "libxvid") != 0 && String.Compare(_out_vcname, "mpeg4") != 0 && String.Compare(_out_vcname, "libx264") != 0 && String.Compare(_out_vcname, "libvpx") != 0)
                {
                    _out_reso_w = 1920;
                }
                // Odd widths round down to even, 1279 becoming 1278; the 1920 cap is applied by
                // the getter on the next read.
                _out_reso_w = value % 2 == 0 ? value : value - 1;
            }
        }
        /// <summary>
        /// 输出视频高度
        /// </summary>
        public int out_reso_h
        {
            get
            {
                // Same rule as the width with a 1080 limit: a stored 2160 reads 1080 with
                // mpeg2video and 2160 with libvpx, and the capped value is stored back.
                if (_out_reso_h > 1080 && !String.IsNullOrEmpty(_out_vcname) && String.Compare(_out_vcname, "libxvid") != 0 && String.Compare(_out_vcname, "mpeg4") != 0 && String.Compare(_out_vcname, "libx264") != 0 && String.Compare(_out_vcname, "libvpx") != 0)
                {
                    _out_reso_h = 1080;
                }
                // An unset height reports reso_h, uncapped.
                if (_out_reso_h == 0)
                {
                    return _reso_h;
                }
                return _out_reso_h;
            }
            set
            {
                if (value > 1080 && !String.IsNullOrEmpty(_out_vcname) && String.Compare(_out_vcname, "libxvid") != 0 && String.Compare(_out_vcname, "mpeg4") != 0 && String.Compare(_out_vcname, "libx264") != 0 && String.Compare(_out_vcname, "libvpx") != 0)
                {
                    _out_reso_h = 1080;
                }
                // Odd heights round down to even, 1081 becoming 1080; even values such as 720 are
                // kept.
                _out_reso_h = value % 2 == 0 ? value : value - 1;
            }
        }
        #endregion

        #region audio part
        /// <summary>
        /// 输入音频音频名字
        /// </summary>
        public string in_acname
        {
            get { return _in_acname; }
            set { _in_acname = value; }
        }
        /// <summary>
        /// 输出音频音频编码名字
        /// </summary>
        public string out_acname
        {
            get { return _out_acname; }
            set { _out_acname = value; }
        }
        /// <summary>
        /// 输入音频音频码率
        /// </summary>
        public int in_abitrate
        {
            get { return _in_abitrate; }
            set { _in_abitrate = value; }
        }
        /// <summary>
        /// 输出音频音频码率
        /// </summary>
        public int out_abitrate
        {
            get { return _out_abitrate; }
            set { _out_abitrate = value; }
        }
        /// <summary>
        /// 输入音频音频采样率
        /// </summary>
        public int in_samplerate
        {
            get { return _in_samplerate; }
            set { _in_samplerate = value; }
        }
        /// <summary>
        /// 输出音频采样率
        /// </summary>
        public int out_samplerate
        {
            get { return _out_samplerate; }
            set { _out_samplerate = value; }
        }
        /// <summary>
        /// 输入音频声道和声道布局 可选值:vscr_stereo,stereo,mono,4.0,quad,5.0,5.0(side),5.1,5.1(side),7.1,7.1(wide),
        /// 7.1(wide-side),hexagonal,7.0,7.0(front),6.1,6.1(back),6.1(front),6.0,6.0(front),3.1,downmix。
        /// "mono"=在常规部分中开启单一的中心声道，
        /// "stereo"=开启左右两个声道，"vscr_stereo"=开启左右两个声道和一个超低额效果声道，
        /// "4.0"=开启以前同样的左右两个声道以及紧随两个原来的左右两个声道的两个后置左右声道，
        /// "quad"="4.0"，"5.0"=开启前面立体声和其后的一个中心声道，和4.0一样加一个中心声道，
        /// "5.0(side)"="5.0"，"5.1"=开启"5.0"基础上再开启一个超低频效果声道，"5.1"="5.1(side)"，
        /// "7.1"=开启"5.1"基础上再开启2个额外的侧翼声道，"7.1(wide)"=开启"5.1"基础上再开启一前一后2个宽声道，
        /// "7.1(wide-side)"="7.1(wide)"，"hexagonal"="5.0"+"后中心声道"，"7.0"="5.0"+2个"侧翼声道"，"7.0(front)"="5.0"+2个前声道，
        /// "6.1"="5.0"+"后中心声道" +"超低频效果声道"，"6.1(back)"="6.1"，"6.1(front)"="6.0"+2个前声道，"6.0"="5.0"+2个后方环绕声道，
        /// "6.0(front)"="5.0"+2个前方环绕声道，"downmix"<转为双声道立体声>左前左后左 左前右后右，3.1="前左中右+立体声"。
        /// </summary>
        public string in_channel_layout
        {
            get { return _in_channel_layout; }
            set { _in_channel_layout = value; }
        }
        /// <summary>
        /// 输出音频声道和声道布局
        /// </summary>
        public string out_channel_layout
        {
            get
            {
                // A null or empty layout is replaced by "stereo" and that value is stored, so
                // later reads and serialization see "stereo" even though nothing assigned it.
                if (String.IsNullOrEmpty(_out_channel_layout))
                {
                    _out_channel_layout = "stereo";
                }
                return _out_channel_layout;
            }
            set { _out_channel_layout = value; }
        }

        #endregion

        #region file info part
        /// <summary>
        /// 输入视频的像素格式
        /// </summary>
        public string pix_format
        {
            get { return _pix_format; }
            set { _pix_format = value; }
        }

        /// <summary>
        /// 输入视频、音频的总时长
        /// </summary>
        public long duration
        {
            get { return _duration; }
            set { _duration = value; }
        }

        /// <summary>
        /// 输入文件的总比特率
        /// </summary>
        public long bitrate
        {
            get { return _bitrate; }
            set { _bitrate = value; }
        }

        /// <summary>
        /// 视频剪切时间列表
        /// </summary>
        public List<ClipTime> clip_time_list
        {
            get { return _clip_time_list; }
            set { _clip_time_list = value; }
        }

        /// <summary>
        /// 转换生成矩形区域
        /// </summary>
        public Rectangle clip_rect
        {
            get { return _clip_rect; }
            set { _clip_rect = value; }
        }

        /// <summary>
        /// 饱和度
        /// </summary>
        public int saturation
        {
            get { return _saturation; }
            set { _saturation = value; }
        }

        /// <summary>
        /// 亮度
        /// </summary>
        public int brightness
        {
            get { return _brightness; }
            set { _brightness = value; }
        }
        /// <summary>
        /// 对比度
        /// </summary>
        public int contrast
        {
            get { return _contrast; }
            set { _contrast = value; }
        }

        /// <summary>
        /// 音量百分比
        /// </summary>
        public int volume
        {
            get { return _volume; }
            set { _volume = value; }
        }

        /// <summary>
        /// 更改开关，当更改码率、音频编码、采样率、声道中的任意一项时开启
        /// </summary>
        public bool audio_par_change
        {
            get { return _audio_par_change; }
            set { _audio_par_change = value; }
        }

        /// <summary>
        /// 用于固定视频的长宽比
        /// </summary>
        public string aspect_ratio
        {
            get
            {
                return _aspect_ratio;
            }
            set
            {
                _aspect_ratio = value;
            }
        }
        /// <summary>
        /// 用于设置显示长宽比
        /// </summary>
        public string display_aspect_ratio
        {
            get
            {
                return _display_aspect_ratio;
            }
            set
            {
                _display_aspect_ratio = value;
            }
        }
        /// <summary>
        /// 原片视频的长宽比
        /// </summary>
        public double in_aspect_ratio
        {
            get
            {
                return _in_aspect_ratio;
            }
            set
            {
                _in_aspect_ratio = value;
            }
        }

        /// <summary>
        /// 0 = 逆时针旋转90度，同时做垂直翻转
        ///1 = 顺时针旋转90度
        ///2 = 逆时针旋转90度
        ///3 = 顺时针旋转90度，同时做垂直翻转
        /// </summary>
        public int transpose
        {
            get { return _transpose; }
            set { _transpose = value; }
        }
        /// <summary>
        /// 水平镜像反转
        /// </summary>
        public bool hflip
        {
            get { return _hflip; }
            set { _hflip = value; }
        }
        /// <summary>
        /// 垂直镜像反转
        /// </summary>
        public bool vflip
        {
            get { return _vflip; }
            set { _vflip = value; }
        }
        /// <summary>
        /// 字幕属性列表
        /// </summary>
        public SubtitleInfo sub_info
        {
            get
            {
                return _sub_info;
            }
            set
            {
                _sub_info = value;
            }
        }

        public List<VFDrawText> list_water_text
        {
            get
            {
                return _list_water_text;
            }
            set
            {
                _list_water_text = value;
            }
        }
        public string warter_img_path
        {
            get
            {
                return this._warter_img_path;
            }
            set
            {
                this._warter_img_path = value;
            }
        }
        public Rectangle Water_rect
        {
            get
            {
                return _water_rect;
            }
            set
            {
                _water_rect = value;
            }
        }
        /// <summary>
        /// Defaults to 1 and accepts any value, zero and negatives included.
        /// </summary>
        public double pts_rate
        {
            get { return _pts_rate; }
            set { _pts_rate = value; }
        }
        public int loop
        {
            get { return _loop; }
            set
            {
                // Negative counts are dropped without error and the earlier value kept, so setting
                // -1 after 3 leaves 3; 0 is accepted.
                if (value < 0)
                    return;
                _loop = value;
            }
        }
        /// <summary>
        /// 转换时是在缩小视频图像区域以适合原始分辨率还是在放大图像区域以适合原始分辨率，
        /// 取决于该值，如果istrim为true，则是在缩小，反之在放大
        /// </summary>
        public bool istrim
        {
            get { return _istrim; }
            set { _istrim = value; }
        }
        /// <summary>
        /// 视频音轨
        /// </summary>
        public int video_stream
        {
            get { return _video_stream; }
            set { _video_stream = value; }
        }
        /// <summary>
        /// 是否是外挂字幕
        /// </summary>
        public bool external_subtitle
        {
            get { return _external_subtitle; }
            set { _external_subtitle = value; }
        }
        /// <summary>
        /// 音轨 
        /// </summary>
        public int audio_stream
        {
            get { return _audio_stream; }
            set { _audio_stream = value; }
        }

        public long adelay
        {
            get { return _adelay; }
            set { _adelay = value; }
        }
        /// <summary>
        /// 画质值
        /// </summary>
        public double qscale
        {
            get { return _qscale; }
            set { _qscale = value; }
        }

        /// <summary>
        /// 字幕音轨
        /// </summary>
        public int subtitle_stream
        {
            get { return _subtitle_stream; }
            set { _subtitle_stream = value; }
        }

        /// <summary>
        /// 输入文件字幕单轨列表
        /// </summary>
        public List<StreamInfo> subList
        {
            get { return _subList; }
            set { _subList = value; }
        }

        /// <summary>
        /// 输入文件音频单轨列表
        /// </summary>
        public List<StreamInfo> audioList
        {
            get { return _audioList; }
            set { _audioList = value; }
        }

        /// <summary>
        /// 输入外部文件属性
        /// </summary>
        public ExternalAudioInfo external_audioinfo
        {
            get { return _external_audioinfo; }
            set { _external_audioinfo = value; }
        }
        /// <summary>
        /// 输入文件视频信息
        /// </summary>
        public StreamInfo video_info
        {
            get { return _video_info; }
            set { _video_info = value; }
        }

        /// <summary>
        /// 更改视频开关
        /// </summary>
        public bool change
        {
            get { return _change; }
            set { _change = value; }
        }
        /// <summary>
        /// 截图开关，只要转换视频
        /// </summary>
        public bool capture
        {
            get { return _capture; }
            set { _capture = value; }
        }
        public bool contact_files
        {
            get { return _contact_files; }
            set { _contact_files = value; }
        }

        public bool contact_videoandaudio
        {
            get { return _contact_videoandaudio; }
            set { _contact_videoandaudio = value; }
        }

        public ConcatType concat_type
        {
            get { return _concat_type; }
            set { _concat_type = value; }
        }
        #endregion

        /// <summary>
        /// Info3D.VideoTo3DParam reads depth from this object, so it must be assigned before
        /// building 3D filters.
        /// </summary>
        public Info3D info_3D
        {
            get { return _info_3D; }
            set { _info_3D = value; }
        }

        public InfoImagesToVideo info_ImagesToVideo
        {
            get { return _info_ImagesToVideo; }
            set { _info_ImagesToVideo = value; }
        }
    }
    /// <summary>
    /// Serializable so it can be carried inside a serialized task through external_audioinfo; both
    /// members are public fields that start as null and 0.
    /// </summary>
    [Serializable]
    public class ExternalAudioInfo
    {
        public string audio_path;           //文件路径
        public long duration;               //时长，单位:毫秒
    }
}
