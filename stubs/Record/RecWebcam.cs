// Stand-in for the webcam part of the native recording engine Zenvitor.Utils.Record: webcams are
// the /dev/video* devices, previewed through Debian's ffmpeg program (v4l2 input, raw frames).
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Zenvitor.Utils.Record
{
    /// <summary>
    /// The webcams of the engine; the list is null until <see cref="Rec.Init"/>.
    /// </summary>
    public static class RecWebcam
    {
        /// <summary>The webcams found, one for each /dev/videoN.</summary>
        public static WebCamDevice[] WebCamDevices { get; private set; }

        /// <summary>
        /// Fills the lists.
        /// </summary>
        internal static void Load()
        {
            string[] nodes = Directory.Exists("/dev") ? Directory.GetFiles("/dev", "video*") : new string[0];
            WebCamDevices = nodes
                .Select(n => Path.GetFileName(n).Substring(5))
                .Where(s => s.Length > 0 && s.All(char.IsDigit))
                .Select(s => new WebCamDevice(int.Parse(s)))
                .OrderBy(d => d.Index)
                .ToArray();
        }

        /// <summary>
        /// Empties the lists (back to null).
        /// </summary>
        internal static void Unload()
        {
            if (WebCamDevices != null)
            {
                foreach (WebCamDevice d in WebCamDevices)
                {
                    d.PreviewStop();
                }
            }
            WebCamDevices = null;
        }
    }

    /// <summary>
    /// A webcam, /dev/video&lt;Index&gt;; its preview delivers 320x240 frames.
    /// </summary>
    public class WebCamDevice
    {
        private const int FrameWidth = 320;
        private const int FrameHeight = 240;
        private Process preview;

        /// <summary>
        /// The webcam /dev/video&lt;index&gt;.
        /// </summary>
        public WebCamDevice(int index)
        {
            Index = index;
            string nameFile = "/sys/class/video4linux/video" + index + "/name";
            Name = File.Exists(nameFile) ? File.ReadAllText(nameFile).Trim() : "video" + index;
        }

        /// <summary>The N of /dev/videoN.</summary>
        public int Index { get; private set; }

        /// <summary>The device's name.</summary>
        public string Name { get; private set; }

        /// <summary>
        /// Raised on a worker thread with each new preview frame; the handler owns the bitmap.
        /// </summary>
        public event EventHandler<Bitmap> FrameReceived;

        /// <summary>
        /// Starts the preview; frames arrive through <see cref="FrameReceived"/>.
        /// </summary>
        public void PreviewStart()
        {
            if (preview != null)
            {
                return;
            }
            Process p = Process.Start(new ProcessStartInfo("ffmpeg", string.Format(
                "-hide_banner -loglevel error -f v4l2 -i /dev/video{0} -vf scale={1}:{2} -f rawvideo -pix_fmt bgr24 -",
                Index, FrameWidth, FrameHeight))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            });
            preview = p;
            new Thread(() => ReadFrames(p)) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Stops the preview.
        /// </summary>
        public void PreviewStop()
        {
            Process p = preview;
            preview = null;
            if (p == null)
            {
                return;
            }
            if (!p.HasExited)
            {
                p.Kill();
            }
            p.WaitForExit();
            p.Dispose();
        }

        private void ReadFrames(Process p)
        {
            byte[] frame = new byte[FrameWidth * FrameHeight * 3];
            Stream output = p.StandardOutput.BaseStream;
            while (true)
            {
                int got = 0;
                while (got < frame.Length)
                {
                    int n;
                    try
                    {
                        n = output.Read(frame, got, frame.Length - got);
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    if (n <= 0)
                    {
                        return;
                    }
                    got += n;
                }
                Bitmap bmp = new Bitmap(FrameWidth, FrameHeight, PixelFormat.Format24bppRgb);
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, FrameWidth, FrameHeight), ImageLockMode.WriteOnly, bmp.PixelFormat);
                for (int y = 0; y < FrameHeight; y++)
                {
                    Marshal.Copy(frame, y * FrameWidth * 3, data.Scan0 + y * data.Stride, FrameWidth * 3);
                }
                bmp.UnlockBits(data);
                EventHandler<Bitmap> handler = FrameReceived;
                if (handler != null)
                {
                    handler(this, bmp);
                }
                else
                {
                    bmp.Dispose();
                }
            }
        }
    }
}
