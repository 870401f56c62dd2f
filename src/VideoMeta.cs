using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace SolvaLio.VideoHelper
{
    /// <summary>
    /// Reads video info by running the ffprobe that comes with the user's own ffmpeg, as a
    /// separate process with no window. Nothing leaves the machine.
    /// </summary>
    public static class VideoMeta
    {
        // 拖放卡片上写的「20 多种格式」
        private static readonly HashSet<string> VideoExts = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".mp4", ".mov", ".avi", ".mkv", ".webm", ".m4v", ".wmv", ".flv", ".f4v", ".3gp", ".3g2", ".mpg",
            ".mpeg", ".m2ts", ".mts", ".ts", ".vob", ".ogv", ".rm", ".rmvb", ".asf", ".divx", ".mxf"
        };

        /// <summary>
        /// Worked out once, on first read, from whichever thread reads it first.
        /// </summary>
        private static readonly Lazy<bool> Available = new Lazy<bool>(delegate
        {
            try { return RunProbe("-version") != null; }
            catch (Exception) { return false; }
        });

        public static bool IsVideo(string path)
        {
            return VideoExts.Contains(Path.GetExtension(path));
        }

        /// <summary>
        /// True when ffprobe starts from PATH and answers -version.
        /// </summary>
        public static bool IsAvailable
        {
            get { return Available.Value; }
        }

        /// <summary>
        /// Index i of the result holds files[i]'s info, or null where ffprobe fails or finds no
        /// video stream. keepGoing is checked before each file; once it returns false the files
        /// probed so far are returned, so the array can be shorter than files.
        /// </summary>
        public static VideoInfo[] ProbeAll(List<string> files, Action<int, int, string, double> report, Func<bool> keepGoing)
        {
            List<VideoInfo> infos = new List<VideoInfo>();
            for (int i = 0; i < files.Count; i++)
            {
                if (keepGoing != null && !keepGoing()) break;
                infos.Add(Probe(files[i]));
                if (report != null) report(i + 1, files.Count, Path.GetFileName(files[i]), 0);
            }
            return infos.ToArray();
        }

        private static VideoInfo Probe(string file)
        {
            string output;
            try
            {
                output = RunProbe("-v error -select_streams v:0 -show_entries stream=width,height:stream_tags=rotate,creation_time:stream_side_data=rotation:format=duration:format_tags=creation_time -of default=noprint_wrappers=1 \"" + file + "\"");
            }
            catch (Exception) { return null; }
            if (output == null) return null;

            // 每行一个 key=value；流和容器的 creation_time 都叫 TAG:creation_time，取先读到的
            VideoInfo info = new VideoInfo();
            bool hasVideo = false;
            foreach (string line in output.Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                double d;
                bool isNumber = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d);
                if (key == "width") { hasVideo = true; if (isNumber) info.Width = (int)d; }
                else if (key == "height" && isNumber) info.Height = (int)d;
                else if ((key == "rotation" || key == "TAG:rotate") && isNumber) info.Rotation = d;
                else if (key == "duration" && isNumber) info.Duration = d;
                else if (key == "TAG:creation_time" && info.CreationTime == null) info.CreationTime = value;
            }
            return hasVideo ? info : null;
        }

        /// <summary>
        /// Returns ffprobe's standard output, or null when it exits with an error. Throws when
        /// ffprobe cannot be started.
        /// </summary>
        private static string RunProbe(string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo("ffprobe", args);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                // 错误输出异步读掉，免得管道写满把 ffprobe 卡住
                p.ErrorDataReceived += delegate { };
                p.BeginErrorReadLine();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return p.ExitCode == 0 ? output : null;
            }
        }
    }

    /// <summary>
    /// What ffprobe reported for a file's first video stream; each group property names a folder.
    /// </summary>
    public sealed class VideoInfo
    {
        public int Width;
        public int Height;
        public double Rotation;      // 显示矩阵或旧 rotate 标记的旋转角度
        public double Duration;      // 秒；0 表示没读到
        public string CreationTime;  // ffprobe 原样输出，如 2023-05-06T12:00:00.000000Z

        public string OrientationGroup
        {
            get
            {
                if (Width <= 0 || Height <= 0) return "未知";
                // 手机竖拍的视频宽高是横的，靠旋转标记认方向：±90 / ±270 先交换宽高
                bool turned = Math.Abs(Rotation) % 180 == 90;
                int w = turned ? Height : Width, h = turned ? Width : Height;
                return w >= h ? "横版" : "竖版";
            }
        }

        /// <summary>
        /// By the short edge, so 1280×720 and 720×1280 are both 720p.
        /// </summary>
        public string ResolutionGroup
        {
            get
            {
                if (Width <= 0 || Height <= 0) return "未知";
                int edge = Math.Min(Width, Height);
                if (edge >= 2160) return "4K";
                if (edge >= 1440) return "2K";
                if (edge >= 1080) return "1080p";
                if (edge >= 720) return "720p";
                return "标清";
            }
        }

        public string DurationGroup
        {
            get
            {
                if (Duration <= 0) return "未知";
                return Duration <= 60 ? "短片" : "长片";  // 1 分钟以内算短片
            }
        }

        /// <summary>
        /// creation_time in local time where one was read and parses (a time without a zone is
        /// taken as UTC), else fallback.
        /// </summary>
        public DateTime EffectiveTime(DateTime fallback)
        {
            DateTime t;
            if (CreationTime != null && DateTime.TryParse(CreationTime, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out t))
                return t;
            return fallback;
        }
    }
}
