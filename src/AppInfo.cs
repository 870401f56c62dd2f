/*
 * Holds the app's constant identity strings and release notes, plus two values read from the
 * environment: whether the process runs with a package identity, which is checked once and cached,
 * and the per-user data folder that App uses for crash.log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SolvaLio.VideoHelper
{
    public static class AppInfo
    {
        public const string Name = "元圭视频助手";
        public const string Version = "2.0.0";
        public const string DataDirName = "元圭视频助手";
        public const string SiteUrl = "https://www.video-tool.example/video.html";
        public const string DonateUrl = "https://www.video-tool.example/#donate";

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref uint length, StringBuilder name);

        /// <summary>
        /// Cache for IsPackaged: -1 means not checked yet, 1 packaged, 0 not packaged; concurrent
        /// first reads simply compute the same value again.
        /// </summary>
        private static int _packaged = -1;
        public static bool IsPackaged
        {
            get
            {
                if (_packaged >= 0) return _packaged == 1;
                bool p = false;
                try
                {
                    uint len = 0;
                    int rc = GetCurrentPackageFullName(ref len, null);
                    // With a zero length and a null buffer the call only probes for identity; any
                    // return code other than these two counts as packaged, and a failing P/Invoke
                    // counts as unpackaged.
                    p = (rc != 15700 && rc != 87); // 15700 = 进程没有包标识
                }
                catch { p = false; }
                _packaged = p ? 1 : 0;
                return p;
            }
        }

        public static string UserDir
        {
            get
            {
                // Resolved on every read. CreateDirectory does nothing when the folder exists, and
                // a failure to create it is swallowed, so callers always get the path back even
                // when the folder is missing.
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string dir = Path.Combine(root, DataDirName);
                try { Directory.CreateDirectory(dir); } catch { }
                return dir;
            }
        }

        public static void OpenUrl(string url)
        {
            try { Process.Start(url); } catch { }
        }

        // ---------- 版本记录 ----------
        // 每条：版本号、日期、要点。随程序发布。
        public static readonly string[][] Changelog = new string[][]
        {
            new string[]{ "v2.0.0", "2026-11", "内核与界面全部重写，改为原生 Windows 程序",
                "安装包体积大幅缩小，启动不再解压", "横竖版判定改用旋转标记交换宽高，手机竖拍视频不再分错",
                "整理过程可随时取消，重复视频自动跳过不再堆副本" },
            new string[]{ "v1.0.0", "2026-10", "修复未安装 ffmpeg 时仍执行分类的问题", "界面配色统一为品牌橙" }
        };
    }
}
