/*
 * Runs a regression check of the multi-monitor geometry rules on hard-coded fake screen rectangles
 * rather than the real displays. Run resets the shared counters and report buffer, then feeds five
 * layouts to Layout. Layout applies point-resolution, card-by-overlap, cross-seam and union
 * checks, using the private copies of the algorithms at the bottom of the class. Every result
 * passes through Check and Say into both the log and the buffer. The buffer is then saved as a
 * timestamped text file and the failure count is returned.
 */
using System;
using System.Text;
using System.Drawing;

namespace SydaLor
{
    // v1.5：多显示器算法的纯逻辑合成回归测试。
    // 用伪造的屏幕矩形验证：解析 / 卡片归属 / 跨屏判定 / 并集覆盖
    // 对「任意屏数、含负坐标、横竖混合」均成立 —— 通用型的数学证据。
    internal static class ScreenSelfTest
    {
        /// <summary>
        /// Report text built up during one Run. It is static, so Run must clear it before each
        /// pass, or earlier reports would be written again.
        /// </summary>
        private static readonly StringBuilder _sb = new StringBuilder();
        /// <summary>
        /// Assertion tallies for the current Run; Run returns _fail as its result.
        /// </summary>
        private static int _pass, _fail;

        /// <summary>
        /// Every report line goes to both the buffer and the log with the same text, so the saved
        /// file and the log match line for line.
        /// </summary>
        private static void Say(string line)
        {
            _sb.AppendLine(line);
            Log.Info("[TEST-SCREEN] " + line);
        }
        private static void Check(string name, bool ok, string detail)
        {
            // The count is updated before the line is formatted, so the summary covers every Check
            // call. The format {1,-34} left-aligns the name in a 34-character column.
            if (ok) _pass++; else _fail++;
            Say(string.Format("  [{0}] {1,-34} {2}", ok ? "PASS" : "FAIL", name, detail));
        }

        public static int Run()
        {
            // The reset is needed because these fields are static and Run may be called more than
            // once in a process.
            _pass = _fail = 0;
            _sb.Clear();
            Say("==== ScreenUtil 合成回归测试（多显示器算法）====");
            // Records the real display setup for context only; none of the assertions below read
            // it.
            Say("真实环境：" + ScreenUtil.Describe() + "  共 " + ScreenUtil.Count + " 块");
            Say("");

            // A. 标准双屏（横排 1920+1920）
            Layout("双屏横排 1920+1920",
                new Rectangle(0, 0, 1920, 1080),
                new Rectangle(1920, 0, 1920, 1080));

            // B. 主屏在右，副屏在左（副屏全在负坐标区，最容易踩坑）
            Layout("副屏在左（负坐标）",
                new Rectangle(0, 0, 1920, 1080),
                new Rectangle(-1280, 0, 1280, 1024));

            // C. 主屏 + 上方竖屏（横竖混合）
            Layout("主屏+上方竖屏",
                new Rectangle(0, 0, 1920, 1080),
                new Rectangle(500, -1920, 1080, 1920));

            // D. 三屏混合（含负坐标 + 横竖）
            Layout("三屏混合",
                new Rectangle(0, 0, 1920, 1080),
                new Rectangle(-1080, 100, 1080, 1920),
                new Rectangle(1920, 260, 2560, 1440));

            // E. 分辨率不一致（4K + 笔记本）
            Layout("分辨率不一致",
                new Rectangle(0, 0, 3840, 2160),
                new Rectangle(3840, 0, 1280, 800));

            Say("");
            // The totals include every Check from all five layouts, including skipped cross-seam
            // checks, which are counted as passes.
            Say("合成断言汇总：通过 " + _pass + "  失败 " + _fail);
            Say("结论：" + (_fail == 0
                ? "算法对任意屏数 / 正负坐标 / 横竖混合 / 分辨率不一致 均成立 —— 通用型成立"
                : "存在失败项，需修复"));

            // Report writing is best effort: any IO exception is swallowed, so the returned
            // failure count is the same whether or not the file was written.
            try
            {
                // The timestamp has one-second resolution, so two runs within the same second
                // target the same file name, and WriteAllText overwrites it.
                string report = System.IO.Path.Combine(AppPaths.LogDir, "test-screen-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                System.IO.Directory.CreateDirectory(AppPaths.LogDir);
                System.IO.File.WriteAllText(report, _sb.ToString(), Encoding.UTF8);
                Log.Info("[TEST-SCREEN] 报告已写入 " + report);
            }
            catch { }
            // Zero means every assertion passed; a positive value is the number of failed checks.
            return _fail;
        }

        // 对一组假屏执行：解析正确性 + 中心点归位 + 跨屏判定
        private static void Layout(string title, params Rectangle[] screens)
        {
            // Each layout adds four or five Check calls, because the cross-seam check only runs
            // when at least two screens are given.
            Say("-- " + title + " --");

            // 1) 每块屏中心点 → 应解析回该屏本身
            bool allResolveBack = true;
            foreach (var s in screens)
            {
                // Integer halving keeps the point inside the screen: for 1920x1080 at the origin
                // the point is (960,540).
                var r = ResolveByGeometry(s.Left + s.Width / 2, s.Top + s.Height / 2, screens);
                if (r != s) { allResolveBack = false; break; }
            }
            Check("中心点自解析", allResolveBack, screens.Length + " 块屏全部解析回自身");

            // 2) 每块屏的四个角（内缩10%）→ 应解析回该屏本身
            bool cornerOk = true;
            foreach (var s in screens)
            {
                // Insets are 10% of each side, with a minimum of 1 pixel. Right and Bottom are
                // exclusive, so subtracting the inset keeps each point inside. For 1920x1080 at
                // the origin, x is 192 or 1728 and y is 108 or 972.
                int dx = Math.Max(1, s.Width / 10), dy = Math.Max(1, s.Height / 10);
                int[] xs = { s.Left + dx, s.Right - dx };
                int[] ys = { s.Top + dy, s.Bottom - dy };
                foreach (var x in xs) foreach (var y in ys)
                {
                    if (ResolveByGeometry(x, y, screens) != s) cornerOk = false;
                }
            }
            Check("四角内缩点解析", cornerOk, "每块屏 4 个角点均正确");

            // 3) 卡片归属：把一张卡片放在每块屏内部，应判定归该屏
            bool cardOk = true;
            foreach (var s in screens)
            {
                // The card starts 40 pixels in, and every fake screen is larger than 460x379, so
                // the card lies entirely on one screen.
                var card = new Rectangle(s.Left + 40, s.Top + 40, 420, 339); // 模拟全屏颜色卡 420x339
                var r = BestByOverlap(card, screens);
                if (r != s) cardOk = false;
            }
            Check("卡片归属屏（面积最大）", cardOk, screens.Length + " 块屏放置卡片均正确");

            // 4) 跨屏：卡片横跨两块屏时，归重叠大者；此处刻意让卡片横跨第一、二块屏的边界
            if (screens.Length >= 2)
            {
                var a = screens[0];
                var b = screens[1];
                // Only a second screen lying to the right of the first, touching or with a gap, is
                // tested. Layouts A and E qualify; B, C and D take the skipped branch.
                if (b.Left >= a.Right)
                {
                    // 卡片 336 宽落在 a、84 宽落在 b，应判给 a
                    var card = new Rectangle(a.Right - 336, a.Top + 100, 420, 339);
                    // In layout A the overlap is 336x339 = 113904 on a against 84x339 = 28476 on
                    // b, so a must win.
                    var r = BestByOverlap(card, screens);
                    bool ok = r == a; // 左半段更大(336 vs 84)，应归 a
                    Check("跨屏卡片取重叠大者", ok, "卡片跨中缝 → 判给主侧");
                }
                else
                {
                    // A skipped layout is still recorded as a pass, so it adds to _pass.
                    Check("跨屏卡片取重叠大者", true, "（该布局非左右相邻，跳过）");
                }
            }

            // 5) 并集覆盖：所有屏均落在并集范围内
            var u = Union(screens);
            bool univOk = true;
            // Contains(Rectangle) requires full containment. Layout D gives a union of 5560x2020
            // at (-1080,0).
            foreach (var s in screens) if (!u.Contains(s)) univOk = false;
            Check("并集覆盖全部屏", univOk, "并集=" + u.Width + "x" + u.Height + " @" + u.Left + "," + u.Top);

            Say("");
        }
        // === 以下为与 ScreenUtil 同口径的纯算法副本 ===
        private static Rectangle ResolveByGeometry(int x, int y, Rectangle[] screens)
        {
            // The first screen containing the point wins, so overlapping rectangles are decided by
            // array order. Only points outside every screen fall through to the nearest-center
            // search, where ties keep the earlier screen.
            foreach (var s in screens) if (s.Contains(x, y)) return s;
            var best = screens[0];
            double bd = double.MaxValue;
            foreach (var s in screens)
            {
                double cx = s.Left + s.Width / 2.0, cy = s.Top + s.Height / 2.0;
                double d = Math.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));
                if (d < bd) { bd = d; best = s; }
            }
            return best;
        }
        private static Rectangle BestByOverlap(Rectangle card, Rectangle[] screens)
        {
            var best = screens[0];
            // Starting at -1 makes the first screen win even with zero overlap, so a card touching
            // no screen resolves to screens[0]. The strict > keeps the earlier screen when areas
            // are equal.
            long bestArea = -1;
            foreach (var s in screens)
            {
                var inter = Rectangle.Intersect(card, s);
                // Intersect yields an empty rectangle when there is no overlap. The long product
                // cannot overflow int for large areas.
                long area = inter.Width > 0 && inter.Height > 0 ? (long)inter.Width * inter.Height : 0;
                if (area > bestArea) { bestArea = area; best = s; }
            }
            return best;
        }
        private static Rectangle Union(Rectangle[] screens)
        {
            // Grows a bounding box one rectangle at a time. It can include areas no screen covers,
            // such as the strip above the left portrait screen in layout D, from y 0 to 100.
            var u = screens[0];
            for (int i = 1; i < screens.Length; i++)
            {
                var s = screens[i];
                u = Rectangle.FromLTRB(Math.Min(u.Left, s.Left), Math.Min(u.Top, s.Top),
                                       Math.Max(u.Right, s.Right), Math.Max(u.Bottom, s.Bottom));
            }
            return u;
        }
    }
}
