/*
 * Runs the video classifier end to end against real files. A shared fixture makes a few tiny clips
 * once with the ffmpeg found on the path. Each test fills a fresh source folder with copies of
 * those clips or with zero-filled fake files, then runs a Classifier built from ClassifyOptions.
 * It checks which folders under the output root the files land in, and the counts on the
 * ClassifyResult. VideoInfoTests check the grouping properties directly, with no files at all.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SolvaLio.VideoHelper.Tests
{
    /// <summary>
    /// Small clips made once with the machine's ffmpeg, in a temp folder.
    /// </summary>
    public sealed class Clips : IDisposable
    {
        /// <summary>
        /// A GUID in "N" form makes the folder name unique, so leftover or parallel runs never
        /// share a folder.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "vh-clips-" + Guid.NewGuid().ToString("N"));

        public Clips()
        {
            Directory.CreateDirectory(Dir);
            // This clip is landscape and one second long. Its creation_time tag is what the date
            // subfolder tests read.
            Ffmpeg("-f lavfi -i testsrc=s=64x36:d=1 -metadata creation_time=2023-05-06T12:00:00Z land.mp4");
            // Debian 的 ffmpeg 5.1 编码时会丢掉 rotate，只能拷贝流时写入
            Ffmpeg("-i land.mp4 -c copy -metadata:s:v:0 rotate=90 upright.mp4");
            // The short edge is 720, which the resolution test expects to map to "720p". The clip
            // is kept to a single short frame so it stays small.
            Ffmpeg("-f lavfi -i testsrc=s=720x1280:d=0.04 tall720.mp4");
            // This clip is 61 seconds at 1 fps and has no creation_time tag. It serves both as the
            // long clip and as the file whose date must come from the file time.
            Ffmpeg("-f lavfi -i color=c=black:s=16x16:r=1:d=61 long.mp4");
        }

        /// <summary>
        /// Only joins the name onto the fixture folder; it does not check that the file exists.
        /// </summary>
        public string this[string name] { get { return Path.Combine(Dir, name); } }

        private void Ffmpeg(string args)
        {
            // "-v error" limits output to errors and "-y" overwrites. Bare output names resolve
            // against the working directory set below.
            ProcessStartInfo psi = new ProcessStartInfo("ffmpeg", "-v error -y " + args);
            psi.UseShellExecute = false;
            psi.WorkingDirectory = Dir;
            // If ffmpeg cannot be started, this throws and the fixture fails, and so does every
            // test that uses it.
            using (Process p = Process.Start(psi))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }

        /// <summary>
        /// Deletes recursively, taking every generated clip with it.
        /// </summary>
        public void Dispose() { Directory.Delete(Dir, true); }
    }

    /// <summary>
    /// xUnit builds one Clips for the whole class but a new instance of this class per test, so
    /// each test gets its own _root.
    /// </summary>
    public sealed class ClassifierTests : IClassFixture<Clips>, IDisposable
    {
        private readonly Clips _clips;
        private readonly string _root = Path.Combine(Path.GetTempPath(), "vh-run-" + Guid.NewGuid().ToString("N"));
        private readonly string _src, _out;

        public ClassifierTests(Clips clips)
        {
            _clips = clips;
            _src = Path.Combine(_root, "src");
            _out = Path.Combine(_root, "out");
            // Only the source folder is created. The output folder is left for the classifier to
            // make, which OutputThatCannotBeCreatedIsFatal relies on.
            Directory.CreateDirectory(_src);
        }

        public void Dispose() { Directory.Delete(_root, true); }

        /// <summary>
        /// Copies a clip into the source folder, or writes bytes there when clip is null.
        /// </summary>
        private string Add(string clip, string name, int bytes = 100)
        {
            string path = Path.Combine(_src, name);
            // The name may include a subfolder, as in the scan test, so its directory is made
            // first.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (clip != null) File.Copy(_clips[clip], path);
            else File.WriteAllBytes(path, new byte[bytes]);
            return path;
        }

        /// <summary>
        /// Built as MainWindow.StartRun builds it.
        /// </summary>
        private ClassifyOptions Options(GroupMode group, SubMode sub, FileOp op = FileOp.Copy, bool subfolders = false)
        {
            ClassifyOptions opt = new ClassifyOptions();
            opt.Sources.Add(_src);
            opt.IncludeSubfolders = subfolders;
            opt.Output = _out;
            opt.Group = group;
            opt.Sub = sub;
            opt.Op = op;
            return opt;
        }

        /// <summary>
        /// A run with a keepRunning that stays true, as the window's does until FinishRun.
        /// </summary>
        private ClassifyResult Run(GroupMode group, SubMode sub, FileOp op = FileOp.Copy, bool subfolders = false)
        {
            // Progress reports are ignored.
            return new Classifier(Options(group, sub, op, subfolders)).Run(delegate { }, delegate { return true; });
        }

        private bool Written(params string[] parts)
        {
            // parts are the group folder, any subfolder path, and the file name, in that order.
            return File.Exists(Path.Combine(_out, Path.Combine(parts)));
        }

        [Fact]
        public void GroupsByOrientationWithRotation()
        {
            Add("land.mp4", "land.mp4");
            Add("upright.mp4", "phone.mp4");
            ClassifyResult r = Run(GroupMode.Orientation, SubMode.None);
            Assert.Equal(2, r.Processed);
            Assert.True(Written("横版", "land.mp4"));
            Assert.True(Written("竖版", "phone.mp4"));
        }

        [Fact]
        public void GroupsByResolutionOfShortEdge()
        {
            Add("land.mp4", "small.mp4");
            Add("tall720.mp4", "tall.mp4");
            // land.mp4 is 64x36, so its short edge of 36 is expected in "标清".
            Run(GroupMode.Resolution, SubMode.None);
            Assert.True(Written("标清", "small.mp4"));
            Assert.True(Written("720p", "tall.mp4"));
        }

        [Fact]
        public void GroupsByDuration()
        {
            Add("land.mp4", "short.mp4");
            Add("long.mp4", "long.mp4");
            // One second versus 61 seconds decides the two duration groups.
            Run(GroupMode.Duration, SubMode.None);
            Assert.True(Written("短片", "short.mp4"));
            Assert.True(Written("长片", "long.mp4"));
        }

        [Theory]
        [InlineData(SubMode.Year, "2023")]
        [InlineData(SubMode.YearMonth, "2023/05")]
        [InlineData(SubMode.Date, "2023/05/06")]
        public void SubFoldersByCreationDate(SubMode sub, string folder)
        {
            Add("land.mp4", "clip.mp4");
            Run(GroupMode.None, sub);
            // GroupMode.None puts every file under "全部视频", with the date path below it.
            Assert.True(Written("全部视频", folder, "clip.mp4"));
        }

        [Fact]
        public void DateFallsBackToFileTimeWithoutCreationTime()
        {
            string path = Add("long.mp4", "clip.mp4");
            // long.mp4 has no creation_time, so the expected date folder can only come from this
            // last write time.
            File.SetLastWriteTime(path, new DateTime(2020, 1, 2, 12, 0, 0));
            Run(GroupMode.None, SubMode.Date);
            Assert.True(Written("全部视频", "2020/01/02", "clip.mp4"));
        }

        [Fact]
        public void SubFoldersByFormat()
        {
            Add(null, "a.mp4");
            Add(null, "b.MOV");
            // The expected format folder is the extension upper-cased, while the file keeps its
            // own case.
            Run(GroupMode.None, SubMode.Format);
            Assert.True(Written("全部视频", "MP4", "a.mp4"));
            Assert.True(Written("全部视频", "MOV", "b.MOV"));
        }

        [Fact]
        public void SecondRunSkipsSameFileAndRenamesClash()
        {
            Add(null, "a.mp4");
            Assert.Equal(1, Run(GroupMode.None, SubMode.None).Processed);
            ClassifyResult again = Run(GroupMode.None, SubMode.None);
            // An identical file already at the destination is expected to count as skipped, not
            // processed.
            Assert.Equal(1, again.Skipped);
            Assert.Equal(0, again.Processed);

            // Making the existing copy differ turns the next run into a clash. The clash must
            // produce a_1.mp4 and leave the 5-byte file untouched.
            File.WriteAllBytes(Path.Combine(_out, "全部视频", "a.mp4"), new byte[5]);
            Assert.Equal(1, Run(GroupMode.None, SubMode.None).Processed);
            Assert.True(Written("全部视频", "a_1.mp4"));
            Assert.Equal(5, new FileInfo(Path.Combine(_out, "全部视频", "a.mp4")).Length);
        }

        [Fact]
        public void MoveRemovesSource()
        {
            string path = Add(null, "a.mp4");
            Assert.Equal(1, Run(GroupMode.None, SubMode.None, FileOp.Move).Processed);
            Assert.False(File.Exists(path));
            Assert.True(Written("全部视频", "a.mp4"));
        }

        [Fact]
        public void ScanPicksVideosAndSubfoldersOnlyWhenAsked()
        {
            Add(null, "a.mp4");
            Add(null, "notes.txt");
            Add(null, Path.Combine("sub", "b.mkv"));
            Assert.Equal(1, Run(GroupMode.None, SubMode.None).Total);

            // Total counts scanned files, so this gives 2: a.mp4 again plus sub/b.mkv, and
            // notes.txt is left out.
            ClassifyResult deep = Run(GroupMode.None, SubMode.None, FileOp.Copy, true);
            Assert.Equal(2, deep.Total);
            Assert.True(Written("全部视频", "b.mkv"));
        }

        [Fact]
        public void UnreadableVideoGoesToUnknown()
        {
            // The file cannot be read, so it lands in "未知", yet it still counts as processed.
            Add(null, "broken.mp4");
            ClassifyResult r = Run(GroupMode.Orientation, SubMode.None);
            Assert.Equal(1, r.Processed);
            Assert.True(Written("未知", "broken.mp4"));
        }

        [Fact]
        public void OutputThatCannotBeCreatedIsFatal()
        {
            Add(null, "a.mp4");
            // A plain file at the output path blocks creating the folder there.
            File.WriteAllText(_out, "not a folder");
            ClassifyResult r = Run(GroupMode.None, SubMode.None);
            Assert.StartsWith("无法创建保存位置", r.FatalError);
            Assert.Equal(0, r.Processed);
        }

        [Fact]
        public void CancelStopsCopyInProgress()
        {
            // 3 << 20 is 3,145,728 bytes, large enough that a fraction above zero is reported
            // before the copy ends.
            Add(null, "big.mp4", 3 << 20);
            Classifier clf = new Classifier(Options(GroupMode.None, SubMode.None));
            // 复制途中（第一块写完后）点「取消」；keepRunning 像窗口那样一直为 true
            ClassifyResult r = clf.Run(delegate (int done, int total, string name, double frac)
            {
                // The cancel happens inside the progress callback, mid-copy. It does not come from
                // keepRunning.
                if (frac > 0) clf.Cancel();
            }, delegate { return true; });
            Assert.True(r.Cancelled);
            Assert.Equal(0, r.Processed);
            // A cancelled copy is expected to leave no partial file behind.
            Assert.Empty(Directory.GetFiles(_out, "*", SearchOption.AllDirectories));
        }
    }

    public class VideoInfoTests
    {
        [Theory]
        [InlineData(3840, 2160, "4K")]
        [InlineData(1440, 2560, "2K")]
        [InlineData(1920, 1080, "1080p")]
        [InlineData(0, 0, "未知")]
        public void ResolutionThresholds(int w, int h, string group)
        {
            // Groups follow the short edge, for example 1440x2560 gives 1440, which maps to "2K".
            // Zero dimensions give "未知".
            Assert.Equal(group, new VideoInfo { Width = w, Height = h }.ResolutionGroup);
        }

        [Fact]
        public void UnknownWhenNothingRead()
        {
            // A default VideoInfo has nothing read, so both groups are expected to fall back to
            // "未知".
            VideoInfo none = new VideoInfo();
            Assert.Equal("未知", none.OrientationGroup);
            Assert.Equal("未知", none.DurationGroup);
        }

        [Fact]
        public void EffectiveTimeFallsBackWhenCreationTimeDoesNotParse()
        {
            DateTime fallback = new DateTime(2020, 1, 2);
            // A CreationTime that does not parse yields the fallback passed in.
            Assert.Equal(fallback, new VideoInfo { CreationTime = "bogus" }.EffectiveTime(fallback));
        }
    }
}
