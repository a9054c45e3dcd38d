using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;

namespace SydaLor
{
    /// <summary>
    /// 渲染实证探针：窗口显示时截一次屏，隐藏后再截一次，两张图差异够大才算"真的画到了屏幕上"。
    /// 挂到壁纸层后窗口句柄在、可见标志也在，却可能根本没被合成出来——只有像素能作证。
    /// </summary>
    internal static class RenderProbe
    {
        /// <summary>Percentage of differing sampled pixels at or above which the window counts as rendered.</summary>
        private const double Threshold = 5.0;

        /// <summary>Per-channel difference (0..255) that still counts as the same pixel.</summary>
        private const int Tolerance = 16;

        /// <summary>Every Step-th pixel of every Step-th row is compared.</summary>
        private const int Step = 2;

        /// <summary>DWM needs this long to recompose the desktop after the window is hidden.</summary>
        private const int RecomposeMs = 400;

        /// <summary>
        /// Captures the window's physical screen rectangle while shown, hides the window, waits for
        /// DWM to recompose, captures again and shows the window again without activating it (only
        /// if it was visible before). Returns the percentage of sampled pixels that differ between
        /// the two captures; <paramref name="rendered"/> is set when it is at least 5 %. Blocks the
        /// calling thread for about 0.4 s. The captures are saved as PNG when paths are given.
        /// An empty or unreadable rectangle, or any failure, returns 0 with rendered false.
        /// </summary>
        public static double Measure(IntPtr hwnd, out bool rendered, string shownPngPath = null, string hiddenPngPath = null)
        {
            rendered = false;
            try
            {
                if (hwnd == IntPtr.Zero || !NativeMethods.GetWindowRect(hwnd, out var rc))
                {
                    Log.Warn("渲染探针：读不到窗口矩形 hwnd=0x" + hwnd.ToInt64().ToString("X"));
                    return 0;
                }
                int w = rc.Right - rc.Left, h = rc.Bottom - rc.Top;
                if (w <= 0 || h <= 0)
                {
                    Log.Warn("渲染探针：窗口矩形为空 " + w + "x" + h);
                    return 0;
                }

                bool wasVisible = NativeMethods.IsWindowVisible(hwnd);
                using (var shown = Capture(rc, w, h))
                {
                    Bitmap hidden;
                    NativeMethods.ShowWindow(hwnd, NativeMethods.SW_HIDE);
                    try
                    {
                        Thread.Sleep(RecomposeMs);
                        hidden = Capture(rc, w, h);
                    }
                    finally
                    {
                        // Only a window that was shown is shown again, so probing a hidden
                        // window never reveals it.
                        if (wasVisible) NativeMethods.ShowWindow(hwnd, NativeMethods.SW_SHOWNA);
                    }

                    using (hidden)
                    {
                        SavePng(shown, shownPngPath);
                        SavePng(hidden, hiddenPngPath);
                        double pct = DiffPercent(shown, hidden);
                        rendered = pct >= Threshold;
                        Log.Info($"渲染探针：矩形=({rc.Left},{rc.Top}) {w}x{h} 原可见={wasVisible} 差异率={pct:F2}% 判定={(rendered ? "已渲染" : "未渲染")}");
                        return pct;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("渲染探针异常", ex);
                rendered = false;
                return 0;
            }
        }

        private static Bitmap Capture(NativeMethods.RECT rc, int w, int h)
        {
            var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
            try
            {
                using (var g = Graphics.FromImage(bmp))
                {
                    g.CopyFromScreen(rc.Left, rc.Top, 0, 0, new Size(w, h), CopyPixelOperation.SourceCopy);
                }
                return bmp;
            }
            catch
            {
                bmp.Dispose();
                throw;
            }
        }

        /// <summary>Percentage of sampled pixels whose R, G or B differs by more than the tolerance.</summary>
        private static double DiffPercent(Bitmap a, Bitmap b)
        {
            var rect = new Rectangle(0, 0, a.Width, a.Height);
            BitmapData da = a.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                BitmapData db = b.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    int rowBytes = a.Width * 4;
                    byte[] ra = new byte[rowBytes], rb = new byte[rowBytes];
                    long total = 0, diff = 0;
                    for (int y = 0; y < a.Height; y += Step)
                    {
                        Marshal.Copy(IntPtr.Add(da.Scan0, y * da.Stride), ra, 0, rowBytes);
                        Marshal.Copy(IntPtr.Add(db.Scan0, y * db.Stride), rb, 0, rowBytes);
                        for (int x = 0; x < a.Width; x += Step)
                        {
                            // Format32bppArgb is B, G, R, A in memory; alpha is not compared.
                            int o = x * 4;
                            total++;
                            if (Math.Abs(ra[o] - rb[o]) > Tolerance
                                || Math.Abs(ra[o + 1] - rb[o + 1]) > Tolerance
                                || Math.Abs(ra[o + 2] - rb[o + 2]) > Tolerance)
                                diff++;
                        }
                    }
                    return total == 0 ? 0 : diff * 100.0 / total;
                }
                finally { b.UnlockBits(db); }
            }
            finally { a.UnlockBits(da); }
        }

        private static void SavePng(Bitmap bmp, string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            try { bmp.Save(path, ImageFormat.Png); }
            catch (Exception ex) { Log.Warn("渲染探针截图保存失败 " + path + "：" + ex.Message); }
        }
    }
}
