/*
 * Declares the video quality levels, from 3D down to LD, and the streaming protocols a video
 * source can be reached by.
 */
namespace Zenvitor.Net.Video
{
    public enum enumVideoQuality
    {
        Quality_3D,
        Quality_4K,
        Quality_HD,
        Quality_SD,
        Quality_LD
    } 
    
        
    public enum enumProtocolType
    {
        Protocol_HTTP,
        Protocol_RTMP,
        Protocol_HLS_M3U8,
        Protocol_HDS_F4M,
        Protocol_RTSP,
        Protocol_MMS,
        Protocol_SILVERLIGHT
    }
}
