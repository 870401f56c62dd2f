/*
 * Builds the About window entirely in code. A scrollable column holds the brand, version,
 * description, an optional website link, up to three changelog entries and a credits note, with a
 * right-aligned button row below it. The website link and the donate button appear only when
 * AppInfo.IsPackaged is false. Text styling goes through the local Lbl helper and buttons through
 * ConfirmDialog.DlgButton, and the finished grid is handed to the base class through Body.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace SolvaLio.VideoHelper
{
    /// <summary>关于对话框（含更新日志，从 AppInfo.Changelog 取）。</summary>
    public class AboutDialog : BaseDialog
    {
        public AboutDialog(Window owner)
            : base(owner, "关于", 480, 520)
        {
            var grid = new Grid();
            // Row 0 takes all remaining height for the scrolling content and row 1 sizes to the
            // buttons, so the buttons stay visible however long the changelog grows.
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(22, 18, 18, 8)
            };

            var body = new StackPanel();

            var brand = new TextBlock { Text = "元圭视频助手", FontFamily = Palette.FontMedium, FontSize = 16, Foreground = Palette.BrushFgStrong };
            body.Children.Add(brand);
            var ver = Lbl("版本 2.0.0   永久免费", 13, "#4A5158");
            ver.Margin = new Thickness(0, 6, 0, 0);
            body.Children.Add(ver);
            var intro = Lbl("视频分类整理工具：按横竖版、清晰度、时长、拍摄时间、文件格式自动分文件夹。\r\n所有处理都在本机完成，视频不会上传任何服务器。", 13, "#333333");
            intro.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(intro);

            if (!AppInfo.IsPackaged)
            {
                var web = new TextBlock { FontFamily = Palette.FontMedium, FontSize = 13, Margin = new Thickness(0, 10, 0, 0) };
                web.Inlines.Add("官网：");
                var link = new Hyperlink(new Run("www.videotool.example")) { NavigateUri = new Uri("https://www.videotool.example/video.html"), Foreground = Palette.BrushOrangeText, TextDecorations = null, ToolTip = "左键打开官网 · 右键复制网址" };
                // Opens the address through AppInfo.OpenUrl and marks the event handled, so the
                // hyperlink does not also try to navigate on its own.
                link.RequestNavigate += (s, e) => { AppInfo.OpenUrl(e.Uri.ToString()); e.Handled = true; };
                // Right-click copies the same address and switches the tooltip to a confirmation;
                // any clipboard exception, for example while another process holds the clipboard,
                // is swallowed so the dialog stays usable.
                link.MouseRightButtonUp += delegate { try { Clipboard.SetText("https://www.videotool.example/video.html"); link.ToolTip = "已复制 ✓"; } catch (Exception) { } };
                web.Inlines.Add(link);
                body.Children.Add(web);
            }

            var changelogTitle = Lbl("━━━  更新日志  ━━━", 13, "#4A5158");
            changelogTitle.Margin = new Thickness(0, 18, 0, 8);
            body.Children.Add(changelogTitle);

            // Shows at most the first three changelog entries: with five entries the loop runs
            // three times, with one entry once, and with none the section has only its title.
            int show = Math.Min(3, AppInfo.Changelog.Length);
            for (int i = 0; i < show; i++)
            {
                // Each entry is a string array: elements 0 and 1 form the bold heading and every
                // further element becomes a bullet line, so an entry needs at least two elements.
                var parts = AppInfo.Changelog[i];
                var head = Lbl(parts[0] + "    " + parts[1], 13, "#1A1A1A", true);
                // The first heading sits directly under the section title, and later headings get
                // 12 units of space to separate the entries.
                head.Margin = new Thickness(0, i == 0 ? 0 : 12, 0, 2);
                body.Children.Add(head);
                for (int j = 2; j < parts.Length; j++)
                {
                    var point = Lbl("· " + parts[j], 13, "#333333");
                    point.Margin = new Thickness(6, 2, 0, 0);
                    point.TextWrapping = TextWrapping.Wrap;
                    body.Children.Add(point);
                }
            }

            var thanks = Lbl("第三方组件：无。运行于 Windows 自带的 .NET Framework 4.8；内嵌字体 SolvaLio Sans SC（SIL OFL 1.1）。\r\n视频信息读取调用用户自行安装的 ffmpeg（独立进程，不随包分发）。",
                13, "#5C6470");
            thanks.Margin = new Thickness(0, 18, 0, 0);
            thanks.TextWrapping = TextWrapping.Wrap;
            body.Children.Add(thanks);

            scroll.Content = body;
            Grid.SetRow(scroll, 0);
            grid.Children.Add(scroll);

            var btns = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 18, 16)
            };
            if (!AppInfo.IsPackaged)
            {
                var donate = ConfirmDialog.DlgButton("支持作者", "#E5E7EB", Palette.BrushFgStrong);
                donate.Click += delegate { AppInfo.OpenUrl("https://www.videotool.example/#donate"); };
                btns.Children.Add(donate);
            }
            var close = ConfirmDialog.DlgButton("关闭", "#F97316", Brushes.White);
            close.Click += delegate { Close(); };
            btns.Children.Add(close);
            Grid.SetRow(btns, 1);
            grid.Children.Add(btns);

            Body = grid;
        }

        /// <summary>
        /// Builds a wrapping TextBlock with a fixed 21-unit line height; color is a hex string such
        /// as "#333333" parsed by ColorConverter into a new brush, and medium switches to the
        /// medium font for headings.
        /// </summary>
        private static TextBlock Lbl(string text, double size, string color, bool medium = false)
        {
            var tb = new TextBlock
            {
                Text = text, FontSize = size,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color)),
                TextWrapping = TextWrapping.Wrap, LineHeight = 21
            };
            if (medium) tb.FontFamily = Palette.FontMedium;
            return tb;
        }
    }
}
