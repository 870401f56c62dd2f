/*
 * Starts the WPF app on an STA thread and resolves the per-user data folder that holds crash.log.
 * It takes a named mutex so that a second launch tries to bring the running instance's window
 * forward and exits. Otherwise it installs app-wide button and scrollbar styles and runs the main
 * window. WriteCrash serves the AppDomain handler, the dispatcher handler and the outer catch, so
 * each exception that reaches one of them appends one timestamped block to the same log.
 * SingleInstance finds the other instance's top-level window by title through user32 enumeration
 * and skips windows owned by the current process.
 */
using System;
using System.Reflection;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;

namespace SolvaLio.VideoHelper
{
    public static class App
    {
        // STA 不能省：WPF 窗口依赖此线程模型。
        [STAThread]
        public static void Main(string[] args)
        {
            // UserDir creates the folder as a side effect, so the log path is usable before
            // anything else runs; this read sits outside the try, so an exception here is not
            // logged.
            string data = AppInfo.UserDir;
            string log = Path.Combine(data, "crash.log");

            try
            {
                AppDomain.CurrentDomain.UnhandledException += delegate (object s, UnhandledExceptionEventArgs ev)
                {
                    WriteCrash(log, ev.ExceptionObject as Exception);
                };

                bool first;
                // With initiallyOwned true, first comes back true only when this call created the
                // named mutex; false means the name already existed when this process started.
                var single = new Mutex(true, "SolvaLio.VideoHelper.Wpf.Instance", out first);

                try
                {
                    // A second instance exits only when an existing window was found; if
                    // TryActivateExisting gives up after its retries, this process carries on and
                    // opens its own window.
                    if (!first && SingleInstance.TryActivateExisting())
                    {
                        Environment.Exit(0);
                        return;
                    }

                    var app = new Application();

                    // 去掉 Win10 WPF 默认焦点框，换成细滚动条
                    InstallGlobalStyles(app);

                    var win = new MainWindow();
                    // UI-thread exceptions are logged and the user is shown the log path; Handled
                    // = true keeps the dispatcher running, so the app continues after the error.
                    // The message box is wrapped because showing it can itself throw.
                    app.DispatcherUnhandledException += delegate (object s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs ev)
                    {
                        WriteCrash(log, ev.Exception);
                        try
                        {
                            MessageBox.Show("程序遇到一个内部错误，已拦截并继续运行。\r\n日志已保存到：\r\n" + log,
                                "元圭视频助手", MessageBoxButton.OK, MessageBoxImage.Warning);
                        }
                        catch { }
                        ev.Handled = true;
                    };
                    app.Run(win);

                    // Keeps the mutex object reachable until Run returns, so the named object
                    // stays held for the app's lifetime.
                    GC.KeepAlive(single);
                }
                finally
                {
                    if (single != null)
                    {
                        single.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                WriteCrash(log, ex);
                throw;
            }
        }

        /// <summary>
        /// Both styles are keyed by their Type, which makes them the implicit style for every
        /// Button and ScrollBar that has no explicit Style. If parsing or adding the scrollbar
        /// style throws, the stock scrollbar stays and startup continues.
        /// </summary>
        private static void InstallGlobalStyles(Application app)
        {
            // 去掉按钮按下后出现的蓝色虚线聚焦框（Win10 下 WPF 默认）
            var noFocus = new Style(typeof(System.Windows.Controls.Button));
            noFocus.Setters.Add(new Setter(FrameworkElement.FocusVisualStyleProperty, null));
            app.Resources.Add(typeof(System.Windows.Controls.Button), noFocus);

            // 细滚动条：白底上自带的宽滚动条太糙。只覆盖 ScrollBar 的拇指/轨道外观，
            // 不改滚动行为，任何滚动区（表格、文本框、ComboBox 弹层）都会套用
            try
            {
                app.Resources.Add(typeof(System.Windows.Controls.Primitives.ScrollBar), BuildScrollBarStyle());
            }
            catch { }
        }

        // 细滚动条：白底上自带的宽滚动条太糙。只改外观，不改滚动行为
        private static Style BuildScrollBarStyle()
        {
            // XAML is used so the thumb template can be shared by both track templates through
            // StaticResource inside Style.Resources. Each template holds only a Track named
            // PART_Track with a rounded thumb. The Orientation triggers choose the template and
            // fix the bar at 8 units wide (vertical) or 8 high (horizontal).
            string s =
                "\n<Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\n" +
                "       xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'\n" +
                "       TargetType='{x:Type ScrollBar}'>\n" +
                "  <Style.Resources>\n" +
                "    <ControlTemplate x:Key='ThumbTpl' TargetType='{x:Type Thumb}'>\n" +
                "      <Border Background='#C9CDD4' CornerRadius='4' Margin='1'/>\n" +
                "    </ControlTemplate>\n" +
                "    <ControlTemplate x:Key='VBar' TargetType='{x:Type ScrollBar}'>\n" +
                "      <Grid Background='Transparent'>\n" +
                "        <Track x:Name='PART_Track' IsDirectionReversed='True'>\n" +
                "          <Track.Thumb>\n" +
                "            <Thumb Template='{StaticResource ThumbTpl}'/>\n" +
                "          </Track.Thumb>\n" +
                "        </Track>\n" +
                "      </Grid>\n" +
                "    </ControlTemplate>\n" +
                "    <ControlTemplate x:Key='HBar' TargetType='{x:Type ScrollBar}'>\n" +
                "      <Grid Background='Transparent'>\n" +
                "        <Track x:Name='PART_Track' Orientation='Horizontal'>\n" +
                "          <Track.Thumb>\n" +
                "            <Thumb Template='{StaticResource ThumbTpl}'/>\n" +
                "          </Track.Thumb>\n" +
                "        </Track>\n" +
                "      </Grid>\n" +
                "    </ControlTemplate>\n" +
                "  </Style.Resources>\n" +
                "  <Style.Triggers>\n" +
                "    <Trigger Property='Orientation' Value='Vertical'>\n" +
                "      <Setter Property='Width' Value='8'/>\n" +
                "      <Setter Property='Template' Value='{StaticResource VBar}'/>\n" +
                "    </Trigger>\n" +
                "    <Trigger Property='Orientation' Value='Horizontal'>\n" +
                "      <Setter Property='Height' Value='8'/>\n" +
                "      <Setter Property='Template' Value='{StaticResource HBar}'/>\n" +
                "    </Trigger>\n" +
                "  </Style.Triggers>\n" +
                "</Style>";
            return (Style)System.Windows.Markup.XamlReader.Parse(s);
        }

        /// <summary>
        /// Appends rather than overwrites, so the log holds one block per call: a header with local
        /// time and assembly version, then ex.ToString(), or "unknown" when the caller passed null.
        /// Every error, including an unwritable log, is swallowed, so logging never throws from
        /// inside a crash handler.
        /// </summary>
        private static void WriteCrash(string log, Exception ex)
        {
            try
            {
                string ver;
                try { ver = Assembly.GetExecutingAssembly().GetName().Version.ToString(); }
                catch { ver = "?"; }

                string body = "==== " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")
                    + "  v" + ver + " ====\r\n" + (ex == null ? "unknown" : ex.ToString()) + "\r\n\r\n";
                File.AppendAllText(log, body);
            }
            catch { }
        }
    }

    internal static class SingleInstance
    {
        private delegate bool EnumProc(IntPtr hwnd, IntPtr lparam);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr lparam);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr hwnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hwnd, StringBuilder sb, int max);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr hwnd, int cmd);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("kernel32.dll")] private static extern int GetCurrentProcessId();
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hwnd);

        // Mutex 持有进程可能是隐藏到托盘的旧实例；按标题找到它的窗口并把它唤回前台
        public static bool TryActivateExisting()
        {
            // Up to four attempts, with a 300 ms sleep after each miss, so a fully failed search
            // waits about 1.2 s in total; this gives an instance that has just started time to
            // create its titled window.
            for (int i = 0; i < 4; i++)
            {
                IntPtr main = FindMainWindow();
                if (main != IntPtr.Zero)
                {
                    try
                    {
                        if (IsIconic(main)) ShowWindow(main, 9);
                        if (!IsWindowVisible(main)) ShowWindow(main, 5);
                        SetForegroundWindow(main);
                    }
                    catch { }
                    return true;
                }
                try { Thread.Sleep(300); } catch { }
            }
            return false;
        }

        private static IntPtr FindMainWindow()
        {
            uint self = (uint)GetCurrentProcessId();
            IntPtr found = IntPtr.Zero;
            try
            {
                // Returning true continues the enumeration and false stops it. The search stops at
                // the first visible window whose title contains the app name; otherwise found
                // keeps the first hidden match. Example: hidden A then visible B gives B, while
                // only hidden A gives A.
                EnumWindows(delegate (IntPtr h, IntPtr l)
                {
                    uint pid; GetWindowThreadProcessId(h, out pid);
                    if (pid == self) return true;
                    StringBuilder sb = new StringBuilder(256); GetWindowText(h, sb, 256);
                    if (sb.ToString().IndexOf("元圭视频助手", StringComparison.Ordinal) < 0) return true;
                    // 优先可见窗口；只有隐藏窗口就先记下，继续找可见的
                    if (IsWindowVisible(h)) { found = h; return false; }
                    if (found == IntPtr.Zero) found = h;
                    return true;
                }, IntPtr.Zero);
            }
            catch { }
            return found;
        }
    }
}
