/*
 * Splits milliseconds into whole hours, minutes and seconds, and formats a second count as a clock
 * string, prefixed with a day count once it reaches a full day.
 */
namespace Zenvitor.ScreenRecorder
{
    public static class TimeProcessor
    {
        public static void MillisecondToHourMinSec(long millisecond, out long hour, out long minute, out long second)
        {
            // Integer division drops the sub-second part, so 3723999 ms becomes 3723 s, then 1 h,
            // 2 min, 3 s.
            long totalSec = millisecond / 1000;
            hour = totalSec / 3600;
            minute = (totalSec % 3600) / 60;
            second = totalSec - hour * 3600 - minute * 60;
        }

        public static string SecondToFormattedTime(int totoalSeconds)
        {
            if (totoalSeconds < 0)
            {
                return "";
            }
            // Days are removed first, so hours stay below 24; for example, 90061 becomes
            // "1.01:01:01".
            int day = totoalSeconds / (3600 * 24);
            totoalSeconds = totoalSeconds - (3600 * 24) * day;
            int hour = totoalSeconds / 3600;
            int minute = (totoalSeconds % 3600) / 60;
            int second = totoalSeconds - hour * 3600 - minute * 60;

            if (day > 0)
            {
                return string.Format("{0}.{1:d2}:{2:d2}:{3:d2}", day, hour, minute, second);
            }
            else
            {
                return string.Format("{0:d2}:{1:d2}:{2:d2}", hour, minute, second);
            }

        }

    }

}
