using System.Windows.Media;

namespace SolvaLio.VideoHelper
{
    /// <summary>
    /// Shared fonts and frozen brushes of the window and dialogs. The embedded font is not
    /// shipped, so each font falls back to the Windows Chinese system font.
    /// </summary>
    public static class Palette
    {
        public static readonly FontFamily FontMain = new FontFamily("SolvaLio Sans SC, Microsoft YaHei UI");
        public static readonly FontFamily FontMedium = new FontFamily("SolvaLio Sans SC Medium, Microsoft YaHei UI");

        public static readonly SolidColorBrush BrushBgMain = Frozen("#F8FAFC");       // 标题栏 / 窗口底色
        public static readonly SolidColorBrush BrushWhite = Frozen("#FFFFFF");
        public static readonly SolidColorBrush BrushBorder = Frozen("#E5E7EB");       // 浅边框
        public static readonly SolidColorBrush BrushBorderStrong = Frozen("#C9CDD4"); // 拖放框虚线
        public static readonly SolidColorBrush BrushOrange = Frozen("#F97316");       // 品牌橙
        public static readonly SolidColorBrush BrushOrangeText = Frozen("#C2410C");   // 橙色文字
        public static readonly SolidColorBrush BrushFgStrong = Frozen("#1A1A1A");
        public static readonly SolidColorBrush BrushFgBody = Frozen("#333333");
        public static readonly SolidColorBrush BrushFgMuted = Frozen("#5C6470");
        public static readonly SolidColorBrush BrushHoverSubtle = Frozen("#F8FAFC");  // 白底按钮悬停
        public static readonly SolidColorBrush BrushDropFill = Frozen("#14F97316");   // 拖入时的淡橙底

        /// <summary>
        /// Frozen brushes can be shared across threads and are cheaper to render.
        /// </summary>
        private static SolidColorBrush Frozen(string hex)
        {
            SolidColorBrush b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            b.Freeze();
            return b;
        }
    }
}
