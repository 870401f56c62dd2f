/*
 * Shows a modal prompt with a fixed message and two buttons, using the same message-over-buttons
 * layout as the other dialogs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SolvaLio.VideoHelper
{
    /// <summary>打赏提示对话框。</summary>
    public class DonateDialog : BaseDialog
    {
        public DonateDialog(Window owner)
            : base(owner, "用着还顺手吗？", 440, 0)
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Margin = new Thickness(18, 18, 18, 16);

            // A line height of 22 and the embedded blank line give the two paragraphs extra
            // spacing.
            var msg = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, LineHeight = 22,
                FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgBody,
                Text = "元圭视频助手永久免费，没有次数限制，也不上传任何视频。\r\n\r\n如果它帮你省下了整理视频的时间，可以请作者喝杯咖啡——不打赏也完全不影响使用。"
            };
            Grid.SetRow(msg, 0);
            grid.Children.Add(msg);

            var btns = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            Grid.SetRow(btns, 1);
            // The grey secondary button is added first and only closes the dialog, which leaves
            // the orange action button rightmost.
            var later = ConfirmDialog.DlgButton("以后再说", "#E5E7EB", Palette.BrushFgStrong);
            later.Click += delegate { Close(); };
            var ok = ConfirmDialog.DlgButton("去官网看看", "#F97316", Brushes.White);
            // Opens the donation page through AppInfo.OpenUrl before closing; neither button sets
            // DialogResult, so the caller cannot tell which one was pressed.
            ok.Click += delegate { AppInfo.OpenUrl("https://www.videotool.example/#donate"); Close(); };
            btns.Children.Add(later);
            btns.Children.Add(ok);
            grid.Children.Add(btns);

            Body = grid;
        }
    }
}
