/*
 * Holds the settings of a text watermark and turns them into the option string of an FFmpeg
 * drawtext filter. Setters keep the old value when given one out of range. GetDrawText checks the
 * times, picks a position expression by move type, and appends the font, size, colour and escaped
 * text. The move helpers build x and y expressions that slide the text across the frame over the
 * move duration, starting at StartTime, and then hold it at X and Y.
 */
using System;
using Zenvitor.Infrastructure.Utility;

namespace FFMpegVideoConvert
{
    [Serializable]
    public class VFDrawText
    {
        private string _text;
        /// <summary>
        /// 水印文字
        /// </summary>
        public string Text
        {
            get { return _text; }
            set { _text = value; }
        }

        #region Position

        private int _x;
        private int _y;

        /// <summary>
        /// 水印文字X坐标起始位置
        /// </summary>
        public int X
        {
            get { return _x; }
            set
            {
                // Negative coordinates are ignored, so X and Y stay at or above 0.
                if (value >= 0)
                {
                    _x = value;
                }
            }
        }
        /// <summary>
        /// 水印文字Y坐标起始位置
        /// </summary>
        public int Y
        {
            get { return _y; }
            set
            {
                if (value >= 0)
                {
                    _y = value;
                }
            }
        }

        #endregion

        #region Font

        /// <summary>
        /// 水印文字的字体
        /// </summary>
        private string _font = System.Drawing.SystemFonts.DefaultFont.Name;
        /// <summary>
        /// 水印文字的字体
        /// </summary>
        public string Font
        {
            get { return _font; }
            set
            {
                // A null or empty font name keeps the current font, which starts as the system
                // default font's name.
                if (!string.IsNullOrEmpty(value))
                {
                    _font = value;
                }
            }
        }

        /// <summary>
        /// 水印文字的字体大小
        /// </summary>
        private float _fontsize = 12;
        /// <summary>
        /// 水印文字的字体大小
        /// </summary>
        public float FontSize
        {
            get { return _fontsize; }
            set 
            {
                // Sizes of 1 or below are ignored.
                if (value > 1)
                {
                    _fontsize = value;
                }
            }
        }

        #endregion

        /// <summary>
        /// 移动方式
        /// </summary>
        private DrawTextMoveType _movetype;
        /// <summary>
        /// 移动方式
        /// </summary>
        public DrawTextMoveType Movetype
        {
            get { return _movetype; }
            set { _movetype = value; }
        }

        /// <summary>
        /// 移动开始时间
        /// </summary>
        private double _startTime;
        /// <summary>
        /// 移动开始时间
        /// </summary>
        public double StartTime
        {
            get { return _startTime; }
            set
            {
                if (value >= 0)
                {
                    _startTime = value;
                }
            }
        }

        /// <summary>
        /// 移动结束时间
        /// </summary>
        private double _endTime;
        /// <summary>
        /// 移动结束时间
        /// </summary>
        public double EndTime
        {
            get { return _endTime; }
            set
            {
                // Negative times are ignored. An EndTime of 0 skips the order check in
                // GetDrawText.
                if (value >= 0)
                {
                    _endTime = value;
                }
            }
        }

        /// <summary>
        /// 移动的持续时间
        /// </summary>
        private double _moveDuration = 2;
        /// <summary>
        /// 移动的持续时间
        /// </summary>
        public double MoveDuration
        {
            get { return _moveDuration; }
            set
            {
                // Values of 1 or below are ignored, so the duration stays above 1 and starts at 2.
                if (value > 1)
                {
                    _moveDuration = value;
                }
            }
        }
        
        /// <summary>
        /// 字幕颜色
        /// </summary>
        private string _fontColor = "ffffffff"; 
        /// <summary>
        /// 字幕颜色
        /// </summary>
        public string FontColor
        {
            get { return _fontColor; }
            set
            {
               _fontColor = value;
            }
        }

        /// <summary>
        /// Returns the drawtext option string, "text=" when there is no text, or null after logging
        /// when the times are inconsistent.
        /// </summary>
        public string GetDrawText()
        {
            string filter = null;
            if (string.IsNullOrEmpty(_text))
            {
                filter += "text=";
                return filter;
            }
            double duration = _moveDuration;
            // The slide never outlasts the window from StartTime to EndTime: start 5, end 6 and
            // move duration 2 give a duration of 1. Without a later end time, the move duration is
            // used.
            if (_endTime > _startTime)
            {
                duration = Math.Min(_endTime - _startTime, _moveDuration);
            }
            // An end time above 0 but before the start is rejected, while an end time of 0 is not
            // checked against the start.
            if ((CommonClass.CompareDouble(_endTime, 0) > 0 && CommonClass.CompareDouble(_endTime, _startTime) < 0)
                || CommonClass.CompareDouble(duration, 0) <= 0)
            {
                Log.E(string.Format("drawtext time error:endtime={0},starttime={1},moveduration={2}", _endTime, _startTime,_moveDuration));
                return null;
            }
            string move = null;
            switch (_movetype)
            {
                case DrawTextMoveType.left:
                    move = LeftMove(duration);
                    break;
                case DrawTextMoveType.right:
                    move = RightMove(duration);
                    break;
                case DrawTextMoveType.up:
                    move = UpMove(duration);
                    break;
                case DrawTextMoveType.down:
                    move = DownMove(duration);
                    break;
                // Any other move type places the text statically at X and Y.
                default:
                    move = string.Format("x={0}:y={1}", _x, _y);
                    break;
            }
            // The invariant culture keeps a dot as the decimal separator inside the filter string.
            // _text is escaped by EscapeText and inserted between single quotes.
            filter += string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "font={0}:fontsize={1}:fontcolor_expr={2}:{3}:text='{4}'"
                , _font, _fontsize, _fontColor, move, EscapeText(_text));
            return filter;
        }

        /// <summary>
        /// Escapes text for the three levels it passes through, so drawtext draws it as typed:
        /// backslashes and percent signs for drawtext's own expansion, then backslashes, quotes
        /// and colons for the option value, then each quote is closed, escaped and reopened for
        /// the single quotes of the filter graph string. For example, a'b gives a\'\''b.
        /// </summary>
        private static string EscapeText(string text)
        {
            string value = text.Replace("\\", "\\\\").Replace("%", "\\%");
            value = value.Replace("\\", "\\\\").Replace("'", "\\'").Replace(":", "\\:");
            return value.Replace("'", "'\\''");
        }

        #region 移动效果

        /// <summary>
        /// x falls from w toward 0 over the duration and is then set to X: with duration 2 and
        /// StartTime 0, x is w/2 at t = 1 and X from t = 2. Commas carry a backslash because the
        /// filter graph uses them to separate filters.
        /// </summary>
        private string LeftMove(double duration){
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "x=if(gt(w-w/{0}*(t-{1})\\,0)\\,w-w/{0}*(t-{1})\\,{2}):y={3}", duration, _startTime, _x, _y);
        }

        /// <summary>
        /// x grows from 0 to w over the duration and is set to X once it passes w.
        /// </summary>
        private string RightMove(double duration){
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "x=if(gt(w/{0}*(t-{1})\\,w)\\,{2}\\,w/{0}*(t-{1})):y={3}", duration, _startTime, _x, _y);
        }

        /// <summary>
        /// y grows from 0 to h over the duration and is set to Y once it passes h.
        /// </summary>
        private string DownMove(double duration){
            return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "x={2}:y=if(gt(h/{0}*(t-{1})\\,h)\\,{3}\\,h/{0}*(t-{1}))", duration, _startTime, _x, _y);
        }

        /// <summary>
        /// y falls from h toward 0 over the duration and is set to Y once it is no longer above 0.
        /// </summary>
        private string UpMove(double duration){
          return string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "x={2}:y=if(gt(h-h/{0}*(t-{1})\\,0)\\,h-h/{0}*(t-{1})\\,{3})", duration, _startTime, _x, _y);  
        }

        #endregion
    }
}
