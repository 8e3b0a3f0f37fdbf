/*
 * Tests the command-line program end to end against a local FTP server and the SDK stub. The
 * shared Fixture generates a three-second clip as the channel 1 recording and points HK_NVR_DIR at
 * it for the stub. It also starts pyftpdlib on a free port. Each test gets its own save folder
 * holding a copy of the clip as v.mp4. Commands run through Program.Run with console output
 * captured, so exit codes, printed text and resulting files can all be asserted. /usr/bin/ffmpeg
 * and python3 with pyftpdlib must be installed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using OBTEFEN.Model;
using Xunit;

namespace NVRMP4.Tests
{
    /// <summary>
    /// 测试环境：本机FTP服务(pyftpdlib)和几秒的测试录像(通道1)
    /// </summary>
    public class Fixture : IDisposable
    {
        /// <summary>
        /// A fresh GUID per fixture keeps separate runs apart; Dispose deletes this whole tree.
        /// </summary>
        public string Root = Path.Combine(Path.GetTempPath(), "nvrmp4-" + Guid.NewGuid().ToString("N"));
        public string FtpDir => Path.Combine(Root, "ftp");
        /// <summary>
        /// Named "1" so the stub's lookup, which matches the file name without extension to the
        /// channel number, finds it for channel 1.
        /// </summary>
        public string Recording => Path.Combine(Root, "nvr", "1.mp4");
        public int FtpPort;
        private readonly Process ftp;

        public Fixture()
        {
            Directory.CreateDirectory(FtpDir);
            Directory.CreateDirectory(Path.GetDirectoryName(Recording));
            // The lavfi testsrc source makes 3 s at 10 fps, which is 30 frames. WaitForExit
            // ensures the file is complete before any test copies it. The exit code is not
            // checked.
            Process.Start("/usr/bin/ffmpeg", $"-v error -f lavfi -i testsrc=duration=3:size=160x120:rate=10 \"{Recording}\"").WaitForExit();
            Environment.SetEnvironmentVariable("HK_NVR_DIR", Path.GetDirectoryName(Recording));
            FtpPort = FreePort();
            // -w allows uploads into FtpDir. The user and password match the ones the tests put in
            // the model.
            ftp = Process.Start("/usr/bin/python3", $"-m pyftpdlib -i 127.0.0.1 -p {FtpPort} -w -d \"{FtpDir}\" -u nvr -P nvr12345");
            // Polls up to 100 times, 100 ms apart, for about 10 s. If the server never listens,
            // setup still continues, and the FTP-dependent tests fail later.
            for (int i = 0; i < 100 && !Listening(FtpPort); i++) System.Threading.Thread.Sleep(100);
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused port, which is read back and then released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static bool Listening(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        public void Dispose()
        {
            // xUnit disposes the class fixture once, after all tests in the class.
            ftp.Kill();
            Directory.Delete(Root, true);
        }
    }

    public class HKVideoTests : IClassFixture<Fixture>
    {
        private readonly Fixture fx;
        private readonly HKModel model;

        /// <summary>
        /// xUnit makes a new instance per test, so each gets a new GUID SavePath under the shared
        /// Root, while the server and clip are reused.
        /// </summary>
        public HKVideoTests(Fixture fixture)
        {
            fx = fixture;
            model = new HKModel
            {
                Ffmpeg = "/usr/bin/ffmpeg",
                SavePath = Path.Combine(fx.Root, Guid.NewGuid().ToString("N")),
                FtpIP = "127.0.0.1", FtpPort = fx.FtpPort, FtpUName = "nvr", FtpUPWD = "nvr12345",
                DVRIPAddress = "127.0.0.1", DVRPortNumber = 8000, DVRUserName = "admin", DVRPassword = "admin12345",
                IChannelNum = 1
            };
            Directory.CreateDirectory(model.SavePath);
            File.Copy(fx.Recording, Path.Combine(model.SavePath, "v.mp4"));
        }

        private string Save(string name) => Path.Combine(model.SavePath, name);

        /// <summary>
        /// 执行一条命令，返回(退出码, 输出)
        /// </summary>
        private (int, string) Run(params string[] args)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            int code = Program.Run(model, args);
            return (code, output.ToString());
        }

        [Fact]
        public void DownloadWritesTheRecordingIntoTheSaveFolder()
        {
            // The stub copies the whole clip regardless of the five-minute window, so the saved
            // file must equal it byte for byte.
            var (code, output) = Run("download", "d.mp4", "2026-12-13 10:00:00", "2026-12-13 10:05:00");
            Assert.Equal(0, code);
            Assert.Equal(File.ReadAllBytes(fx.Recording), File.ReadAllBytes(Save("d.mp4")));
            Assert.Contains("下载用时", output);
        }

        [Fact]
        public void DownloadFailuresKeepTheirOwnMessage()
        {
            // Reversed times trip the stub's order check in GetFileByTime_V40, so the message
            // names that call.
            var (code, output) = Run("download", "d.mp4", "2026-12-13 10:05:00", "2026-12-13 10:00:00");
            Assert.Equal(1, code);
            Assert.Contains("NET_DVR_GetFileByTime_V40 failed, error code= ", output);

            // An empty password fails the stub's login check before any file is written.
            model.DVRPassword = "";
            (code, output) = Run("download", "d.mp4", "2026-12-13 10:00:00", "2026-12-13 10:05:00");
            Assert.Equal(1, code);
            Assert.Contains("NET_DVR_Login_V30 failed, error code= ", output);
            Assert.False(File.Exists(Save("d.mp4")));
        }

        [Fact]
        public void AFailedDownloadDoesNotRefuseTheNext()
        {
            Assert.True(Program.Start(model, out HKVideo video));
            // The "no" subfolder does not exist, so the stub's copy fails. The next call on the
            // same HKVideo must still succeed.
            Assert.False(video.HKDownLoad(Save("no/d.mp4"), new DateTime(2026, 12, 13, 10, 0, 0), new DateTime(2026, 12, 13, 10, 5, 0), out _));
            Assert.StartsWith("第3次 NET_DVR_PLAYSTART failed", video.ErrorMsg);
            Assert.True(video.HKDownLoad(Save("d.mp4"), new DateTime(2026, 12, 13, 10, 0, 0), new DateTime(2026, 12, 13, 10, 5, 0), out _));
        }

        [Fact]
        public void FfmpegReportsAFailedJob()
        {
            // ffmpeg cannot read a missing input, so the status line starts with 失败.
            Assert.StartsWith("失败", Run("transcode", "missing.ps", "m.mp4").Item2);
        }

        [Theory]
        [InlineData("transcode v.mp4 fast.mp4", "fast.mp4")]
        [InlineData("transcode2 v.mp4 slow.mp4", "slow.mp4")]
        [InlineData("frames v.mp4", "00000001.jpg")]
        [InlineData("frame v.mp4 00:00:02 f.jpg", "f.jpg")]
        public void FfmpegJobsWriteTheirOutput(string command, string output)
        {
            // Each case splits on spaces into command and arguments. Exit code 0 also requires the
            // named output to exist, and the next line demands that it is non-empty.
            Assert.Equal(0, Run(command.Split(' ')).Item1);
            Assert.True(new FileInfo(Save(output)).Length > 0);
        }

        [Fact]
        public void UploadCountsOnlyTheFilesThatWentUp()
        {
            File.WriteAllText(Save("a.txt"), "a");
            // missing.txt cannot go up, so 2 of 3 succeed and the exit code is 1. The other two
            // land in the FTP root.
            var (code, output) = Run("upload", "a.txt", "missing.txt", "v.mp4");
            Assert.Equal(1, code);
            Assert.Contains("2 of 3", output);
            Assert.Equal("a", File.ReadAllText(Path.Combine(fx.FtpDir, "a.txt")));
            Assert.Equal(File.ReadAllBytes(fx.Recording), File.ReadAllBytes(Path.Combine(fx.FtpDir, "v.mp4")));
        }

        [Fact]
        public void UploadOneFileAfterInit()
        {
            Assert.True(Program.Start(model, out HKVideo video));
            File.WriteAllText(Save("one.txt"), "one");
            Assert.True(video.FtpUpload(Save("one.txt")));
            Assert.Equal("one", File.ReadAllText(Path.Combine(fx.FtpDir, "one.txt")));
        }

        [Fact]
        public void InitReportsAMissingFfmpegOrFtpServer()
        {
            model.Ffmpeg = "/usr/bin/no-ffmpeg";
            // Init stops at the missing ffmpeg and reports this exact text.
            Assert.False(Program.Start(model, out HKVideo video));
            Assert.Equal("/usr/bin/no-ffmpeg is not found", video.ErrorMsg);

            model.Ffmpeg = "/usr/bin/ffmpeg";
            // Nothing listens on a freshly freed port, so the FTP check in Init fails with
            // FluentFTP's timeout message.
            model.FtpPort = Fixture.FreePort();
            Assert.False(Program.Start(model, out video));
            Assert.Equal("Timed out trying to connect.", video.ErrorMsg);
        }

        [Fact]
        public void BackupCopiesTheNamedFiles()
        {
            // A missing name still gives exit 0. Only the existing file is copied to SavePath +
            // "_back", and the original stays.
            Assert.Equal(0, Run("backup", "v.mp4", "missing.mp4").Item1);
            Assert.True(File.Exists(Save("v.mp4")));
            Assert.Equal(new[] { model.SavePath + "_back/v.mp4" }, Directory.GetFiles(model.SavePath + "_back"));
        }

        [Fact]
        public void BackupAllMovesEveryFile()
        {
            File.WriteAllText(Save("a.jpg"), "a");
            // v.mp4 and a.jpg are both moved, leaving the save folder empty and two files in the
            // backup.
            Assert.Equal(0, Run("backup-all").Item1);
            Assert.Empty(Directory.GetFiles(model.SavePath));
            Assert.Equal(2, Directory.GetFiles(model.SavePath + "_back").Length);
        }

        [Fact]
        public void DeleteEmptiesTheSaveFolderButNotTheBackup()
        {
            File.WriteAllText(Save("a.jpg"), "a");
            Directory.CreateDirectory(model.SavePath + "_back");
            File.WriteAllText(model.SavePath + "_back/b.jpg", "b");
            Assert.Equal(0, Run("delete").Item1);
            Assert.Empty(Directory.GetFiles(model.SavePath));
            Assert.True(File.Exists(model.SavePath + "_back/b.jpg"));
            // Running delete on an already empty folder still returns 0.
            Assert.Equal(0, Run("delete").Item1);
        }
    }
}
