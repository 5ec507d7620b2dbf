using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using CalviNex.Logger.Engine;
using UI.ViewKit;
using WinFormsIcon = System.Drawing.Icon;

namespace CalviNex.Logger.Services
{
    /// <summary>
    /// The ICO at the exe tells the user what the program is, not whether the logger is doing anything. These mark the same icon with the status colour, the same dot the header uses, so the tray matches the window.
    /// </summary>
    internal sealed class TrayIcons : IDisposable
    {
        const string IconUri = "pack://application:,,,/ZaltevexLogger.ico";

        readonly WinFormsIcon _plain;
        readonly WinFormsIcon _ok;
        readonly WinFormsIcon _busy;
        readonly WinFormsIcon _error;

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool DestroyIcon(IntPtr handle);

        public TrayIcons()
        {
            int size = System.Windows.Forms.SystemInformation.SmallIconSize.Width;
            byte[] data;
            using (Stream s = Application.GetResourceStream(new Uri(IconUri)).Stream)
            using (var ms = new MemoryStream())
            {
                // Copied to a byte array because Frame reads the ICO directory by byte offset.
                s.CopyTo(ms);
                data = ms.ToArray();
            }
            // The one the file itself names is 32x32 and would be squeezed down, so ask for the size the tray shows instead.
            using (Bitmap app = Frame(data, size))
            {
                _plain = Make(app, size, Color.Empty);
                _ok = Make(app, size, Gdi(StatusPalette.Ok));
                _busy = Make(app, size, Gdi(StatusPalette.Busy));
                _error = Make(app, size, Gdi(StatusPalette.Error));
            }
        }

        static Color Gdi(System.Windows.Media.Color c)
        {
            return Color.FromArgb(c.A, c.R, c.G, c.B);
        }

        public WinFormsIcon For(LoggerState state, bool active)
        {
            switch (state)
            {
                case LoggerState.Running:
                    return _ok;
                case LoggerState.Reconnecting:
                case LoggerState.Faulted:
                    return _error;
                case LoggerState.Stopped:
                    // Stopped shows the plain icon only when active is false.
                    return active ? _busy : _plain;
                default:
                    // Connecting and the two transitions, Starting and Stopping.
                    return _busy;
            }
        }

        public void Dispose()
        {
            foreach (WinFormsIcon i in new[] { _plain, _ok, _busy, _error })
            {
                if (i != null)
                {
                    i.Dispose();
                }
            }
        }

        /// <summary>
        /// Picks the smallest frame that is at least the given size, or the largest one when none is. PNG frames are read as they are stored.
        /// </summary>
        static Bitmap Frame(byte[] ico, int size)
        {
            // ICO layout: image count at byte 4, 16-byte directory entries from byte 6, width in
            // each entry's first byte, where 0 means 256.
            int count = BitConverter.ToUInt16(ico, 4);
            int best = -1;
            int bestSz = 0;
            for (int i = 0; i < count; i++)
            {
                int w = ico[6 + 16 * i];
                if (w == 0)
                {
                    w = 256;
                }
                // Example with frames of 16, 32 and 48: a size of 20 picks 32, a size of 64 picks
                // 48.
                if (best < 0 || (w >= size ? (bestSz < size || w < bestSz) : w > bestSz))
                {
                    best = i;
                    bestSz = w;
                }
            }
            // Bytes 8 and 12 of the entry hold the image's length and its offset in the file.
            int len = BitConverter.ToInt32(ico, 6 + 16 * best + 8);
            int off = BitConverter.ToInt32(ico, 6 + 16 * best + 12);
            // 0x89 0x50 begins the PNG signature.
            if (ico[off] == 0x89 && ico[off + 1] == 0x50)
            {
                // The stream is not disposed, because GDI+ needs it open for as long as the Bitmap
                // lives.
                return new Bitmap(new MemoryStream(ico, off, len));
            }
            // BMP frames go through Icon, asked for the chosen size so it picks that frame.
            using (var f = new WinFormsIcon(new MemoryStream(ico), bestSz, bestSz))
            {
                return f.ToBitmap();
            }
        }

        /// <summary>
        /// Draws the icon at the tray size and, unless the colour is empty, a status dot with a white halo in the bottom right corner.
        /// </summary>
        static WinFormsIcon Make(Bitmap app, int size, Color dot)
        {
            using (var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    g.DrawImage(app, new Rectangle(0, 0, size, size));

                    if (!dot.IsEmpty)
                    {
                        // Half the icon: at 16 px the halo is 8 px from (7.5, 7.5) and the dot 5
                        // px from (9, 9).
                        float d = size * 0.5f;
                        float x = size - d;
                        float y = size - d;
                        using (var halo = new SolidBrush(Color.White))
                        {
                            g.FillEllipse(halo, x - 0.5f, y - 0.5f, d, d);
                        }
                        using (var b = new SolidBrush(dot))
                        {
                            g.FillEllipse(b, x + 1f, y + 1f, d - 3f, d - 3f);
                        }
                    }
                }
                // FromHandle does not own the handle, so the clone is kept and the handle
                // destroyed; otherwise each icon would leak one.
                IntPtr h = bmp.GetHicon();
                using (var tmp = WinFormsIcon.FromHandle(h))
                {
                    var result = (WinFormsIcon)tmp.Clone();
                    DestroyIcon(h);
                    return result;
                }
            }
        }
    }
}
