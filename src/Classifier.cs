/*
 * Sorts video files from the source folders into output\group\sub folders by copying or moving
 * them. Run scans the sources and, when needed, probes every file through VideoMeta first. It then
 * files each one, taking the group from orientation, resolution or duration and the sub-folder
 * from the extension or a date. ClassifyResult carries counts, up to 20 failure messages and any
 * fatal error back to the caller. Cancel and keepRunning are checked between files and between
 * copy chunks, and Phase can be read from another thread to tell probing from filing.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SolvaLio.VideoHelper
{
    /// <summary>Main folder grouping; None puts every file in 全部视频.</summary>
    public enum GroupMode { Orientation, Resolution, Duration, None }

    /// <summary>Sub-folders under each group.</summary>
    public enum SubMode { None, Year, YearMonth, Date, Format }

    public enum FileOp { Copy, Move }

    public sealed class ClassifyOptions
    {
        public List<string> Sources = new List<string>();  // 要整理的文件夹
        public string Output = "";                          // 整理结果保存位置
        public bool IncludeSubfolders;
        public GroupMode Group;                             // 横竖版 / 分辨率 / 时长
        public SubMode Sub = SubMode.None;                  // 子文件夹：无 / 格式 / 日期
        public FileOp Op;                                   // 复制 / 移动
    }

    public sealed class ClassifyResult
    {
        /// <summary>
        /// Total is the number of scanned videos; Processed, Skipped and Failed count outcomes, so
        /// after a cancel their sum is below Total.
        /// </summary>
        public int Total;
        public int Processed;
        public int Skipped;
        public int Failed;
        public bool Cancelled;
        public string FatalError;   // 目标盘不可写等致命错误时填充，GUI 据此显示而不是崩溃
        public List<string> Failures = new List<string>();
        public TimeSpan Elapsed;

        public int Written { get { return Processed; } }
    }

    public sealed class Classifier
    {
        private readonly ClassifyOptions _o;
        /// <summary>
        /// Volatile because Cancel is called from another thread while Run loops. It is only ever
        /// set, so a later Run on the same instance reports Cancelled before filing any file.
        /// </summary>
        private volatile bool _cancel;
        private volatile int _phase;  // 0=读取文件信息 1=整理文件

        public Classifier(ClassifyOptions options) { _o = options; }

        public int Phase { get { return _phase; } }

        public void Cancel() { _cancel = true; }

        // 横竖版 / 分辨率 / 时长 / 按日期分文件夹 都要读出真实宽高、时长、拍摄时间，必须先探测。
        public static bool NeedProbe(GroupMode g, SubMode s)
        {
            // Example: Group None with Sub Format returns false, so Run never calls ProbeAll and
            // files go straight to 全部视频\MP4 and similar folders.
            if (g == GroupMode.Orientation || g == GroupMode.Resolution || g == GroupMode.Duration) return true;
            return s == SubMode.Year || s == SubMode.YearMonth || s == SubMode.Date;
        }

        // 横竖版 / 分辨率 / 时长分组都依赖 ffmpeg 读出的值；没有 ffmpeg 只能一律归到“未知”
        public static bool GroupNeedsFfmpeg(GroupMode g)
        {
            return g == GroupMode.Orientation || g == GroupMode.Resolution || g == GroupMode.Duration;
        }

        // 扫描要整理的视频。error 非空表示虽扫到了文件但有文件夹读不了，由调用方提示
        public List<string> Scan(out string error)
        {
            error = null;
            List<string> found = new List<string>();
            foreach (string root in _o.Sources)
            {
                if (!Directory.Exists(root)) continue;
                try
                {
                    if (_o.IncludeSubfolders)
                    {
                        // AllDirectories reads the whole tree in one call, so one inaccessible
                        // subfolder makes it throw and no file from that source root is added;
                        // only the last failing root's message survives in error.
                        foreach (string f in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                        {
                            if (VideoMeta.IsVideo(f)) found.Add(f);
                        }
                    }
                    else
                    {
                        foreach (string f in Directory.GetFiles(root))
                        {
                            if (VideoMeta.IsVideo(f)) found.Add(f);
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = "读取文件夹失败：" + root + "\r\n" + ex.Message;
                }
            }
            // Sorted case-insensitively so the file order, and with it progress order and which
            // same-named file gets which _N suffix, is the same on every run.
            found.Sort(StringComparer.OrdinalIgnoreCase);
            return found;
        }

        /// <summary>
        /// report gets (done, total, name, fraction) with total equal to twice the file count: the
        /// first half is probing, the second half is filing. With 10 files, probing reports up to
        /// 10 of 20, and file i reports 10+i while copying and 10+i+1 once done. Without probing
        /// the bar starts at half. keepRunning returning false cancels; it is checked before each file
        /// and each copy chunk.
        /// </summary>
        public ClassifyResult Run(Action<int, int, string, double> report, Func<bool> keepRunning)
        {
            DateTime t0 = DateTime.Now;
            ClassifyResult result = new ClassifyResult();

            string scanError;
            List<string> files = Scan(out scanError);
            result.Total = files.Count;
            // A scan error is fatal only when nothing was found; with at least one file the
            // message is dropped and Run proceeds with what was scanned.
            if (!string.IsNullOrEmpty(scanError) && result.Total == 0)
            {
                result.FatalError = scanError;
                return result;
            }

            string root = _o.Output;
            try { Directory.CreateDirectory(root); }
            catch (Exception ex)
            {
                result.FatalError = "无法创建保存位置：" + root + "\r\n" + ex.Message;
                return result;
            }

            // 取消按钮只设 _cancel，探测和复制途中也要看它，不能只看 keepRunning
            Func<bool> keepGoing = delegate { return !_cancel && (keepRunning == null || keepRunning()); };

            // 第一遍：探测视频信息
            bool needProbe = NeedProbe(_o.Group, _o.Sub) && VideoMeta.IsAvailable;
            // infos stays null when probing is skipped, for example when VideoMeta is unavailable.
            // GroupName then files everything under 未知 for the three probing modes, and date
            // sub-folders use the file's modification time.
            VideoInfo[] infos = null;
            if (needProbe && files.Count > 0)
            {
                _phase = 0;
                infos = VideoMeta.ProbeAll(files, delegate (int done, int total, string name, double frac)
                {
                    // ProbeAll's total is doubled so probing fills only the first half of the bar,
                    // and its fraction argument is replaced by 0.
                    if (report != null) report(done, total * 2, name, 0);
                }, keepGoing);
                if (_cancel || keepRunning != null && !keepRunning())
                {
                    result.Cancelled = true;
                    result.Elapsed = DateTime.Now - t0;
                    return result;
                }
            }

            _phase = 1;
            for (int i = 0; i < files.Count; i++)
            {
                if (_cancel || keepRunning != null && !keepRunning())
                {
                    result.Cancelled = true;
                    break;
                }
                string path = files[i];
                VideoInfo info = infos != null && i < infos.Length ? infos[i] : null;

                try
                {
                    string group = GroupName(info);
                    string sub = SubName(info, path);

                    // 拼出 <保存位置>\<种类>\<子文件夹>
                    string dir = string.IsNullOrEmpty(sub) ? Path.Combine(root, group) : Path.Combine(root, group, sub);
                    Directory.CreateDirectory(dir);

                    string name = Path.GetFileName(path);
                    string dest = Path.Combine(dir, name);
                    bool skip = false;
                    // 反复点「开始」会堆出 xxx_1.mp4 xxx_2.mp4...；这里直接跳过判定为相同的文件，
                    // 让结果保持幂等（多次点击结果不变）
                    if (File.Exists(dest))
                    {
                        // Equal sizes count the file as Skipped and leave the source in place even
                        // for Move. Different sizes send the file to the first free name_N.
                        // Example: clip.mp4 exists with another size and clip_1.mp4 exists, so
                        // dest becomes clip_2.mp4.
                        if (SameFile(dest, path)) skip = true;
                        else dest = UniquePath(dir, name);
                    }

                    if (skip)
                    {
                        result.Skipped++;
                    }
                    else if (_o.Op == FileOp.Move && SameVolume(path, dest))
                    {
                        // 同盘移动是原子改名，秒级完成且不复制，无需进度
                        File.Move(path, dest);
                        result.Processed++;
                    }
                    else
                    {
                        // i is copied into idx for the delegate; the byte fraction becomes
                        // report's last argument, and when the source size could not be read
                        // (total 0) the fraction reported is 1.
                        int idx = i;
                        Action<long, long> prog = delegate (long done, long size)
                        {
                            if (report == null) return;
                            double f = size > 0 ? (double)done / size : 1;
                            report(files.Count + idx, files.Count * 2, name, f);
                        };
                        CopyWithProgress(path, dest, prog, keepGoing);
                        // A cross-volume Move is copy then delete, and the source is deleted only
                        // after CopyWithProgress returns without throwing, so a cancelled or
                        // failed copy leaves the source intact.
                        if (_o.Op == FileOp.Move) File.Delete(path);
                        result.Processed++;
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancelling inside the copy ends the loop without counting the file as
                    // Failed.
                    result.Cancelled = true;
                    break;
                }
                catch (Exception ex)
                {
                    result.Failed++;
                    // Failed keeps counting past 20, but only the first 20 messages are kept.
                    if (result.Failures.Count < 20) result.Failures.Add(Path.GetFileName(path) + "：" + ex.Message);
                }

                if (report != null) report(files.Count + i + 1, files.Count * 2, Path.GetFileName(path), 0);
            }

            result.Elapsed = DateTime.Now - t0;
            return result;
        }

        private string GroupName(VideoInfo info)
        {
            switch (_o.Group)
            {
                case GroupMode.Orientation: return info == null ? "未知" : info.OrientationGroup;
                case GroupMode.Resolution: return info == null ? "未知" : info.ResolutionGroup;
                case GroupMode.Duration: return info == null ? "未知" : info.DurationGroup;
                default: return "全部视频";
            }
        }

        private string SubName(VideoInfo info, string path)
        {
            switch (_o.Sub)
            {
                case SubMode.None:
                    return "";
                case SubMode.Format:
                {
                    // The extension without its dot, upper-cased, so .mp4 and .MP4 share one MP4
                    // folder; a file with no extension goes to 未知.
                    string ext = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
                    return string.IsNullOrEmpty(ext) ? "未知" : ext;
                }
            }
            // 拍摄日期：优先 ffmpeg 读到的 creation_time，没有就退回文件修改时间
            DateTime when;
            try
            {
                // EffectiveTime gets the modification time as its fallback; if reading that time
                // throws, the current time is used, so the file lands in the current period's
                // folder instead of failing.
                when = info != null ? info.EffectiveTime(File.GetLastWriteTime(path)) : File.GetLastWriteTime(path);
            }
            catch { when = DateTime.Now; }
            switch (_o.Sub)
            {
                case SubMode.Year: return when.Year.ToString();
                case SubMode.YearMonth: return when.Year + "/" + when.Month.ToString("00");
                case SubMode.Date: return when.Year + "/" + when.Month.ToString("00") + "/" + when.Day.ToString("00");
                default: return "";
            }
        }

        // ---------- 复制（带进度回调，可取消） ----------

        private static void CopyWithProgress(string src, string dest, Action<long, long> onBytes, Func<bool> keepGoing)
        {
            long total = 0;
            try { total = new FileInfo(src).Length; } catch { }
            // 2 << 20 is 2,097,152 bytes; a 5 MiB file takes three reads that return data, so
            // onBytes fires three times before the final read of 0 ends the loop.
            const int BUF = 2 << 20;  // 2 MiB：缓冲区越大系统调用越少

            bool done = false;
            try
            {
                using (FileStream input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
                using (FileStream output = new FileStream(dest, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536))
                {
                    byte[] buf = new byte[BUF];
                    long copied = 0;
                    while (true)
                    {
                        // Checked before each read, so a cancel takes effect within one 2 MiB
                        // chunk; the throw leaves done false, and the finally then deletes the
                        // partial destination.
                        if (keepGoing != null && !keepGoing()) throw new OperationCanceledException();
                        int n = input.Read(buf, 0, buf.Length);
                        if (n <= 0) break;
                        output.Write(buf, 0, n);
                        copied += n;
                        if (onBytes != null) onBytes(copied, total);
                    }
                }
                done = true;
                // 保留原始修改时间，方便用户对照
                try { File.SetLastWriteTime(dest, File.GetLastWriteTime(src)); } catch { }
            }
            finally
            {
                if (!done)
                {
                    try { if (File.Exists(dest)) File.Delete(dest); } catch { }
                }
            }
        }

        // 大小一致就当作同一文件；够用了，全内容哈希在几十 GB 文件上不值得
        private static bool SameFile(string a, string b)
        {
            try
            {
                FileInfo fa = new FileInfo(a), fb = new FileInfo(b);
                return fa.Length == fb.Length;
            }
            catch { return false; }
        }

        private static bool SameVolume(string a, string b)
        {
            try
            {
                // Compares only path roots, so any two paths under the same root match whatever
                // their folders; on a match Run renames with File.Move instead of copying.
                string ra = Path.GetPathRoot(Path.GetFullPath(a));
                string rb = Path.GetPathRoot(Path.GetFullPath(b));
                return string.Equals(ra, rb, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static string UniquePath(string dir, string name)
        {
            string baseName = Path.GetFileNameWithoutExtension(name);
            string ext = Path.GetExtension(name);
            // Tries name_1 through name_9999 in order and returns the first that does not exist;
            // after that a GUID suffix is used.
            for (int i = 1; i < 10000; i++)
            {
                string candidate = Path.Combine(dir, baseName + "_" + i + ext);
                if (!File.Exists(candidate)) return candidate;
            }
            return Path.Combine(dir, baseName + "_" + Guid.NewGuid().ToString("N") + ext);
        }
    }
}
