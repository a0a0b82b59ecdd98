/*
 * Plain payloads: progress as current time, total duration and task state, plus a separate error
 * message.
 */
namespace FFMpegVideoConvert
{
    public class EventData
    {
        public double currentTime = 0;
        public double duration = 0;
        public Taskstate taskstate = Taskstate.TASK_PROCESS;
    }
    public class ErrorData
    {
        public string error;
    }
}
