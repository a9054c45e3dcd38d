/*
 * Captures the desktop image behind a window so a translucent shell can draw a glass look over it.
 * CaptureBehindAsync finds overlapping top-level windows with CollectCoveringWindows, hides them
 * and the target, and waits for the screen to repaint. It then copies the window rectangle from
 * the screen and shows the windows again in a finally block. From the one bitmap it builds a JPEG
 * data URL, a blurred JPEG data URL and an average luminance. Failures return a Result with
 * DataUrl null and a reason in Diag instead of throwing.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;

namespace SydaLor
{
    /// <summary>
    /// 窗口磨砂
    /// ---------------------------------------------------------------------------
    /// 抓取窗口背后的桌面画面，供半透明着色壳做玻璃效果。
    /// 抓取前对本窗及遮挡它的窗口主动 ShowWindow(SW_HIDE)，截屏后再恢复——
    /// 只藏可视对象时窗口仍存在，CopyFromScreen 会把它一起抓进去。
    /// </summary>
    internal static class WallSnapshot
    {
        /// <summary>
        /// Diag starts empty and Lum starts at -1, which means no luminance was measured.
        /// BlurDataUrl stays null when blurring fails, while DataUrl can still be set.
        /// </summary>
        public sealed class Result
        {
            public string DataUrl;
            public int Width;
            public int Height;
            public string BlurDataUrl;
            public string Diag = "";
            public double Lum = -1;
        }

        /// <summary>把若干 HWND ShowWindow(SW_HIDE) 后稍等合成，再 CopyFromScreen 抓走并恢复。
        /// 失败时 DataUrl 为空，Diag 写诊断信息。</summary>
        public static async Task<Result> CaptureBehindAsync(IntPtr hwnd)
        {
            var res = new Result();
            var covered = new System.Collections.Generic.List<IntPtr>();
            try
            {
                NativeMethods.RECT rc;
                if (!NativeMethods.GetWindowRect(hwnd, out rc)) { res.Diag = "GetWindowRect 失败"; return res; }
                int w = rc.Right - rc.Left, h = rc.Bottom - rc.Top;
                // Width and Height are filled in before validation, so a rejected size still
                // reports the measured values.
                res.Width = w; res.Height = h;
                // Sizes up to 8000 pixels per side are accepted; a zero or negative size means the
                // window rectangle is empty or inverted.
                if (w <= 0 || h <= 0 || w > 8000 || h > 8000) { res.Diag = "矩形异常 " + w + "x" + h; return res; }

                CollectCoveringWindows(hwnd, rc, covered);
                // Hidden windows stop being drawn, so CopyFromScreen sees what lies beneath them.
                // Every window hidden here is in covered, which the finally and catch blocks use
                // to restore them.
                foreach (IntPtr o in covered) NativeMethods.ShowWindow(o, NativeMethods.SW_HIDE);
                NativeMethods.ShowWindow(hwnd, NativeMethods.SW_HIDE);
                try
                {
                    // The 480 ms pause gives the desktop time to repaint without the hidden
                    // windows before the copy.
                    await Task.Delay(480);
                    using (var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb))
                    {
                        using (Graphics g = Graphics.FromImage(bmp))
                        {
                            g.CopyFromScreen(rc.Left, rc.Top, 0, 0, new Size(w, h));
                        }
                        res.Lum = AverageLuminance(bmp);
                        ImageCodecInfo jpg = null;
                        foreach (ImageCodecInfo ci in ImageCodecInfo.GetImageEncoders())
                            if (ci.FormatID == ImageFormat.Jpeg.Guid) { jpg = ci; break; }
                        // 预先生成模糊版：先缩到 1/6 尺寸再放大回原尺寸，得到近似高斯模糊的效果。
                        try
                        {
                            // For example, a 1200x600 capture shrinks to 200x100 and is stretched
                            // back to 1200x600, so each small pixel spreads over about a 6x6
                            // block. The floor of 8 keeps narrow captures from shrinking to a zero
                            // size.
                            int lw = Math.Max(8, bmp.Width / 6), lh = Math.Max(8, bmp.Height / 6);
                            using (Bitmap small = new Bitmap(lw, lh))
                            {
                                using (Graphics g = Graphics.FromImage(small))
                                {
                                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                                    g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                    g.DrawImage(bmp, 0, 0, lw, lh);
                                }
                                using (Bitmap full = new Bitmap(bmp.Width, bmp.Height))
                                {
                                    using (Graphics g = Graphics.FromImage(full))
                                    {
                                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                                        g.DrawImage(small, 0, 0, bmp.Width, bmp.Height);
                                    }
                                    using (MemoryStream ms = new MemoryStream())
                                    {
                                        // The explicit JPEG encoder lets a quality of 70 be set
                                        // for the blurred image; without it, Save uses the default
                                        // JPEG settings.
                                        if (jpg != null)
                                        {
                                            using (EncoderParameters ep = new EncoderParameters(1))
                                            {
                                                ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 70L);
                                                full.Save(ms, jpg, ep);
                                            }
                                        }
                                        else full.Save(ms, ImageFormat.Jpeg);
                                        res.BlurDataUrl = "data:image/jpeg;base64," + Convert.ToBase64String(ms.ToArray());
                                    }
                                }
                            }
                        }
                        catch (Exception bx) { Log.Warn("壁纸预模糊失败（玻璃将退回 backdrop-filter）：" + bx.Message); }
                        // The sharp image is encoded at quality 78, against 70 for the blurred
                        // copy.
                        using (MemoryStream ms = new MemoryStream())
                        {
                            if (jpg != null)
                            {
                                using (EncoderParameters ep = new EncoderParameters(1))
                                {
                                    ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 78L);
                                    bmp.Save(ms, jpg, ep);
                                }
                            }
                            else bmp.Save(ms, ImageFormat.Jpeg);
                            string b64 = Convert.ToBase64String(ms.ToArray());
                            res.Diag = w + "x" + h + " jpg=" + (b64.Length / 1024) + "KB 遮挡窗口=" + covered.Count + " 亮度=" + res.Lum.ToString("0.##");
                            res.DataUrl = "data:image/jpeg;base64," + b64;
                            return res;
                        }
                    }
                }
                finally
                {
                    // SW_SHOWNA shows each window again without activating it, so capturing does
                    // not move focus; the target is restored before the others.
                    NativeMethods.ShowWindow(hwnd, NativeMethods.SW_SHOWNA);
                    foreach (IntPtr o in covered) NativeMethods.ShowWindow(o, NativeMethods.SW_SHOWNA);
                }
            }
            catch (Exception ex)
            {
                // This block is reached when anything throws, even before hiding. Showing covered
                // windows again repeats the finally block's work when it has already run, and any
                // error here is ignored.
                try { foreach (IntPtr o in covered) NativeMethods.ShowWindow(o, NativeMethods.SW_SHOWNA); }
                catch { }
                res.Diag = "异常 " + ex.Message;
                return res;
            }
        }

        /// <summary>
        /// 区域平均亮度（ITU-R BT.709 加权、稀疏采样）。取值 0..1，读不到返回 -1。
        /// </summary>
        private static double AverageLuminance(Bitmap bmp)
        {
            try
            {
                BitmapData data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                    ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    long sum = 0; int n = 0;
                    // Every sixth row and every sixth column is sampled, which is about 1 pixel in
                    // 36.
                    int step = 6;
                    // Rows are copied one at a time through Stride, whose absolute value is the
                    // row length in bytes including padding.
                    int rowBytes = Math.Abs(data.Stride);
                    byte[] row = new byte[rowBytes];
                    for (int y = 0; y < bmp.Height; y += step)
                    {
                        Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, rowBytes);
                        for (int x = 0; x < bmp.Width; x += step)
                        {
                            // In 32bppArgb memory each pixel is four bytes in the order blue,
                            // green, red, alpha, and alpha is ignored.
                            int o = x * 4;
                            int b = row[o], gc = row[o + 1], r = row[o + 2];
                            // The weights add up to 10000, so one sample's value is at most 255 *
                            // 10000.
                            sum += (long)(r * 2126 + gc * 7152 + b * 722);
                            n++;
                        }
                    }
                    if (n == 0) return -1;
                    // Dividing by 2550000 maps the result to 0..1: a white sample gives 2550000 /
                    // 2550000 = 1, and mid grey 128 gives 1280000 / 2550000 ≈ 0.50.
                    double lum = (double)sum / n / 2550000.0;
                    return lum < 0 ? -1 : Math.Min(1, lum);
                }
                finally { bmp.UnlockBits(data); }
            }
            catch { return -1; }
        }

        private static void CollectCoveringWindows(IntPtr self, NativeMethods.RECT rc, System.Collections.Generic.List<IntPtr> result)
        {
            try
            {
                // The root ancestor is skipped too, so a child handle passed as self does not hide
                // its own top-level window.
                IntPtr selfRoot = NativeMethods.GetAncestor(self, NativeMethods.GA_ROOT);
                // EnumWindows visits every top-level window and the callback always returns true.
                // Every window that passes the filters and overlaps is therefore collected,
                // whether it lies above or below self in z-order.
                NativeMethods.EnumWindows(delegate(IntPtr wh, IntPtr lp)
                {
                    try
                    {
                        if (wh == self || wh == selfRoot) return true;
                        if (!NativeMethods.IsWindowVisible(wh)) return true;
                        if (NativeMethods.IsIconic(wh)) return true;
                        StringBuilder sb = new StringBuilder(64);
                        if (NativeMethods.GetClassName(wh, sb, 64))
                        {
                            string cls = sb.ToString();
                            if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd") return true;
                        }
                        int cloaked = 0;
                        // Cloaked windows are not drawn, so they are skipped; a failing DWM query
                        // leaves the window in the candidate list.
                        if (NativeMethods.DwmGetWindowAttribute(wh, NativeMethods.DWMWA_CLOAKED, out cloaked, 4) == 0 && cloaked != 0) return true;
                        // Tool windows are skipped and stay visible during the capture.
                        if ((NativeMethods.GetWindowLong(wh, NativeMethods.GWL_EXSTYLE) & NativeMethods.WS_EX_TOOLWINDOW) != 0) return true;
                        NativeMethods.RECT wr;
                        if (!NativeMethods.GetWindowRect(wh, out wr)) return true;
                        // Edges that only touch do not count: with rc running from 0 to 100, a
                        // window starting at Left 100 fails Left < Right.
                        bool overlap = wr.Left < rc.Right && wr.Right > rc.Left &&
                                        wr.Top < rc.Bottom && wr.Bottom > rc.Top;
                        if (overlap)
                        {
                            result.Add(wh);
                            StringBuilder sbc = new StringBuilder(64);
                            NativeMethods.GetClassName(wh, sbc, 64);
                            uint diagPid2;
                            NativeMethods.GetWindowThreadProcessId(wh, out diagPid2);
                            string diagExtra = "";
                            // 工具窗口(EX 0x80)的遮挡也要记下，便于排查残留矩形。
                            int diagEx = NativeMethods.GetWindowLong(wh, NativeMethods.GWL_EXSTYLE);
                            if ((diagEx & NativeMethods.WS_EX_TOOLWINDOW) != 0) diagExtra = " [工具窗-未隐藏]";
                            Log.Info(string.Format("遮挡窗口: 类名={0} pid={1} rect=({2},{3})-({4},{5}) ex=0x{6:X}{7}",
                                sbc, diagPid2, wr.Left, wr.Top, wr.Right, wr.Bottom, (uint)diagEx, diagExtra));
                        }
                        return true;
                    }
                    catch { return true; }
                }, IntPtr.Zero);
            }
            catch (Exception ex) { Log.Warn("CollectCoveringWindows 异常：" + ex.Message); }
        }

    }
}
