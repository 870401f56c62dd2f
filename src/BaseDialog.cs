/*
 * Base window for the app's dialogs. It replaces the system caption with a 36-unit self-drawn
 * title bar via WindowChrome, adds a ✕ close button, and hosts subclass content in the second grid
 * row. Subclasses pass owner, title and size to the constructor, then assign Body. A height of 0
 * or less makes the window size itself to its content height, and Escape or ✕ closes it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shell;

namespace SolvaLio.VideoHelper
{
    // 去掉系统标题栏：统一用 36px 自绘标题栏 + 系统圆角。
    public class BaseDialog : Window
    {
        /// <summary>
        /// Row-1 container that receives whatever subclasses assign to Body.
        /// </summary>
        private Grid _bodyHost;

        protected BaseDialog(Window owner, string title, double w, double h)
        {
            Title = title;
            Width = w;
            if (h > 0) Height = h; else SizeToContent = SizeToContent.Height;

            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            Background = Palette.BrushWhite;
            FontFamily = Palette.FontMain;
            Foreground = Palette.BrushFgBody;

            // A CaptionHeight of 36 matches the title-bar row, so dragging anywhere on it moves
            // the window; glass and corner radius are zeroed and the Aero caption buttons are
            // disabled, so only the self-drawn ✕ shows.
            WindowChrome chrome = new WindowChrome();
            chrome.CaptionHeight = 36;
            chrome.ResizeBorderThickness = new Thickness(4);
            chrome.GlassFrameThickness = new Thickness(0);
            chrome.CornerRadius = new CornerRadius(0);
            chrome.UseAeroCaptionButtons = false;
            WindowChrome.SetWindowChrome(this, chrome);

            if (owner != null) Owner = owner;

            // The window handle exists only from SourceInitialized on, so the DWM attribute is set
            // here; any exception from the call is swallowed and the dialog opens regardless.
            SourceInitialized += delegate (object s, EventArgs e)
            {
                try
                {
                    IntPtr h0 = new WindowInteropHelper(this).Handle;
                    int pref = 2;
                    Dwm.DwmSetWindowAttribute(h0, 33, ref pref, 4);
                }
                catch { }
            };

            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(36) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            DockPanel titleBar = new DockPanel();
            // LastChildFill false keeps the right-docked close button at its 40-unit width instead
            // of stretching it across the rest of the bar.
            titleBar.LastChildFill = false;
            titleBar.Background = Palette.BrushBgMain;
            TextBlock t = new TextBlock();
            t.Text = title;
            t.FontSize = 14;
            t.FontFamily = Palette.FontMedium;
            t.VerticalAlignment = VerticalAlignment.Center;
            t.Margin = new Thickness(14,0,0,0);
            t.Foreground = Palette.BrushFgStrong;
            titleBar.Children.Add(t);
            Button cb = new Button();
            cb.Content = "✕";
            cb.Width = 40; cb.Height = 36;
            cb.FontFamily = Palette.FontMedium;
            cb.FontSize = 14;
            cb.BorderThickness = new Thickness(0);
            // Not focusable, so clicking ✕ does not take keyboard focus from the dialog's
            // controls.
            cb.Focusable = false;
            cb.Cursor = System.Windows.Input.Cursors.Hand;
            cb.Background = System.Windows.Media.Brushes.Transparent;
            cb.Foreground = Palette.BrushFgStrong;
            // Drops the default button chrome. The text binds to the button's Content and
            // Foreground. The hover trigger's white foreground goes on the text named "tx", because
            // the Foreground set above outranks a trigger on the button itself, and the red
            // background goes on the border named "bd".
            ControlTemplate cbTpl = new ControlTemplate(typeof(Button));
            System.Windows.FrameworkElementFactory cbBorder = new System.Windows.FrameworkElementFactory(typeof(Border));
            cbBorder.Name = "bd";
            cbBorder.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
            System.Windows.FrameworkElementFactory cbTxt = new System.Windows.FrameworkElementFactory(typeof(TextBlock));
            cbTxt.Name = "tx";
            cbTxt.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Content") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            cbTxt.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            cbTxt.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cbTxt.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            cbBorder.AppendChild(cbTxt);
            cbTpl.VisualTree = cbBorder;
            Trigger cbHot = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            cbHot.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString("#C42B1C")), "bd"));
            cbHot.Setters.Add(new Setter(TextBlock.ForegroundProperty, System.Windows.Media.Brushes.White, "tx"));
            cbTpl.Triggers.Add(cbHot);
            cb.Template = cbTpl;
            cb.Click += delegate (object s, System.Windows.RoutedEventArgs e)
            {
                Close();
            };
            // Without this the chrome treats the button area as caption, and clicks would drag the
            // window instead of reaching the button.
            WindowChrome.SetIsHitTestVisibleInChrome(cb, true);
            DockPanel.SetDock(cb, Dock.Right);
            titleBar.Children.Add(cb);
            Grid.SetRow(titleBar, 0);
            root.Children.Add(titleBar);

            _bodyHost = new Grid();
            Grid.SetRow(_bodyHost, 1);
            root.Children.Add(_bodyHost);

            Content = root;

            // PreviewKeyDown sees Escape before the focused child does, so Escape closes the
            // dialog even while a text box has focus.
            PreviewKeyDown += delegate (object s, System.Windows.Input.KeyEventArgs e)
            {
                if (e.Key == System.Windows.Input.Key.Escape) Close();
            };
        }

        /// <summary>
        /// Each assignment appends another child to the body grid instead of replacing it, so a
        /// second assignment stacks both elements in the same cell.
        /// </summary>
        protected UIElement Body
        {
            get { return null; }
            set { _bodyHost.Children.Add(value); }
        }
    }
}
