using System;
using System.Text;

namespace SydaLor
{
    // 品牌色回归（--test-brand）：卡片 CSS 由 AuthBridge 手写拼出，
    // 这里逐一核对每个实际用到的颜色角色都仍等于 Brand.cs 里的常量。
    internal static class BrandSelfTest
    {
        /// <summary>
        /// Shared across calls, so Run must clear it and the counters first or a second run would
        /// append to the previous report and totals.
        /// </summary>
        private static readonly StringBuilder _sb = new StringBuilder();
        private static int _pass, _fail;

        private static void Say(string line)
        {
            _sb.AppendLine(line);
            Log.Info("[TEST-BRAND] " + line);
        }
        private static void Check(string name, bool ok, string detail)
        {
            if (ok) _pass++; else _fail++;
            Say(string.Format("  [{0}] {1,-34} {2}", ok ? "PASS" : "FAIL", name, detail));
        }

        public static int Run()
        {
            // Reset before any check runs; the return value is the failure count of this run only.
            _pass = _fail = 0;
            _sb.Clear();
            Say("==== 品牌色回归测试（Brand.cs ↔ 卡片 CSS）====");
            Say("");

            // The dark rules are appended after the light ones, so a dark script carries both
            // sets; only the colours that dark adds are checked there. Both skins are checked
            // because each writes its own view-bar rules.
            foreach (var glass in new[] { false, true })
            {
                var skin = glass ? "玻璃" : "简约白";
                Say("-- CardSkinScript · " + skin + " · 浅色 --");
                var light = AuthBridge.CardSkinScript(null, 0.9, glass, 14, false);
                Has(light, "进行中橙 Orange", Brand.Orange);
                Has(light, "进行中橙 RGB OrangeRgb", Brand.OrangeRgb);
                Has(light, "渐变深端 OrangeDeep", Brand.OrangeDeep);
                Has(light, "进行中文字 OrangeText", Brand.OrangeText);
                Has(light, "格子浅底 RGB OrangeSoftRgb", Brand.OrangeSoftRgb);
                Has(light, "删除线红 StrikeRed", Brand.StrikeRed);
                Has(light, "已结束文字 EndedTextLight", Brand.EndedTextLight);
                Say("");

                Say("-- CardSkinScript · " + skin + " · 深色 --");
                var dark = AuthBridge.CardSkinScript(null, 0.9, glass, 14, true);
                Has(dark, "悬停橙 OrangeHover", Brand.OrangeHover);
                Has(dark, "删除线红（深底）StrikeRedLight", Brand.StrikeRedLight);
                Has(dark, "已结束文字 EndedTextDark", Brand.EndedTextDark);
                Say("");
            }

            Say("-- ViewSwitchBarScript --");
            Has(AuthBridge.ViewSwitchBarScript(), "选中按钮 Orange", Brand.Orange);
            Say("");

            Say("-- WeekGridScript --");
            var week = AuthBridge.WeekGridScript();
            Has(week, "此刻格子 Orange", Brand.Orange);
            Has(week, "此刻柔光 OrangeRgb", Brand.OrangeRgb);
            Has(week, "药丸浅底 OrangeSoftBg", Brand.OrangeSoftBg);
            Has(week, "药丸文字 OrangeSoftTx", Brand.OrangeSoftTx);

            Say("");
            Say("断言汇总：通过 " + _pass + "  失败 " + _fail);
            Say("结论：" + (_fail == 0
                ? "卡片 CSS 的品牌色与 Brand.cs 一致"
                : "存在失败项：AuthBridge 的 CSS 与 Brand.cs 不一致，需同步"));

            try
            {
                // The timestamp has one-second resolution, so two runs within the same second
                // write to the same file name and the later one overwrites it.
                string report = System.IO.Path.Combine(AppPaths.LogDir, "test-brand-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".txt");
                System.IO.Directory.CreateDirectory(AppPaths.LogDir);
                System.IO.File.WriteAllText(report, _sb.ToString(), Encoding.UTF8);
                Log.Info("[TEST-BRAND] 报告已写入 " + report);
            }
            catch (Exception ex) { Log.Error("[TEST-BRAND] 报告写入失败", ex); }
            // Report writing failures are logged but never change this value.
            return _fail;
        }

        // 生成的脚本文本里是否含该品牌色（大小写按原样比较，Brand 与 CSS 均为小写十六进制）
        private static void Has(string script, string role, string value)
        {
            bool ok = script != null && script.IndexOf(value, StringComparison.Ordinal) >= 0;
            Check(role, ok, ok ? "含 " + value : "缺少 " + value);
        }
    }
}
