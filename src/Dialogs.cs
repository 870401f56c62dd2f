/*
 * Defines two small modal message dialogs that share one layout, a wrapped message row above a
 * right-aligned button row, which is set as the base class's Body. ConfirmDialog reports the
 * user's choice through DialogResult, while InfoDialog simply closes. The static DlgButton factory
 * gives each dialog button the same size, font and hex-parsed background, and the About and donate
 * dialogs reuse it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SolvaLio.VideoHelper
{
    // ---- 确认对话框 ----
    public class ConfirmDialog : BaseDialog
    {
        public ConfirmDialog(Window owner, string title, string message, string okText)
            : base(owner, title, 440, 0)
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Margin = new Thickness(18, 18, 18, 16);

            var msg = new TextBlock
            {
                Text = message, TextWrapping = TextWrapping.Wrap, LineHeight = 21,
                FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgBody
            };
            Grid.SetRow(msg, 0);
            grid.Children.Add(msg);

            var btns = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            Grid.SetRow(btns, 1);
            var cancel = DlgButton("取消", "#E5E7EB", Palette.BrushFgStrong);
            // Setting DialogResult closes a window opened with ShowDialog and makes that call
            // return false here or true for the ok button, so callers can treat only true as
            // confirmation.
            cancel.Click += delegate { DialogResult = false; };
            var ok = DlgButton(okText, "#F97316", Brushes.White);
            ok.Click += delegate { DialogResult = true; };
            // Cancel is added first, so the ok button ends up rightmost in the right-aligned row.
            btns.Children.Add(cancel);
            btns.Children.Add(ok);
            grid.Children.Add(btns);

            Body = grid;
        }

        /// <summary>
        /// A fixed 92x32 size and an 8-unit left margin space the buttons evenly in a horizontal
        /// row; bg is a hex color string parsed into a new brush on every call.
        /// </summary>
        internal static Button DlgButton(string text, string bg, Brush fg)
        {
            return new Button
            {
                Content = text, Width = 92, Height = 32, Margin = new Thickness(8, 0, 0, 0),
                FontFamily = Palette.FontMedium, FontSize = 14,
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(bg)),
                Foreground = fg, BorderThickness = new Thickness(0), Cursor = Cursors.Hand
            };
        }
    }

    // ---- 信息对话框 ----
    public class InfoDialog : BaseDialog
    {
        public InfoDialog(Window owner, string title, string message)
            : base(owner, title, 440, 0)
        {
            var grid = new Grid();
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.Margin = new Thickness(18, 18, 18, 16);

            var msg = new TextBlock
            {
                Text = message, TextWrapping = TextWrapping.Wrap, LineHeight = 21,
                FontFamily = Palette.FontMedium, FontSize = 13,
                Foreground = Palette.BrushFgBody
            };
            Grid.SetRow(msg, 0);
            grid.Children.Add(msg);

            var btns = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0)
            };
            Grid.SetRow(btns, 1);
            var ok = ConfirmDialog.DlgButton("知道了", "#F97316", Brushes.White);
            // Only closes the window; no DialogResult is set, so the dialog carries no answer back
            // to the caller.
            ok.Click += delegate { Close(); };
            btns.Children.Add(ok);
            grid.Children.Add(btns);

            Body = grid;
        }
    }
}
