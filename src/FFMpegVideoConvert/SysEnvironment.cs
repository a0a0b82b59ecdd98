/*
 * Declares an empty SysEnvironment class with no members or behavior.
 */
namespace FFMpegVideoConvert
{
    class SysEnvironment
    {
    }
}
