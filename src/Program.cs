/*
 * Reads the recording settings from hk.json beside the program and initialises an HKVideo. It then
 * runs one command taken from the arguments and turns the outcome into an exit code. Start must
 * succeed before any command runs. For commands that name an output file, the final code depends
 * on whether that file exists afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using OBTEFEN.Model;

namespace NVRMP4
{
    public class Program
    {
        private const string Usage = "用法: download <file> <start> <end> | transcode <input> <output> | transcode2 <input> <output> | frames <video> | frame <video> <offset> [image] | upload <file>... | backup <file>... | backup-all | delete";

        public static int Main(string[] args)
        {
            // A missing hk.json or bad JSON throws out of Main. By default System.Text.Json
            // matches property names case-sensitively, so the keys must be spelled like the
            // HKModel properties.
            HKModel model = JsonSerializer.Deserialize<HKModel>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "hk.json")));
            return Run(model, args);
        }

        /// <summary>
        /// 创建录像下载，以海康SDK初始化后检查FFMPEG、保存路径和FTP
        /// </summary>
        /// <param name="model">录像参数</param>
        /// <param name="video">录像下载</param>
        /// <returns>是否初始化成功，失败信息在ErrorMsg</returns>
        public static bool Start(HKModel model, out HKVideo video)
        {
            // Set before the HKVideo is built and initialised. It turns NET_DVR_Init's result into
            // (ok, message) and appends the SDK's last error code on failure.
            HK_Form.Init = () => CHCNetSDK.NET_DVR_Init() ? (true, "") : (false, "NET_DVR_Init failed, error code= " + CHCNetSDK.NET_DVR_GetLastError());
            video = new HKVideo(model);
            return video.Init();
        }

        /// <summary>
        /// 初始化后执行一条命令
        /// </summary>
        /// <param name="model">录像参数</param>
        /// <param name="args">命令及参数，文件名相对于录像保存路径</param>
        /// <returns>0成功，1失败，2命令不对(已输出用法)</returns>
        public static int Run(HKModel model, string[] args)
        {
            // Init failure returns 1 before the command is even looked at, so an unknown command
            // also gives 1 here and not 2.
            if (!Start(model, out HKVideo video))
            {
                Console.WriteLine(video.ErrorMsg);
                return 1;
            }

            // No arguments gives "", which falls to the usage text and exit code 2.
            string command = args.Length > 0 ? args[0] : "";
            List<string> names = args.Skip(1).ToList();
            bool success;
            long timeGo;
            // Stays null except for commands whose produced file is checked at the end.
            string output = null;
            switch (command)
            {
                // The when-guards count arguments including the command itself. A wrong count,
                // such as "download d.mp4 start" with three, falls through to usage and 2.
                case "download" when args.Length == 4:
                    // A date that does not parse throws FormatException, which is not caught.
                    success = video.HKDownLoad(video.GetFullPath(args[1]), DateTime.Parse(args[2]), DateTime.Parse(args[3]), out timeGo);
                    break;
                case "transcode" when args.Length == 3:
                    output = args[2];
                    success = video.FFMPEG(video.Transcoding(video.GetFullPath(args[1]), video.GetFullPath(output)), out timeGo);
                    break;
                case "transcode2" when args.Length == 3:
                    output = args[2];
                    success = video.FFMPEG(video.Transcoding2(video.GetFullPath(args[1]), video.GetFullPath(output)), out timeGo);
                    break;
                case "frames" when args.Length == 2:
                    success = video.FFMPEG(video.DrawFrame(video.GetFullPath(args[1])), out timeGo);
                    break;
                case "frame" when args.Length == 3 || args.Length == 4:
                    output = args.Length == 4 ? args[3] : "./a.jpg";
                    success = video.FFMPEG(video.DrawFrame(video.GetFullPath(args[1]), TimeSpan.Parse(args[2]), video.GetFullPath(output)), out timeGo);
                    break;
                case "upload" when names.Count > 0:
                    // Names are passed on as typed, not through GetFullPath as in the other
                    // commands. Three names with two uploaded print "上传 2 of 3" and exit 1.
                    int count = video.FtpUpload(names, out timeGo);
                    Console.WriteLine($"上传 {count} of {names.Count}");
                    success = count == names.Count;
                    break;
                // These three commands print no status and always return 0.
                case "backup" when names.Count > 0:
                    video.CopyPath(names);
                    return 0;
                case "backup-all":
                    video.SavePathBack();
                    return 0;
                case "delete":
                    video.DeletePath();
                    return 0;
                default:
                    Console.WriteLine(Usage);
                    return 2;
            }
            Console.WriteLine($"{(success ? "成功" : "失败")} {video.ErrorMsg} 用时:{timeGo}毫秒");
            if (output != null)
            {
                // The file check replaces the job's result. A job that reports success but leaves
                // no file exits 1, and a failed job whose file already existed exits 0.
                success = video.ExistsPath(output);
                Console.WriteLine($"{output} {(success ? "已生成" : "未生成")}");
            }
            return success ? 0 : 1;
        }
    }
}
