/*
 * Builds and runs the main window of a desktop video organizer: the user picks source folders, a
 * main grouping, a sub-grouping, copy or move, and an output folder, then starts a run. Every
 * control is created in code by the Build* methods, and their state lives in a few fields
 * (_folders, _group, _sub, _op, _running) that the Set* and Refresh* methods repaint. Each change
 * is written at once to a small key=value file through ReadCfg, SetCfg and File.WriteAllText, and
 * LoadConfig restores it at startup. Two jobs run on background threads: the ffmpeg check and the
 * run itself, which goes through Classifier.Run. Both marshal results back to the UI thread with
 * Dispatcher.BeginInvoke. FinishRun then resets the buttons and reports the counts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Reflection;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace SolvaLio.VideoHelper
{
    /// <summary>
    /// 主窗口 ——「白底极简」。
    /// 无边框窗口自绘标题栏，UI 线程只做界面，检查/扫描/整理都到后台线程，
    /// 写 UI 一律 Dispatcher.BeginInvoke（异步）。
    /// </summary>
    public class MainWindow : Window
    {
        private const double FormLabelWidth = 72;   // 表单左列宽度，所有行的文案以此右对齐

        /// <summary>
        /// One file holds both the form settings and the donate_date key, so every writer reads the
        /// whole file first and replaces only its own keys.
        /// </summary>
        static readonly string CfgPath = System.IO.Path.Combine(AppInfo.UserDir, "config.ini");

        /// <summary>
        /// Kept index for index with _folderList.Items. Every add and remove touches both, and
        /// RemoveSelected uses the list box's selected index to remove from this list.
        /// </summary>
        readonly List<string> _folders = new List<string>();
        /// <summary>
        /// These initial values stay in effect whenever the config file has no value, or an
        /// unrecognised value, for group, sub or op.
        /// </summary>
        GroupMode _group = GroupMode.Orientation;
        SubMode _sub = SubMode.None;
        FileOp _op = FileOp.Copy;

        /// <summary>
        /// These controls are created by the Build* methods, so they are null until BuildUi has
        /// run. UpdateButtons, HighlightDrop and SaveConfig check for null for that reason.
        /// </summary>
        ListBox _folderList;
        TextBlock _listHint;
        TextBox _outBox;
        Button _startBtn, _cancelBtn;
        TextBlock _status;
        ProgressBar _progress;
        Rectangle _dropFrame;
        StackPanel _dropPanel;
        TextBlock _dropMain, _dropSub;
        TextBlock _opWarn;
        StackPanel _ffmpegWarn;
        StackPanel _groupRow, _subRow, _opRow;
        CheckBox _subfolder;
        TextBlock _openLink;

        /// <summary>
        /// The classifier of the current or most recent run. CancelRun calls Cancel on it, and the
        /// progress callback reads its Phase to pick the status text.
        /// </summary>
        Classifier _clf;
        /// <summary>
        /// Written only on the UI thread and read by the worker's keep-going delegate, which is why
        /// it is volatile. It stays true from StartRun until FinishRun clears it.
        /// </summary>
        volatile bool _running;
        DateTime _runStart;
        string _runOut;     // 上次整理写入的位置，再选保存位置前「打开保存位置」打开它

        /// <summary>
        /// The constructor order matters. BuildUi has to create the controls before LoadConfig
        /// writes saved values into them, and the event handlers are attached only after the form
        /// has been filled.
        /// </summary>
        public MainWindow()
        {
            Title = "元圭视频助手 2.0.0";
            Width = 1000; Height = 768; MinWidth = 900; MinHeight = 620;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = Palette.BrushBgMain;
            FontFamily = Palette.FontMain;
            Foreground = Palette.BrushFgBody;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            try
            {
                // The icon is loaded from an embedded resource. If the resource is missing the
                // window keeps its default icon, and any exception while decoding it is ignored.
                Stream ico = Assembly.GetExecutingAssembly().GetManifestResourceStream("元圭视频助手.ico");
                if (ico != null) Icon = BitmapFrame.Create(ico);
            }
            catch (Exception) { }

            // WindowChrome 仅用于识别标题栏拖动区、边缘缩放；
            // 标题栏高度与视觉高度一致（46），真正的按钮仍然用 HitTest 可见的 Button
            WindowChrome chrome = new WindowChrome();
            // 46 matches the height of the first root grid row and of the caption buttons, so the
            // whole custom title bar acts as the drag area.
            chrome.CaptionHeight = 46;
            chrome.ResizeBorderThickness = new Thickness(6);
            chrome.GlassFrameThickness = new Thickness(0);
            chrome.CornerRadius = new CornerRadius(0);
            chrome.UseAeroCaptionButtons = false;
            WindowChrome.SetWindowChrome(this, chrome);

            // LoadConfig calls RefreshSegs and UpdateButtons, which repaint the segment rows and
            // the list hint from the loaded state. Those rows must therefore already exist.
            BuildUi();
            LoadConfig();

            // The whole window accepts drops, not just the dashed card, and DragEnter and DragOver
            // share one handler so the highlight shows as soon as a drag arrives.
            AllowDrop = true;
            DragEnter += OnDragOver;
            DragOver += OnDragOver;
            DragLeave += OnDragLeave;
            Drop += OnDrop;
            // The native window handle exists only from SourceInitialized onward, and
            // EnableRoundCorners needs that handle.
            SourceInitialized += delegate { EnableRoundCorners(); };
            // Delete 键移除选中文件夹
            PreviewKeyDown += delegate(object s, KeyEventArgs e)
            {
                // PreviewKeyDown tunnels down from the window, so Delete removes the selected
                // folder whichever control has focus. RemoveSelected does nothing when no row is
                // selected.
                if (e.Key == Key.Delete) RemoveSelected();
            };
            // 窗口显示后再做非紧急事情：弹窗、检测 ffmpeg
            ContentRendered += delegate
            {
                // The donate dialog is modal, so the ffmpeg check starts only after that dialog
                // has closed.
                MaybeShowDonate();
                CheckFfmpegAsync();
            };
        }

        // ============ 界面构建 ============

        void BuildUi()
        {
            // Three rows: 46 px for the custom title bar (the same as the chrome caption height),
            // the remaining space for the scrolling form, and 64 px for the status and action bar.
            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(64) });

            root.Children.Add(BuildTitleBar());

            // The form scrolls vertically only. With horizontal scrolling disabled, the
            // fixed-width column is centred instead of being scrolled sideways.
            ScrollViewer body = new ScrollViewer();
            body.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
            body.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            body.Padding = new Thickness(0, 14, 0, 0);
            Grid.SetRow(body, 1);

            StackPanel col = new StackPanel();
            // A fixed 720 px column. Forms narrower than MinWidth 900 are never laid out, so the
            // column always fits within the window width.
            col.Width = 720;
            col.HorizontalAlignment = HorizontalAlignment.Center;
            col.Margin = new Thickness(0, 0, 0, 4);

            col.Children.Add(Txt("视频整理", 16, "#1A1A1A", true));
            TextBlock tip = Txt("按横竖版、清晰度、时长、拍摄时间、文件格式自动分好文件夹；视频只在本机处理，不上传任何服务器。", 13, "#4A5158", false);
            tip.Margin = new Thickness(0, 6, 0, 0);
            col.Children.Add(tip);

            Border divider = new Border { Height = 1, Background = Palette.BrushBorder, Margin = new Thickness(0, 10, 0, 12) };
            col.Children.Add(divider);

            // ---- 拖放卡片 ----
            col.Children.Add(BuildDropCard());

            // ---- 文件夹卡片 ----
            col.Children.Add(BuildFolderCard());

            // ---- 分类方式 ----
            col.Children.Add(BuildGroupCard());

            // ---- 保存位置 ----
            col.Children.Add(BuildOutputCard());

            body.Content = col;
            root.Children.Add(body);
            root.Children.Add(BuildBottomBar());

            Content = root;
        }

        /// <summary>
        /// Builds the title bar. DockPanel docks its children in the order they are added, so the
        /// dot and title take the far left, the caption buttons take the far right, and the text
        /// links sit just left of those buttons. LastChildFill is false, so the middle stays empty
        /// and drags the window.
        /// </summary>
        UIElement BuildTitleBar()
        {
            Border bar = new Border();
            bar.Background = Palette.BrushBgMain;
            bar.BorderBrush = Palette.BrushBorder;
            bar.BorderThickness = new Thickness(0, 0, 0, 1);

            DockPanel dock = new DockPanel();
            dock.LastChildFill = false;
            bar.Child = dock;

            // 左侧圆点 + 标题
            Border dot = new Border();
            dot.Width = 10; dot.Height = 10; dot.CornerRadius = new CornerRadius(5);
            dot.Background = Palette.BrushOrange;
            dot.Margin = new Thickness(14, 0, 8, 0);
            dot.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(dot, Dock.Left);
            dock.Children.Add(dot);

            // 右上三个窗口控制按钮
            StackPanel right = new StackPanel();
            right.Orientation = Orientation.Horizontal;
            // Elements inside the chrome caption area swallow clicks as window drags unless they
            // are marked hit-test visible. The buttons, the links and the title are marked this
            // way.
            WindowChrome.SetIsHitTestVisibleInChrome(right, true);
            DockPanel.SetDock(right, Dock.Right);
            right.Children.Add(CaptionButton("─", delegate { WindowState = WindowState.Minimized; }));
            // Toggles between maximized and normal. A minimized window cannot click this, so only
            // those two states are handled.
            right.Children.Add(CaptionButton("□", delegate { WindowState = (WindowState == WindowState.Maximized) ? WindowState.Normal : WindowState.Maximized; }));
            right.Children.Add(CaptionButton("✕", delegate { Close(); }, true));
            dock.Children.Add(right);

            StackPanel rightLinks = new StackPanel();
            rightLinks.Orientation = Orientation.Horizontal;
            rightLinks.VerticalAlignment = VerticalAlignment.Center;
            rightLinks.Margin = new Thickness(0, 0, 14, 0);
            WindowChrome.SetIsHitTestVisibleInChrome(rightLinks, true);
            DockPanel.SetDock(rightLinks, Dock.Right);
            rightLinks.Children.Add(TextLink("法律声明", delegate { ShowLegal(); }));
            rightLinks.Children.Add(TextLink("关于", delegate { ShowAbout(); }));
            dock.Children.Add(rightLinks);

            // 标题可点击打开「关于」
            TextBlock title = Txt("元圭视频助手", 16, "#1A1A1A", true);
            title.VerticalAlignment = VerticalAlignment.Center;
            title.Cursor = Cursors.Hand;
            // A transparent background, unlike a null one, makes the whole text box area
            // hit-testable, so clicks between glyphs also open the About dialog.
            title.Background = Brushes.Transparent;
            title.ToolTip = "关于 元圭视频助手";
            title.MouseLeftButtonUp += delegate { ShowAbout(); };
            WindowChrome.SetIsHitTestVisibleInChrome(title, true);
            DockPanel.SetDock(title, Dock.Left);
            dock.Children.Add(title);

            // The version text is not marked hit-test visible in the chrome, so dragging on it
            // moves the window.
            TextBlock ver = Txt("v2.0.0  永久免费", 13, "#5C6470", false);
            ver.VerticalAlignment = VerticalAlignment.Center;
            ver.Margin = new Thickness(10, 0, 0, 0);
            DockPanel.SetDock(ver, Dock.Left);
            dock.Children.Add(ver);

            return bar;
        }

        /// <summary>
        /// Builds a caption button. It is not focusable, so clicking it leaves keyboard focus where
        /// it was. The close button gets its own hover background and text colours through
        /// FlatHoverTemplate.
        /// </summary>
        Button CaptionButton(string glyph, RoutedEventHandler onClick, bool isClose = false)
        {
            Button b = new Button();
            b.Content = glyph;
            b.FontFamily = Palette.FontMedium;
            b.FontSize = 13;
            b.Width = 44; b.Height = 46;
            b.BorderThickness = new Thickness(0);
            b.Focusable = false;
            b.Cursor = Cursors.Hand;
            b.Background = Brushes.Transparent;
            b.Foreground = Palette.BrushFgStrong;
            b.Template = FlatHoverTemplate(0, isClose ? "#C42B1C" : "#E2E8F0", isClose ? "#FFFFFF" : "#1A1A1A");
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Builds a borderless text button for the title bar. Its hover changes both the background
        /// and the text colour through the FlatHoverTemplate setters.
        /// </summary>
        Button TextLink(string text, RoutedEventHandler onClick)
        {
            Button b = new Button();
            b.Content = text;
            b.FontFamily = Palette.FontMedium;
            b.FontSize = 13;
            b.Height = 30;
            b.Padding = new Thickness(0, 0, 0, 0);
            b.Margin = new Thickness(0, 0, 14, 0);
            b.BorderThickness = new Thickness(0);
            b.Background = Brushes.Transparent;
            b.Foreground = Palette.BrushFgMuted;
            b.Cursor = Cursors.Hand;
            b.Template = FlatHoverTemplate(4, "#E2E8F0", "#C2410C");
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Builds the drop target card, which is purely visual. The drag events are handled on the
        /// window, and HighlightDrop restyles _dropFrame and _dropMain while a drag is over it.
        /// </summary>
        UIElement BuildDropCard()
        {
            Grid g = new Grid();
            g.Height = 74;
            g.Margin = new Thickness(0, 0, 0, 10);

            _dropFrame = new Rectangle();
            _dropFrame.RadiusX = 8; _dropFrame.RadiusY = 8;
            _dropFrame.Stroke = Palette.BrushBorderStrong;
            _dropFrame.StrokeThickness = 1.5;
            _dropFrame.StrokeDashArray = new DoubleCollection(new double[] { 4, 3 });
            _dropFrame.Fill = Palette.BrushWhite;
            g.Children.Add(_dropFrame);

            _dropPanel = new StackPanel();
            _dropPanel.VerticalAlignment = VerticalAlignment.Center;
            _dropPanel.HorizontalAlignment = HorizontalAlignment.Center;

            _dropMain = Txt("把视频文件夹拖到这里", 14, "#333333", true);
            _dropMain.HorizontalAlignment = HorizontalAlignment.Center;
            _dropPanel.Children.Add(_dropMain);

            _dropSub = Txt("支持 MP4 / MOV / AVI / MKV / WEBM 等 20 多种格式，也可以直接拖单个视频", 13, "#5C6470", false);
            _dropSub.HorizontalAlignment = HorizontalAlignment.Center;
            _dropSub.Margin = new Thickness(0, 6, 0, 0);
            _dropPanel.Children.Add(_dropSub);

            g.Children.Add(_dropPanel);
            return g;
        }

        /// <summary>
        /// Builds the source folder card: a list of chosen folders with an overlaid empty hint, add
        /// and remove buttons, and the include-subfolders check box.
        /// </summary>
        UIElement BuildFolderCard()
        {
            StackPanel body;
            StackPanel card = Card("视频文件夹", out body);

            Border listWrap = new Border();
            listWrap.BorderBrush = Palette.BrushBorder;
            listWrap.BorderThickness = new Thickness(1);
            listWrap.CornerRadius = new CornerRadius(6);
            listWrap.Background = Palette.BrushWhite;
            listWrap.MinHeight = 60;
            // MaxHeight caps the list's border, so the ListBox scrolls internally once more
            // folders are added than fit.
            listWrap.MaxHeight = 116;

            Grid g = new Grid();
            _folderList = new ListBox();
            _folderList.BorderThickness = new Thickness(0);
            _folderList.Background = Brushes.Transparent;
            _folderList.FontFamily = Palette.FontMedium;
            _folderList.FontSize = 13;
            _folderList.Foreground = Palette.BrushFgBody;
            _folderList.Padding = new Thickness(6, 4, 6, 4);
            // Selection changes call UpdateButtons. That method also refreshes the empty-list
            // hint.
            _folderList.SelectionChanged += delegate { UpdateButtons(); };
            g.Children.Add(_folderList);

            _listHint = Txt("还没有添加文件夹", 13, "#5C6470", false);
            _listHint.HorizontalAlignment = HorizontalAlignment.Center;
            _listHint.VerticalAlignment = VerticalAlignment.Center;
            // The hint lies over the ListBox in the same grid cell. Making it non-hit-testable
            // lets clicks through to the list underneath.
            _listHint.IsHitTestVisible = false;
            g.Children.Add(_listHint);

            listWrap.Child = g;
            body.Children.Add(listWrap);

            StackPanel btns = new StackPanel();
            btns.Orientation = Orientation.Horizontal;
            btns.Margin = new Thickness(0, 10, 0, 0);

            Button add = SubButton("+ 添加文件夹", 108);
            add.Click += delegate { AddFolder(); };
            btns.Children.Add(add);

            Button rm = SubButton("移除选中", 84);
            rm.Click += delegate { RemoveSelected(); };
            btns.Children.Add(rm);

            _subfolder = new CheckBox();
            _subfolder.Content = "包含子文件夹";
            _subfolder.FontFamily = Palette.FontMedium;
            _subfolder.FontSize = 13;
            _subfolder.Foreground = Palette.BrushFgBody;
            _subfolder.VerticalAlignment = VerticalAlignment.Center;
            _subfolder.Margin = new Thickness(16, 0, 0, 0);
            _subfolder.Cursor = Cursors.Hand;
            _subfolder.Click += delegate { SaveConfig(); };   // 点击即写配置
            btns.Children.Add(_subfolder);

            body.Children.Add(btns);
            return card;
        }

        /// <summary>
        /// Builds the three option rows. The buttons in each row are added in a fixed order, and
        /// RefreshSegs passes its bool arrays in that same order, so reordering buttons here needs
        /// a matching change there.
        /// </summary>
        UIElement BuildGroupCard()
        {
            StackPanel body;
            StackPanel card = Card("分类方式", out body);

            _groupRow = new StackPanel();
            _groupRow.Orientation = Orientation.Horizontal;
            Button gOri = Seg("横版 / 竖版", delegate { SetGroup(GroupMode.Orientation); });
            gOri.ToolTip = "手机竖着拍的视频会按旋转标记自动认方向";
            _groupRow.Children.Add(gOri);
            Button gRes = Seg("按清晰度", delegate { SetGroup(GroupMode.Resolution); });
            gRes.ToolTip = "按短边算：1280×720 和 720×1280 都算 720p";
            _groupRow.Children.Add(gRes);
            Button gDur = Seg("按时长", delegate { SetGroup(GroupMode.Duration); });
            gDur.ToolTip = "1 分钟以内算短片，超过算长片";
            _groupRow.Children.Add(gDur);
            _groupRow.Children.Add(Seg("不分大类", delegate { SetGroup(GroupMode.None); }));
            body.Children.Add(FormRow("大类分组", _groupRow));

            _ffmpegWarn = new StackPanel();
            _ffmpegWarn.Orientation = Orientation.Horizontal;
            // The left margin of FormLabelWidth lines the warning up under the control column. The
            // negative top margin pulls it into the 16 px gap below the row above. The warning
            // stays collapsed until CheckFfmpegAsync finds ffmpeg missing.
            _ffmpegWarn.Margin = new Thickness(FormLabelWidth, -6, 0, 14);
            _ffmpegWarn.Visibility = Visibility.Collapsed;
            TextBlock fw = Txt("未检测到 ffmpeg，判断不了清晰度、时长和横竖方向。", 13, "#B45309", false);
            fw.VerticalAlignment = VerticalAlignment.Center;
            _ffmpegWarn.Children.Add(fw);
            TextBlock fwLink = Txt("怎么装", 13, "#C2410C", true);
            fwLink.VerticalAlignment = VerticalAlignment.Center;
            fwLink.Margin = new Thickness(6, 0, 0, 0);
            fwLink.Cursor = Cursors.Hand;
            fwLink.Background = Brushes.Transparent;
            fwLink.MouseLeftButtonUp += delegate { AppInfo.OpenUrl("https://ffmpeg.org/download.html"); };
            _ffmpegWarn.Children.Add(fwLink);
            body.Children.Add(_ffmpegWarn);

            _subRow = new StackPanel();
            _subRow.Orientation = Orientation.Horizontal;
            _subRow.Children.Add(Seg("年份", delegate { SetSub(SubMode.Year); }));
            _subRow.Children.Add(Seg("年月", delegate { SetSub(SubMode.YearMonth); }));
            _subRow.Children.Add(Seg("按日期", delegate { SetSub(SubMode.Date); }));
            _subRow.Children.Add(Seg("按格式", delegate { SetSub(SubMode.Format); }));
            _subRow.Children.Add(Seg("不分小类", delegate { SetSub(SubMode.None); }));
            body.Children.Add(FormRow("小类区分", _subRow));

            _opRow = new StackPanel();
            _opRow.Orientation = Orientation.Horizontal;
            _opRow.Children.Add(Seg("复制（原文件保留）", delegate { SetOp(FileOp.Copy); }));
            _opRow.Children.Add(Seg("移动（原文件删除）", delegate { SetOp(FileOp.Move); }));
            body.Children.Add(FormRow("文件处理", _opRow));

            // Shown only while move mode is selected. SetOp and LoadConfig switch it on and off.
            _opWarn = Txt("移动模式下原文件会被删除，建议先用「复制」试一次。", 13, "#DC2626", false);
            _opWarn.Margin = new Thickness(FormLabelWidth, -6, 0, 0);
            _opWarn.Visibility = Visibility.Collapsed;
            body.Children.Add(_opWarn);

            return card;
        }

        /// <summary>
        /// Builds the output row. The text box is read-only, so its text changes only through
        /// ChooseOutput or LoadConfig, and StartRun reads it as the run's output folder.
        /// </summary>
        UIElement BuildOutputCard()
        {
            StackPanel body;
            StackPanel card = Card("保存位置", out body);

            Grid row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            TextBlock lab = FormLabel("保存到");
            Grid.SetColumn(lab, 0);
            row.Children.Add(lab);

            Border wrap = new Border();
            wrap.BorderBrush = Palette.BrushBorder;
            wrap.BorderThickness = new Thickness(1);
            wrap.CornerRadius = new CornerRadius(6);
            wrap.Background = Palette.BrushWhite;
            wrap.Height = 34;
            wrap.Margin = new Thickness(0, 0, 10, 0);
            _outBox = new TextBox();
            _outBox.IsReadOnly = true;
            _outBox.BorderThickness = new Thickness(0);
            _outBox.Background = Brushes.Transparent;
            _outBox.FontFamily = Palette.FontMedium;
            _outBox.FontSize = 13;
            _outBox.Foreground = Palette.BrushFgBody;
            _outBox.Padding = new Thickness(8, 0, 8, 0);
            _outBox.VerticalContentAlignment = VerticalAlignment.Center;
            _outBox.Cursor = Cursors.Arrow;
            wrap.Child = _outBox;
            Grid.SetColumn(wrap, 1);
            row.Children.Add(wrap);

            Button choose = SubButton("选择文件夹", 100);
            choose.VerticalAlignment = VerticalAlignment.Center;
            choose.Click += delegate { ChooseOutput(); };
            Grid.SetColumn(choose, 2);
            row.Children.Add(choose);

            body.Children.Add(row);

            TextBlock hint = Txt("建议选一个和源文件夹不同的位置，避免下次整理时重复扫描。", 13, "#5C6470", false);
            hint.Margin = new Thickness(FormLabelWidth, 8, 0, 0);
            body.Children.Add(hint);

            return card;
        }

        /// <summary>
        /// Builds a fixed-width bold label, so that labels of different lengths in every form row
        /// start their controls at the same x position.
        /// </summary>
        static TextBlock FormLabel(string text)
        {
            TextBlock t = Txt(text, 13, "#555555", true);
            t.Width = FormLabelWidth;
            t.VerticalAlignment = VerticalAlignment.Center;
            t.Margin = new Thickness(0, 0, 0, 0);
            return t;
        }

        /// <summary>表单行（分类/格式/处理方式）：左列标签，右侧控件</summary>
        static Grid FormRow(string label, UIElement ctrl)
        {
            Grid g = new Grid();
            // The 16 px bottom margin spaces the rows. The warning lines under rows use -6 top
            // margins to sit partly inside this gap.
            g.Margin = new Thickness(0, 0, 0, 16);
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock lab = FormLabel(label);
            Grid.SetColumn(lab, 0);
            g.Children.Add(lab);
            Grid.SetColumn(ctrl, 1);
            g.Children.Add(ctrl);
            return g;
        }

        /// <summary>
        /// Builds the bottom bar. Start and cancel are docked right, and status, progress and the
        /// open-output link are docked left. StartRun and FinishRun switch cancel, progress and the
        /// link between visible and collapsed.
        /// </summary>
        UIElement BuildBottomBar()
        {
            Border bar = new Border();
            bar.Background = Palette.BrushWhite;
            bar.BorderBrush = Palette.BrushBorder;
            bar.BorderThickness = new Thickness(0, 1, 0, 0);
            Grid.SetRow(bar, 2);

            DockPanel dock = new DockPanel();
            dock.LastChildFill = false;
            bar.Child = dock;

            StackPanel right = new StackPanel();
            right.Orientation = Orientation.Horizontal;
            right.VerticalAlignment = VerticalAlignment.Center;
            right.Margin = new Thickness(0, 0, 18, 0);
            DockPanel.SetDock(right, Dock.Right);

            // Visible only while a run is active, from StartRun until FinishRun.
            _cancelBtn = SubButton("取消", 84);
            _cancelBtn.Margin = new Thickness(0, 0, 10, 0);
            _cancelBtn.Visibility = Visibility.Collapsed;
            _cancelBtn.Click += delegate { CancelRun(); };
            right.Children.Add(_cancelBtn);

            _startBtn = new Button();
            _startBtn.Content = "开始整理";
            _startBtn.Width = 120; _startBtn.Height = 38;
            _startBtn.FontFamily = Palette.FontMedium;
            _startBtn.FontSize = 14;
            _startBtn.Foreground = Brushes.White;
            _startBtn.BorderThickness = new Thickness(0);
            _startBtn.Cursor = Cursors.Hand;
            _startBtn.Background = Palette.BrushOrange;
            _startBtn.Template = FlatHoverTemplate(6, "#EA580C", "#FFFFFF");
            _startBtn.Click += delegate { StartRun(); };
            right.Children.Add(_startBtn);

            dock.Children.Add(right);

            StackPanel left = new StackPanel();
            left.Orientation = Orientation.Horizontal;
            left.VerticalAlignment = VerticalAlignment.Center;
            left.Margin = new Thickness(18, 0, 0, 0);
            DockPanel.SetDock(left, Dock.Left);

            _status = Txt("就绪", 13, "#4A5158", false);
            _status.VerticalAlignment = VerticalAlignment.Center;
            left.Children.Add(_status);

            // Progress is shown as a percentage from 0 to 100, computed in the run's progress
            // callback from done and total.
            _progress = new ProgressBar();
            _progress.Width = 160; _progress.Height = 6;
            _progress.Margin = new Thickness(14, 0, 0, 0);
            _progress.VerticalAlignment = VerticalAlignment.Center;
            _progress.Minimum = 0; _progress.Maximum = 100;
            _progress.Foreground = Palette.BrushOrange;
            _progress.Background = Palette.BrushBorder;
            _progress.BorderThickness = new Thickness(0);
            _progress.Visibility = Visibility.Collapsed;
            left.Children.Add(_progress);

            // Hidden until an existing output folder is known, whether loaded from config, chosen,
            // or produced by a finished or stopped run. Clicking it calls OpenOutput.
            _openLink = new TextBlock();
            _openLink.Text = "打开保存位置";
            _openLink.FontFamily = Palette.FontMedium;
            _openLink.FontSize = 13;
            _openLink.Foreground = Palette.BrushOrangeText;
            _openLink.Cursor = Cursors.Hand;
            _openLink.Margin = new Thickness(20, 0, 0, 0);
            _openLink.VerticalAlignment = VerticalAlignment.Center;
            _openLink.Visibility = Visibility.Collapsed;
            _openLink.MouseLeftButtonUp += delegate { OpenOutput(); };
            left.Children.Add(_openLink);

            dock.Children.Add(left);
            return bar;
        }

        /// <summary>
        /// Returns the outer card, a title with a bordered box below it, and hands back the inner
        /// StackPanel through body so the caller can add its rows there.
        /// </summary>
        static StackPanel Card(string title, out StackPanel body)
        {
            StackPanel card = new StackPanel();
            card.Margin = new Thickness(0, 0, 0, 8);

            TextBlock t = Txt(title, 14, "#1A1A1A", true);
            t.Margin = new Thickness(0, 0, 0, 8);
            card.Children.Add(t);

            Border b = new Border();
            b.Background = Palette.BrushWhite;
            b.BorderBrush = Palette.BrushBorder;
            b.BorderThickness = new Thickness(1);
            b.CornerRadius = new CornerRadius(6);
            b.Padding = new Thickness(16, 12, 16, 12);
            body = new StackPanel();
            b.Child = body;
            card.Children.Add(b);

            return card;
        }

        /// <summary>文字块；medium 为 true 时用 Medium 字体</summary>
        static TextBlock Txt(string text, double size, string color, bool medium = false)
        {
            TextBlock t = new TextBlock();
            t.Text = text;
            t.FontSize = size;
            if (medium) t.FontFamily = Palette.FontMedium;
            // The colour string is parsed each time, so every TextBlock gets its own brush from a
            // hex string such as "#4A5158".
            t.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            t.TextWrapping = TextWrapping.Wrap;
            return t;
        }

        /// <summary>
        /// Builds an outlined secondary button. Tag is set to the boolean false because the hover
        /// MultiTrigger in OutlinedTemplate matches only Tag == false. With a null Tag the hover
        /// highlight would never apply.
        /// </summary>
        Button SubButton(string text, double width)
        {
            Button b = new Button();
            b.Content = text;
            b.Tag = false;
            b.Height = 34;
            b.MinWidth = width;
            b.Padding = new Thickness(14, 0, 14, 0);
            b.FontFamily = Palette.FontMedium;
            b.FontSize = 13;
            b.Foreground = Palette.BrushFgBody;
            b.Background = Palette.BrushWhite;
            b.BorderBrush = Palette.BrushBorder;
            b.BorderThickness = new Thickness(1);
            b.Cursor = Cursors.Hand;
            b.Template = OutlinedTemplate(6);
            return b;
        }

        /// <summary>
        /// Builds one segment button of an option row. The text is wrapped in a TextBlock with side
        /// margins because OutlinedTemplate's ContentPresenter does not use the button's Padding.
        /// Colours are left unset here, and PaintSeg supplies them on the first RefreshSegs.
        /// </summary>
        Button Seg(string text, RoutedEventHandler onClick)
        {
            Button b = new Button();
            TextBlock tb = new TextBlock { Text = text, Margin = new Thickness(16, 0, 16, 0) };
            b.Content = tb;
            b.Tag = false;
            b.Height = 34;
            b.Margin = new Thickness(0, 0, 10, 0);
            b.FontFamily = Palette.FontMedium;
            b.FontSize = 13;
            b.BorderThickness = new Thickness(1);
            b.Cursor = Cursors.Hand;
            b.Template = OutlinedTemplate(6);
            b.Click += onClick;
            return b;
        }

        /// <summary>
        /// Marks a segment as selected or not. The orange fill and white text show the selection,
        /// and Tag = true switches off the hover trigger so a selected segment keeps its orange
        /// background under the mouse.
        /// </summary>
        static void PaintSeg(Button b, bool on)
        {
            b.Tag = on;
            b.Background = on ? Palette.BrushOrange : Palette.BrushWhite;
            b.BorderBrush = on ? Palette.BrushOrange : Palette.BrushBorder;
            b.Foreground = on ? Brushes.White : Palette.BrushFgBody;
        }

        /// <summary>
        /// A template that draws a rounded Border bound to the button's Background, BorderBrush and
        /// BorderThickness, with the content centred and using the button's Foreground. The only
        /// trigger is a subtle hover background.
        /// </summary>
        static ControlTemplate OutlinedTemplate(double radius)
        {
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.Name = "bd";
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Button.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Button.BorderThicknessProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            border.SetValue(FrameworkElement.SnapsToDevicePixelsProperty, true);
            FrameworkElementFactory cp = new FrameworkElementFactory(typeof(ContentPresenter));
            cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            cp.SetValue(TextElement.ForegroundProperty, new TemplateBindingExtension(Button.ForegroundProperty));
            border.AppendChild(cp);
            t.VisualTree = border;

            // Both conditions must hold: the mouse is over the button and Tag is false. Selected
            // segments, whose Tag is true, therefore skip the hover colour.
            MultiTrigger hover = new MultiTrigger();
            hover.Conditions.Add(new Condition(UIElement.IsMouseOverProperty, true));
            hover.Conditions.Add(new Condition(FrameworkElement.TagProperty, false));
            hover.Setters.Add(new Setter(Border.BackgroundProperty, Palette.BrushHoverSubtle, "bd"));
            t.Triggers.Add(hover);
            return t;
        }

        /// <summary>
        /// A flat template without a border. The text comes from binding Content into a TextBlock's
        /// Text, so it suits buttons whose Content is a string, like the caption buttons, the title
        /// links and the start button.
        /// </summary>
        static ControlTemplate FlatHoverTemplate(double radius, string hoverBg, string hoverFg)
        {
            ControlTemplate t = new ControlTemplate(typeof(Button));
            FrameworkElementFactory border = new FrameworkElementFactory(typeof(Border));
            border.Name = "bd";
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Button.BackgroundProperty));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(radius));
            border.SetValue(FrameworkElement.SnapsToDevicePixelsProperty, true);
            FrameworkElementFactory tb = new FrameworkElementFactory(typeof(TextBlock));
            tb.Name = "tb";
            tb.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Content") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            tb.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding("Foreground") { RelativeSource = new System.Windows.Data.RelativeSource(System.Windows.Data.RelativeSourceMode.TemplatedParent) });
            tb.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            tb.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(tb);
            t.VisualTree = border;

            Trigger hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Border.BackgroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString(hoverBg)), "bd"));
            // This Setter targets the TextBlock "tb" itself. A Setter on the Button's own Foreground
            // would lose to the Foreground its callers set locally, so the text colour would not change.
            hover.Setters.Add(new Setter(TextBlock.ForegroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString(hoverFg)), "tb"));
            t.Triggers.Add(hover);
            return t;
        }

        // ============ 状态 / 联动 ============

        void SetGroup(GroupMode m) { _group = m; RefreshSegs(); SaveConfig(); }
        void SetSub(SubMode m) { _sub = m; RefreshSegs(); SaveConfig(); }
        /// <summary>
        /// Besides repainting and saving, switching to move shows the red warning under the row and
        /// switching back to copy hides it.
        /// </summary>
        void SetOp(FileOp m)
        {
            _op = m;
            RefreshSegs();
            _opWarn.Visibility = (m == FileOp.Move) ? Visibility.Visible : Visibility.Collapsed;
            SaveConfig();
        }

        /// <summary>
        /// Rebuilds each row's selection from the current fields. Exactly one entry per array is
        /// true because each field holds a single enum value, for example _sub == SubMode.Date
        /// gives false, false, true, false, false.
        /// </summary>
        void RefreshSegs()
        {
            PaintRow(_groupRow, new bool[] { _group == GroupMode.Orientation, _group == GroupMode.Resolution, _group == GroupMode.Duration, _group == GroupMode.None });
            PaintRow(_subRow, new bool[] { _sub == SubMode.Year, _sub == SubMode.YearMonth, _sub == SubMode.Date, _sub == SubMode.Format, _sub == SubMode.None });
            PaintRow(_opRow, new bool[] { _op == FileOp.Copy, _op == FileOp.Move });
        }

        /// <summary>
        /// Paints the buttons by position and stops at whichever is shorter, the row's children or
        /// the state array, so a size mismatch leaves the extra buttons unpainted instead of
        /// throwing.
        /// </summary>
        static void PaintRow(StackPanel row, bool[] states)
        {
            for (int i = 0; i < row.Children.Count && i < states.Length; i++)
                PaintSeg((Button)row.Children[i], states[i]);
        }

        /// <summary>
        /// Shows the empty-list hint when no folders are listed, and dims and disables Start while
        /// a run is active. The null checks allow calls made before BuildUi has created these
        /// controls.
        /// </summary>
        void UpdateButtons()
        {
            if (_listHint != null)
                _listHint.Visibility = (_folders.Count == 0) ? Visibility.Visible : Visibility.Collapsed;
            if (_startBtn == null) return;
            _startBtn.IsEnabled = !_running;
            _startBtn.Opacity = _running ? 0.55 : 1;
        }

        /// <summary>
        /// Sets the status text and colour and shows or hides the progress bar. It touches controls
        /// directly, so background threads must reach it through Dispatcher.BeginInvoke.
        /// </summary>
        void SetStatus(string text, string color, bool showProgress)
        {
            _status.Text = text;
            _status.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
            _progress.Visibility = showProgress ? Visibility.Visible : Visibility.Collapsed;
        }

        // ============ 文件夹 / 拖放 ============

        void CheckFfmpegAsync()
        {
            // VideoMeta.IsAvailable is read on a background thread so the window stays responsive.
            // The result is applied on the UI thread: the warning line is shown or hidden, and if
            // ffmpeg is missing a grouping that needs it is replaced.
            Thread t = new Thread(delegate()
            {
                bool ok = VideoMeta.IsAvailable;
                Dispatcher.BeginInvoke((Action)delegate
                {
                    _ffmpegWarn.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
                    // 没装 ffmpeg 就直接改成不分大类
                    if (!ok && _group != GroupMode.None)
                    {
                        // Any group other than None is switched to None here, and the switch is
                        // saved. After this, StartRun's ffmpeg check passes for the default
                        // settings.
                        _group = GroupMode.None;
                        RefreshSegs();
                        SaveConfig();
                        SetStatus("未检测到 ffmpeg，已切到「不分大类」，可以按日期或格式分组", "#B45309", false);
                    }
                });
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// FolderPicker.Pick returns null when the user cancels, and then nothing is added. The
        /// starting folder comes from LastDir.
        /// </summary>
        void AddFolder()
        {
            string dir = FolderPicker.Pick(this, "选择视频文件夹", LastDir());
            if (dir != null) AddFolderPath(dir);
        }

        /// <summary>
        /// Ignores empty or nonexistent paths and paths already in the list. The duplicate check
        /// ignores case, so "D:\Videos" and "d:\videos" count as the same folder. On success the
        /// folder is added to both lists and saved.
        /// </summary>
        void AddFolderPath(string dir)
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
            foreach (string f in _folders)
                if (string.Equals(f, dir, StringComparison.OrdinalIgnoreCase))
                {
                    SetStatus("这个文件夹已经在列表里了", "#4A5158", false);
                    return;
                }
            _folders.Add(dir);
            _folderList.Items.Add(dir);
            UpdateButtons();
            SaveConfig();
            SetStatus("已添加 " + _folders.Count + " 个文件夹", "#4A5158", false);
        }

        /// <summary>
        /// The selected index serves as the index into _folders, which works because both lists are
        /// kept in the same order. A result of -1 (nothing selected) returns early.
        /// </summary>
        void RemoveSelected()
        {
            int i = _folderList.SelectedIndex;
            if (i < 0 || i >= _folders.Count) return;
            _folders.RemoveAt(i);
            _folderList.Items.RemoveAt(i);
            UpdateButtons();
            SaveConfig();
        }

        /// <summary>
        /// The picker's starting folder: the output folder if it exists, otherwise the first source
        /// folder, otherwise null.
        /// </summary>
        string LastDir()
        {
            string o = _outBox != null ? _outBox.Text : "";
            if (!string.IsNullOrEmpty(o) && Directory.Exists(o)) return o;
            if (_folders.Count > 0) return _folders[0];
            return null;
        }

        /// <summary>
        /// Refuses drags during a run and drags that carry no file paths. Otherwise it shows the
        /// copy cursor and highlights the drop card. Marking the event handled stops other elements
        /// from changing the effect.
        /// </summary>
        void OnDragOver(object sender, DragEventArgs e)
        {
            if (_running || !e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effects = DragDropEffects.None;
                e.Handled = true;
                return;
            }
            e.Effects = DragDropEffects.Copy;
            HighlightDrop(true);
            e.Handled = true;
        }

        void OnDragLeave(object sender, DragEventArgs e)
        {
            HighlightDrop(false);
        }

        /// <summary>
        /// Folders are added as they are. A dropped video file contributes its parent folder
        /// instead. Other files are ignored. If nothing usable was dropped, an error is shown.
        /// </summary>
        void OnDrop(object sender, DragEventArgs e)
        {
            HighlightDrop(false);
            if (_running) return;
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null) return;

            int dirs = 0, files = 0;
            List<string> fileDirs = new List<string>();
            foreach (string p in paths)
            {
                // Directories are checked first, so a folder whose name ends in a video extension
                // is still added as a folder.
                if (Directory.Exists(p)) { AddFolderPath(p); dirs++; continue; }
                if (File.Exists(p) && VideoMeta.IsVideo(p))
                {
                    string d = System.IO.Path.GetDirectoryName(p);
                    if (!string.IsNullOrEmpty(d) && !fileDirs.Contains(d)) fileDirs.Add(d);
                    files++;
                }
            }
            // Several videos from one folder produce one entry in fileDirs. AddFolderPath then
            // also drops folders that are already in the list, comparing without case.
            foreach (string d in fileDirs) AddFolderPath(d);

            if (dirs + files == 0)
            {
                SetStatus("拖进来的是文件不是文件夹，且不是支持的视频格式", "#DC2626", false);
                return;
            }
            SetStatus("已添加 " + _folders.Count + " 个文件夹", "#4A5158", false);
        }

        /// <summary>
        /// Shows or clears the drop highlight. The null check covers drag events that arrive before
        /// BuildDropCard has run.
        /// </summary>
        void HighlightDrop(bool on)
        {
            if (_dropFrame == null) return;
            _dropFrame.Stroke = on ? Palette.BrushOrange : Palette.BrushBorderStrong;
            _dropFrame.StrokeThickness = on ? 2 : 1.5;
            _dropFrame.Fill = on ? Palette.BrushDropFill : Palette.BrushWhite;
            _dropMain.Text = on ? "松手就加入列表" : "把视频文件夹拖到这里";
        }

        /// <summary>
        /// Picks the output folder, starting from the current one or from LastDir. A cancelled
        /// picker changes nothing. A new choice is shown and saved at once.
        /// </summary>
        void ChooseOutput()
        {
            string dir = FolderPicker.Pick(this, "选择保存位置", string.IsNullOrEmpty(_outBox.Text) ? LastDir() : _outBox.Text);
            if (dir == null) return;
            _outBox.Text = dir;
            // Between runs, clearing _runOut makes OpenOutput open the new choice. During a run it
            // keeps pointing at where that run writes.
            if (!_running) _runOut = null;
            _openLink.Visibility = Visibility.Visible;
            SaveConfig();
        }

        /// <summary>
        /// Opens the last run's output if there is one, otherwise the folder in the box. The path
        /// is quoted so spaces survive as one explorer argument. Missing folders and launch errors
        /// are silently ignored.
        /// </summary>
        void OpenOutput()
        {
            string o = _runOut ?? _outBox.Text;
            if (Directory.Exists(o))
                try { Process.Start("explorer.exe", "\"" + o + "\""); }
                catch (Exception) { }
        }

        // ============ 整理流程（后台线程，UI 只更新状态栏，都用 Dispatcher.BeginInvoke）============

        void StartRun()
        {
            // Checks run in this order: a run already active, no source folders, no output, ffmpeg
            // needed but absent, output inside a source (asks to confirm), and move mode (asks to
            // confirm). Only after all of them does the run start.
            if (_running) return;
            if (_folders.Count == 0)
            {
                new InfoDialog(this, "还差一步", "请先添加至少一个视频文件夹。").ShowDialog();
                return;
            }
            string outDir = _outBox.Text;
            if (string.IsNullOrEmpty(outDir))
            {
                new InfoDialog(this, "还差一步", "请选择整理后的保存位置。").ShowDialog();
                return;
            }
            // Only groupings for which Classifier.GroupNeedsFfmpeg returns true are blocked. Date
            // and format sub-grouping still work without ffmpeg.
            if (Classifier.GroupNeedsFfmpeg(_group) && !VideoMeta.IsAvailable)
            {
                new InfoDialog(this, "缺少 ffmpeg",
                    "当前选了「" + GroupTitle(_group) + "」，需要 ffmpeg 才能读视频信息，而这台电脑上没有检测到。\r\n\r\n" +
                    "两个办法：① 把大类分组改成「不分大类」，按日期或格式分；② 装好 ffmpeg（ffmpeg.org）后重新开始。").ShowDialog();
                return;
            }
            // Declining the confirmation aborts before any state changes, so the form stays
            // editable and no run starts.
            if (IsInsideSources(outDir))
            {
                ConfirmDialog c = new ConfirmDialog(this,
                    "保存位置在源文件夹内",
                    "保存位置选在了要扫描的文件夹里面。整理后的视频会被放进源文件夹，下次再整理时可能被重复扫描。\r\n\r\n建议换一个源文件夹之外的位置。仍要继续吗？", "仍然继续");
                if (c.ShowDialog() != true) return;
            }
            if (_op == FileOp.Move)
            {
                ConfirmDialog c = new ConfirmDialog(this,
                    "确认移动",
                    "当前是「移动」模式：整理后原始视频会被移走，原位置不再保留。\r\n\r\n第一次使用建议先选「复制」，确认结果无误后再切换。确定继续吗？", "开始移动");
                if (c.ShowDialog() != true) return;
            }

            // The options copy the current folder list and settings into a separate object, so
            // later edits to _folders do not reach the Classifier.
            ClassifyOptions opt = new ClassifyOptions();
            opt.Sources.AddRange(_folders);
            opt.IncludeSubfolders = _subfolder.IsChecked == true;
            opt.Output = outDir;
            opt.Group = _group;
            opt.Sub = _sub;
            opt.Op = _op;
            _clf = new Classifier(opt);

            // _running is set before the thread starts, so the keep-going delegate returns true
            // from the worker's first call, and drops or a second Start click are refused.
            _running = true;
            _runStart = DateTime.Now;
            _runOut = outDir;
            _startBtn.Content = "整理中…";
            _cancelBtn.Visibility = Visibility.Visible;
            _progress.Value = 0;
            _openLink.Visibility = Visibility.Collapsed;
            UpdateButtons();
            SetStatus("正在扫描文件夹…", "#4A5158", true);

            // Classifier.Run blocks on this background thread. It reports progress through the
            // first delegate and asks whether to continue through the second, which returns
            // _running, so the run is told to stop once FinishRun clears _running.
            Thread t = new Thread(delegate()
            {
                ClassifyResult r = _clf.Run(
                    delegate(int done, int total, string name, double frac)
                    {
                        Dispatcher.BeginInvoke((Action)delegate
                        {
                            // Converts the counts to a percentage, for example done 3 of total 12
                            // gives 25. A total of 0 shows 0 instead of dividing by zero.
                            _progress.Value = (total == 0) ? 0 : (done * 100.0 / total);
                            string phase = (_clf.Phase == 0) ? "正在读取视频信息" : "正在整理";
                            SetStatus(phase + "　" + name, "#4A5158", true);
                        });
                    },
                    delegate { return _running; });
                // Posted after Run returns, so FinishRun sees the final result after the progress
                // updates queued before it.
                Dispatcher.BeginInvoke((Action)delegate { FinishRun(r); });
            });
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// The display name of a grouping, for use in the missing-ffmpeg message. Any value other
        /// than the first three falls through to the no-grouping name.
        /// </summary>
        static string GroupTitle(GroupMode g)
        {
            if (g == GroupMode.Orientation) return "横版 / 竖版";
            if (g == GroupMode.Resolution) return "按清晰度";
            if (g == GroupMode.Duration) return "按时长";
            return "不分大类";
        }

        /// <summary>
        /// Returns true when the output folder is one of the source folders or lies below one. Any
        /// exception from path normalisation counts as not inside.
        /// </summary>
        bool IsInsideSources(string outDir)
        {
            try
            {
                // Both paths get exactly one trailing backslash before the prefix test, so output
                // D:\Videos\Out matches source D:\Videos ("D:\Videos\Out\" starts with
                // "D:\Videos\"), while a sibling D:\Videos2 does not.
                string o = System.IO.Path.GetFullPath(outDir).TrimEnd('\\') + "\\";
                foreach (string f in _folders)
                {
                    string p = System.IO.Path.GetFullPath(f).TrimEnd('\\') + "\\";
                    if (o.StartsWith(p, StringComparison.OrdinalIgnoreCase)) return true;
                }
            }
            catch (Exception) { }
            return false;
        }

        /// <summary>
        /// Only asks the classifier to stop and changes the status. The buttons reset only when the
        /// worker finishes and FinishRun runs.
        /// </summary>
        void CancelRun()
        {
            if (_clf != null) _clf.Cancel();
            SetStatus("正在停止…", "#4A5158", true);
        }

        /// <summary>
        /// Runs on the UI thread once the worker returns. It restores the idle buttons first, then
        /// reports one of three outcomes: a fatal error (status plus dialog), cancelled (status
        /// only), or completed (status plus summary dialog).
        /// </summary>
        void FinishRun(ClassifyResult r)
        {
            _running = false;
            _startBtn.Content = "开始整理";
            _cancelBtn.Visibility = Visibility.Collapsed;
            _progress.Visibility = Visibility.Collapsed;
            UpdateButtons();

            // A fatal error means the run could not start, so only the error is shown, and the
            // open-output link stays hidden.
            if (!string.IsNullOrEmpty(r.FatalError))
            {
                SetStatus("没能开始：" + r.FatalError, "#DC2626", false);
                new InfoDialog(this, "出错了", r.FatalError).ShowDialog();
                return;
            }

            double sec = r.Elapsed.TotalSeconds;
            // Below 0.95 s the time shows as under one second, below 60 s as rounded seconds (42.6
            // gives 43), and otherwise as whole minutes plus seconds (125 s gives 2 minutes 5
            // seconds).
            string dur = sec < 0.95 ? "1 秒以内" : (sec < 60) ? (Math.Round(sec) + " 秒")
                : (Math.Floor(r.Elapsed.TotalMinutes) + " 分 " + r.Elapsed.Seconds + " 秒");

            // A stopped run still reports how many files it wrote and offers to open the output,
            // since part of the work may already be there.
            if (r.Cancelled)
            {
                SetStatus("已停止：处理 " + r.Written + " 个，用时 " + dur, "#4A5158", false);
                _openLink.Visibility = Visibility.Visible;
                return;
            }

            string line = "完成：处理 " + r.Written + " 个";
            if (r.Skipped > 0) line += "，跳过重复 " + r.Skipped + " 个";
            if (r.Failed > 0) line += "，失败 " + r.Failed + " 个";
            line += "，用时 " + dur;
            // The status line turns amber when any file failed and green otherwise. Skipped
            // duplicates alone keep it green.
            SetStatus(line, r.Failed > 0 ? "#B45309" : "#2E7D32", false);
            _openLink.Visibility = Visibility.Visible;

            StringBuilder sb = new StringBuilder();
            sb.Append("共扫描 ").Append(r.Total).Append(" 个视频。\r\n");
            sb.Append("已整理 ").Append(r.Written).Append(" 个");
            if (r.Skipped > 0) sb.Append("，跳过 ").Append(r.Skipped).Append(" 个重复视频");
            if (r.Failed > 0) sb.Append("，").Append(r.Failed).Append(" 个失败");
            sb.Append("。\r\n\r\n保存位置：").Append(_runOut);
            // The dialog lists at most the first three failure messages, so a long failure list
            // cannot make it huge.
            if (r.Failures.Count > 0)
            {
                sb.Append("\r\n\r\n有文件处理失败，例如：\r\n");
                for (int i = 0; i < Math.Min(3, r.Failures.Count); i++)
                    sb.Append("· ").Append(r.Failures[i]).Append("\r\n");
            }
            new InfoDialog(this, r.Skipped > 0 ? "整理完成（已跳过重复）" : "整理完成", sb.ToString()).ShowDialog();
        }

        // ============ 关于 / 声明 / 捐赠 ============

        void ShowAbout()
        {
            new AboutDialog(this).ShowDialog();
        }

        /// <summary>
        /// Shows the fixed privacy and licence statement in an InfoDialog. Nothing is read from
        /// disk or settings.
        /// </summary>
        void ShowLegal()
        {
            string legal =
                "本软件仅在本地处理视频，不会读取、上传或收集任何视频内容。\r\n\r\n" +
                "收集的信息：仅在您本机的用户目录保存界面设置（上次选择的文件夹与分组方式），以及出错时的崩溃日志文件，用于本地排查问题。软件不包含任何联网上报功能。\r\n\r\n" +
                "读取视频的分辨率、时长和方向时，会调用您电脑上已安装的 ffmpeg（独立进程）。ffmpeg 不随本软件分发，本软件也不包含它的任何代码。\r\n\r\n" +
                "第三方组件：\r\n" +
                "· .NET Framework 4.8（Windows 10/11 系统组件，安装包内不含运行时文件）\r\n" +
                "· SolvaLio Sans SC 字体（基于 Noto Sans SC / 思源黑体，SIL Open Font License 1.1，免费商用）\r\n" +
                "· 不含任何 GPL / AGPL 等传染性许可代码\r\n\r\n" +
                "字体许可全文随安装包分发（fonts\\OFL.txt）。\r\n\r\n" +
                "本软件不提供任何形式的担保；使用「移动」模式整理视频前，建议先用「复制」模式验证结果。";
            new InfoDialog(this, "法律声明", legal).ShowDialog();
        }

        /// <summary>
        /// Shows the donate dialog at most once per calendar day, and never when AppInfo.IsPackaged
        /// is true. Any error, including one from the dialog, is ignored, so startup continues.
        /// </summary>
        void MaybeShowDonate()
        {
            if (AppInfo.IsPackaged) return;
            try
            {
                string today = DateTime.Now.ToString("yyyy-MM-dd");
                string cfg = ReadCfg();
                if (cfg.IndexOf("donate_date=" + today, StringComparison.Ordinal) >= 0) return;
                // Today's date is written before the dialog opens, so closing or crashing out of
                // the dialog does not bring it back on the next start that day. SaveConfig keeps
                // this key because SetCfg keeps every line it is not replacing.
                WriteCfg(cfg, "donate_date", today);
                new DonateDialog(this).ShowDialog();
            }
            catch (Exception) { }
        }

        // ============ 配置 ============

        void LoadConfig()
        {
            string cfg = ReadCfg();
            string v = GetCfg(cfg, "output");
            if (!string.IsNullOrEmpty(v))
            {
                _outBox.Text = v;
                if (Directory.Exists(v)) _openLink.Visibility = Visibility.Visible;
            }
            v = GetCfg(cfg, "group");
            // Only non-default values are matched. "orientation" and any unknown text leave _group
            // at Orientation, and in the same way sub falls back to None and op to Copy.
            if (v == "resolution") _group = GroupMode.Resolution;
            else if (v == "duration") _group = GroupMode.Duration;
            else if (v == "none") _group = GroupMode.None;
            v = GetCfg(cfg, "sub");
            if (v == "year") _sub = SubMode.Year;
            else if (v == "yearmonth") _sub = SubMode.YearMonth;
            else if (v == "date") _sub = SubMode.Date;
            else if (v == "format") _sub = SubMode.Format;
            v = GetCfg(cfg, "op");
            if (v == "move") _op = FileOp.Move;
            v = GetCfg(cfg, "subfolder");
            _subfolder.IsChecked = (v == "1");
            v = GetCfg(cfg, "folders");
            // Folders are stored joined by '|'. Entries that are empty, no longer exist, or repeat
            // an exact earlier entry are dropped, so the restored list may be shorter than the
            // saved one.
            if (!string.IsNullOrEmpty(v))
                foreach (string f in v.Split('|'))
                    if (f.Length > 0 && Directory.Exists(f) && !_folders.Contains(f))
                    {
                        _folders.Add(f);
                        _folderList.Items.Add(f);
                    }
            // Repaints the segments, the move warning, the list hint and the Start button from the
            // loaded fields, since the fields were set directly and not through the Set* methods.
            RefreshSegs();
            _opWarn.Visibility = (_op == FileOp.Move) ? Visibility.Visible : Visibility.Collapsed;
            UpdateButtons();
        }

        /// <summary>
        /// Writes every form setting back into the existing file text, keeping unrelated keys such
        /// as donate_date. All errors are ignored, so a failed write only loses persistence.
        /// </summary>
        void SaveConfig()
        {
            try
            {
                if (_outBox == null) return;
                string cfg = ReadCfg();
                cfg = SetCfg(cfg, "output", _outBox.Text);
                cfg = SetCfg(cfg, "group", (_group == GroupMode.Resolution) ? "resolution" : (_group == GroupMode.Duration) ? "duration" : (_group == GroupMode.None) ? "none" : "orientation");
                cfg = SetCfg(cfg, "sub", (_sub == SubMode.Year) ? "year" : (_sub == SubMode.YearMonth) ? "yearmonth" : (_sub == SubMode.Date) ? "date" : (_sub == SubMode.Format) ? "format" : "none");
                cfg = SetCfg(cfg, "op", (_op == FileOp.Move) ? "move" : "copy");
                cfg = SetCfg(cfg, "subfolder", _subfolder.IsChecked == true ? "1" : "0");
                // Folder paths are joined with '|' here and split on '|' again in LoadConfig.
                cfg = SetCfg(cfg, "folders", string.Join("|", _folders.ToArray()));
                File.WriteAllText(CfgPath, cfg, Encoding.UTF8);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Returns the whole config text, or an empty string when the file is missing or cannot be
        /// read. Callers then see every key as absent.
        /// </summary>
        static string ReadCfg()
        {
            try { if (File.Exists(CfgPath)) return File.ReadAllText(CfgPath); }
            catch (Exception) { }
            return "";
        }

        /// <summary>
        /// Returns the value of the first line whose trimmed text starts with "key=". Trim also
        /// removes the '\r' left by splitting CRLF text on '\n'. A missing key gives "", the same
        /// as an empty value.
        /// </summary>
        static string GetCfg(string cfg, string key)
        {
            foreach (string line in cfg.Split('\n'))
            {
                string s = line.Trim();
                if (s.StartsWith(key + "=", StringComparison.Ordinal))
                    return s.Substring(key.Length + 1);
            }
            return "";
        }

        /// <summary>
        /// Rewrites the text with key set to value. Blank lines are dropped, every line with that
        /// key is replaced, and the key is appended when absent. For example,
        /// "output=D:\a\r\ngroup=none\r\n" with key group and value duration becomes
        /// "output=D:\a\r\ngroup=duration\r\n".
        /// </summary>
        static string SetCfg(string cfg, string key, string value)
        {
            List<string> lines = new List<string>();
            bool found = false;
            foreach (string l in cfg.Split('\n'))
            {
                string s = l.Trim();
                if (s.Length == 0) continue;
                if (s.StartsWith(key + "=", StringComparison.Ordinal)) { lines.Add(key + "=" + value); found = true; }
                else lines.Add(s);
            }
            if (!found) lines.Add(key + "=" + value);
            return string.Join("\r\n", lines.ToArray()) + "\r\n";
        }

        /// <summary>
        /// Sets one key and writes the file immediately, ignoring errors. It is used for
        /// donate_date, outside the form settings that SaveConfig writes.
        /// </summary>
        static void WriteCfg(string cfg, string key, string value)
        {
            try { File.WriteAllText(CfgPath, SetCfg(cfg, key, value), Encoding.UTF8); }
            catch (Exception) { }
        }

        /// <summary>
        /// Passes a corner preference for this window's handle to DWM through
        /// Dwm.DwmSetWindowAttribute. Any exception is swallowed, so the window still opens if the
        /// call is not available.
        /// </summary>
        void EnableRoundCorners()
        {
            try
            {
                IntPtr h = new WindowInteropHelper(this).Handle;
                int pref = 2;
                Dwm.DwmSetWindowAttribute(h, 33, ref pref, 4);
            }
            catch (Exception) { }
        }
    }

}
