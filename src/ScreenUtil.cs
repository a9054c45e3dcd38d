/*
 * Answers display-geometry questions from the WinForms Screen list: the primary and combined
 * bounds, the screen count, which screen a window or point belongs to, whether a window is nearly
 * screen-sized, and clipping to the combined area. Most members catch enumeration or Win32
 * failures and fall back, usually to the primary bounds. The primary bounds themselves fall back
 * to a fixed 1920x1080 at the origin. Window-based members read the window rectangle through
 * NativeMethods.GetWindowRect and pick a screen by overlap area rather than by the window's
 * origin.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SydaLor
{
    /// <summary>
    /// 多显示器工具（v1.5 通用型机制）
    /// 全仓库统一从这里拿「屏幕几何」，禁止再写死 SystemParameters.* 或单屏假设。
    /// 使用 WinForms 的 Screen 枚举。
    /// 任意屏数 / 任意排列 / 横竖混合 / 负坐标 均按通用算法工作。
    /// </summary>
    internal static class ScreenUtil
    {
        /// <summary>主屏矩形（所有不需要跟随其他机制的代码都应改用它）。</summary>
        public static Rectangle Primary
        {
            get
            {
                // This fixed size is what the rectangle fallbacks of Union, ForWindow, ForPoint
                // and BestScreenFor end up returning when the primary screen cannot be read.
                try { return Screen.PrimaryScreen.Bounds; }
                catch { return new Rectangle(0, 0, 1920, 1080); }
            }
        }

        /// <summary>所有显示器的总并集矩形（虚拟屏幕）。负坐标、错位排列均正确。</summary>
        public static Rectangle Union
        {
            get
            {
                try
                {
                    var screens = Screen.AllScreens;
                    // No screens falls back to Primary. A single screen is returned directly
                    // without entering the loop.
                    if (screens == null || screens.Length == 0) return Primary;
                    if (screens.Length == 1) return screens[0].Bounds;
                    Rectangle u = screens[0].Bounds;
                    for (int i = 1; i < screens.Length; i++)
                    {
                        var r = screens[i].Bounds;
                        int left = Math.Min(u.Left, r.Left);
                        int top = Math.Min(u.Top, r.Top);
                        int right = Math.Max(u.Right, r.Right);
                        int bottom = Math.Max(u.Bottom, r.Bottom);
                        // The result is a bounding box, not the exact covered area, so gaps
                        // between offset screens lie inside it. For (0,0,1920,1080) and
                        // (-1280,0,1280,1024), the result runs from (-1280,0) to (1920,1080),
                        // which is 3200x1080.
                        u = Rectangle.FromLTRB(left, top, right, bottom);
                    }
                    return u;
                }
                catch { return Primary; }
            }
        }

        /// <summary>显示器个数。</summary>
        public static int Count
        {
            get
            {
                // A null list and an exception both count as one screen, so IsMultiMonitor is
                // false in both cases.
                try { return Screen.AllScreens == null ? 1 : Screen.AllScreens.Length; }
                catch { return 1; }
            }
        }

        /// <summary>是否多屏。</summary>
        public static bool IsMultiMonitor => Count > 1;

        /// <summary>
        /// 该窗口当前所在的显示器矩形。
        /// 策略：取与窗口重叠面积最大的显示器。
        /// 窗口未显示或无句柄时回退主屏。
        /// </summary>
        public static Rectangle ForWindow(IntPtr hwnd)
        {
            // A zero handle skips the Win32 call. A failed GetWindowRect or a rectangle with no
            // width or height also ends at Primary.
            if (hwnd == IntPtr.Zero) return Primary;
            try
            {
                NativeMethods.RECT wr;
                if (NativeMethods.GetWindowRect(hwnd, out wr))
                {
                    var wrRect = Rectangle.FromLTRB(wr.Left, wr.Top, wr.Right, wr.Bottom);
                    if (wrRect.Width > 0 && wrRect.Height > 0)
                        return BestScreenFor(wrRect);
                }
            }
            catch { }
            return Primary;
        }

        /// <summary>任意坐标点落在哪块屏上（找不到则回退主屏）。</summary>
        public static Rectangle ForPoint(int x, int y)
        {
            try
            {
                // A null result or any exception falls back to the primary bounds.
                var s = Screen.FromPoint(new Point(x, y));
                if (s != null) return s.Bounds;
            }
            catch { }
            return Primary;
        }

        public static Rectangle ForPoint(Point p) => ForPoint(p.X, p.Y);

        // 取与矩形重叠面积最大的显示器；完全脱屏时取离中心最近的
        private static Rectangle BestScreenFor(Rectangle wr)
        {
            Screen[] screens;
            try { screens = Screen.AllScreens; }
            catch { return Primary; }
            if (screens == null || screens.Length == 0) return Primary;

            // Starting bestArea at -1 makes the first screen always accepted, with its center
            // distance recorded. Later screens replace it only with strictly larger overlap, so
            // equal overlaps keep the earlier screen. Example: an 800x600 window at (1800,0) over
            // two side-by-side 1920-wide screens overlaps 120x600 = 72000 on the left and 680x600
            // = 408000 on the right, so the right screen wins.
            Rectangle best = screens[0].Bounds;
            long bestArea = -1;
            double bestDist = double.MaxValue;
            foreach (var s in screens)
            {
                var sb = s.Bounds;
                var inter = Rectangle.Intersect(wr, sb);
                long area = (inter.Width > 0 && inter.Height > 0) ? (long)inter.Width * inter.Height : 0;
                if (area > bestArea)
                {
                    bestArea = area;
                    best = sb;
                    bestDist = CenterDistance(wr, sb);
                }
                else if (bestArea == 0 && area == 0)
                {
                    double d = CenterDistance(wr, sb);
                    if (d < bestDist) { bestDist = d; best = sb; }
                }
            }
            return best;
        }

        private static double CenterDistance(Rectangle a, Rectangle b)
        {
            // Half sizes are computed as doubles, so odd widths and heights are not rounded.
            double ax = a.Left + a.Width / 2.0, ay = a.Top + a.Height / 2.0;
            double bx = b.Left + b.Width / 2.0, by = b.Top + b.Height / 2.0;
            double dx = ax - bx, dy = ay - by;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// 判定某个窗口矩形是否「大到像一块屏」：
        /// 与某块屏的重叠面积 ≥ 该屏面积的 70% → 视为满屏。
        /// </summary>
        public static bool IsScreenSized(IntPtr hwnd)
        {
            NativeMethods.RECT wr;
            if (!NativeMethods.GetWindowRect(hwnd, out wr)) return false;
            // A failed call or a non-positive size returns false before any screen is enumerated.
            long w = wr.Right - wr.Left, h = wr.Bottom - wr.Top;
            if (w <= 0 || h <= 0) return false;

            // 通用版：依次比较与每块屏的重叠面积是否 ≥70%
            var wrRect = Rectangle.FromLTRB(wr.Left, wr.Top, wr.Right, wr.Bottom);
            try
            {
                var screens = Screen.AllScreens;
                if (screens != null)
                {
                    foreach (var s in screens)
                    {
                        var sb = s.Bounds;
                        if (sb.Width <= 0 || sb.Height <= 0) continue;
                        var inter = Rectangle.Intersect(wrRect, sb);
                        if (inter.Width <= 0 || inter.Height <= 0) continue;
                        // The fraction is of the screen's area, not the window's. On a 1920x1080
                        // screen (area 2073600), a 1600x1000 window fully inside gives about 0.77
                        // and counts, while 1600x900 gives about 0.69 and does not. The first
                        // screen reaching 0.70 returns true.
                        double frac = (double)inter.Width * inter.Height / ((double)sb.Width * sb.Height);
                        if (frac >= 0.70) return true;
                    }
                }
            }
            catch { }

            // 兜底：用虚拟总并集再判一次
            var u = Union;
            // This fallback compares against the whole union area. It also runs after an
            // enumeration exception, and with a single screen the union equals that screen, so it
            // repeats the earlier test.
            if (u.Width > 0 && u.Height > 0)
            {
                var inter = Rectangle.Intersect(wrRect, u);
                if (inter.Width > 0 && inter.Height > 0)
                {
                    double frac = (double)inter.Width * inter.Height / ((double)u.Width * u.Height);
                    if (frac >= 0.70) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 将矩形裁剪到全部显示器的总并集内（用于热区/点击判定，避免把屏幕外的点也算进热区）。
        /// 完全脱离全部屏幕时返回 Empty。
        /// </summary>
        public static Rectangle ClipToScreen(IntPtr hwnd, Rectangle wr)
        {
            // 收敛到总并集
            var u = Union;
            // The rectangle is cut to the combined bounding box, so parts lying in gaps between
            // screens can still remain in the result.
            var inter = Rectangle.Intersect(wr, u);
            if (inter.Width <= 0 || inter.Height <= 0) return Rectangle.Empty;
            return inter;
        }

        /// <summary>描述当前环境（用于诊断日志）。</summary>
        public static string Describe()
        {
            try
            {
                var screens = Screen.AllScreens;
                if (screens == null || screens.Length == 0) return "未知（无法枚举显示器）";
                var sb = new System.Collections.Generic.List<string>();
                for (int i = 0; i < screens.Length; i++)
                {
                    var s = screens[i];
                    var b = s.Bounds;
                    // The primary screen gets its own label and the others are numbered from 1 by
                    // enumeration index. With the primary first, the others appear as 2 and 3.
                    sb.Add((s.Primary ? "主屏:" : "屏" + (i + 1) + ":") + b.Width + "x" + b.Height + "@(" + b.Left + "," + b.Top + ")");
                }
                return string.Join("  ", sb);
            }
            catch (Exception e) { return "枚举异常：" + e.Message; }
        }
    }
}
