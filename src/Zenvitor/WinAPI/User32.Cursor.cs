using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Zenvitor.WinAPI
{
    /// <summary>
    /// user32.dll cursor creation.
    /// </summary>
    public static partial class User32
    {
        /// <summary>
        /// Off Windows: the cursors made by CreateIconIndirect, kept so their handles stay valid.
        /// </summary>
        private static readonly List<Cursor> createdCursors = new List<Cursor>();

        [DllImport("user32.dll", EntryPoint = "CreateIconIndirect", SetLastError = true)]
        private static extern IntPtr NativeCreateIconIndirect(ref IconInfo piconinfo);

        /// <summary>
        /// An icon or cursor (fIcon false: with the hotspot) made from the colour and mask bitmaps;
        /// the handle can be given to <c>new Cursor(IntPtr)</c>. Off Windows the colour bitmap (a
        /// 32-bpp ARGB image) is written as a .cur with the hotspot and loaded as a cursor; its alpha
        /// gives the transparency, so the mask is not needed.
        /// </summary>
        public static IntPtr CreateIconIndirect(ref IconInfo piconinfo)
        {
            if (Win32.IsWindows)
            {
                return NativeCreateIconIndirect(ref piconinfo);
            }
            using (Bitmap color = Bitmap.FromHbitmap(piconinfo.hbmColor))
            using (MemoryStream cur = new MemoryStream())
            {
                WriteCursorFile(cur, color, piconinfo.fIcon ? new Point(color.Width / 2, color.Height / 2) : new Point(piconinfo.xHotspot, piconinfo.yHotspot));
                cur.Position = 0;
                Cursor cursor = new Cursor(cur);
                createdCursors.Add(cursor);
                return cursor.Handle;
            }
        }

        /// <summary>
        /// Writes the image as a one-image 32-bpp .cur file (ICONDIR, ICONDIRENTRY, DIB with an
        /// AND mask that is set where the image is transparent).
        /// </summary>
        private static void WriteCursorFile(Stream stream, Bitmap image, Point hotspot)
        {
            int w = image.Width, h = image.Height;
            int maskStride = ((w + 31) / 32) * 4;
            int dataSize = 40 + w * h * 4 + maskStride * h;
            BinaryWriter writer = new BinaryWriter(stream);
            // ICONDIR: reserved, type 2 (cursor), one image.
            writer.Write((ushort)0);
            writer.Write((ushort)2);
            writer.Write((ushort)1);
            // ICONDIRENTRY: size (0 means 256), colours, reserved, hotspot, data size and offset.
            writer.Write((byte)(w >= 256 ? 0 : w));
            writer.Write((byte)(h >= 256 ? 0 : h));
            writer.Write((byte)0);
            writer.Write((byte)0);
            writer.Write((ushort)hotspot.X);
            writer.Write((ushort)hotspot.Y);
            writer.Write(dataSize);
            writer.Write(6 + 16);
            // BITMAPINFOHEADER: the height counts the colour and the mask rows.
            writer.Write(40);
            writer.Write(w);
            writer.Write(h * 2);
            writer.Write((ushort)1);
            writer.Write((ushort)32);
            writer.Write(0);
            writer.Write(w * h * 4 + maskStride * h);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            writer.Write(0);
            byte[] mask = new byte[maskStride * h];
            for (int y = h - 1; y >= 0; --y)
            {
                for (int x = 0; x < w; ++x)
                {
                    Color c = image.GetPixel(x, y);
                    writer.Write(c.ToArgb());
                    if (c.A == 0)
                    {
                        mask[(h - 1 - y) * maskStride + x / 8] |= (byte)(0x80 >> (x % 8));
                    }
                }
            }
            writer.Write(mask);
            writer.Flush();
        }
    }
}
