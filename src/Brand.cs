namespace SydaLor
{
    /// <summary>
    /// 品牌色单一来源。
    /// </summary>
    internal static class Brand
    {
        /// <summary>
        /// Values are CSS hex strings. The *Rgb entries hold the same colours as comma-separated
        /// triples, for use where an rgba() string is built.
        /// </summary>
        public const string Orange = "#f97316";             // 进行中 主色/药丸底
        public const string OrangeHover = "#fb923c";        // 主色悬停
        public const string OrangeDeep = "#ea580c";         // 渐变深端/强调脊
        public const string OrangeText = "#c2410c";         // 文字用暖色
        public const string OrangeSoftBg = "#fff4e6";       // 未开始药丸底（浅）
        public const string OrangeSoftTx = "#8a4b10";       // 未开始药丸字
        public const string OrangeNowBg = "#ffe3c4";        // 「此刻」橙底（浅）
        public const string OrangeNowTx = "#b4530a";        // 「此刻」橙字
        public const string OrangeRgb = "249,115,22";       // 选中柔光 RGB 三元组
        public const string OrangeSoftRgb = "255,244,230";  // 未开始药丸底 RGB
        public const string OrangeNowRgb = "255,227,196";   // 「此刻」底 RGB
        public const string StrikeRed = "#d6336c";          // 已结束删除线（浅底）
        public const string StrikeRedLight = "#ff7fa5";     // 同上（深底）
        // 已结束文案语义色
        public const string EndedTextLight = "#4b5563";     // 浅底
        public const string EndedTextDark = "#9ca3af";      // 深底
    }
}
