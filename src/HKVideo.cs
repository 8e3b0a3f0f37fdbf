/*
 * Downloads a time range of recorded video from a device through the CHCNetSDK calls, builds
 * FFmpeg argument strings that copy, re-encode or grab frames from video, runs FFmpeg, and
 * uploads, deletes, copies or moves the files in the configured save folder. Init must succeed
 * before the upload methods are used, because it creates the FTP client they call; it also
 * initialises the SDK through HK_Form, checks that the FFmpeg executable exists and creates the
 * save folder. HKDownLoad logs in on each call, keeps one download handle in m_lDownHandle while
 * it runs, and logs out on every exit. The argument builders only return strings, which FFMPEG
 * then runs against hk.Ffmpeg. Outcomes come back as return values, with ErrorMsg holding the last
 * message and out parameters giving elapsed milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Tools;
using WLog;
using OBTEFEN.Model;

namespace NVRMP4
{
    /// <summary>
    /// One instance runs at most one download at a time, because m_lDownHandle stays non-negative
    /// for as long as a download is open; ErrorMsg is overwritten by each operation, on success as
    /// well as on failure.
    /// </summary>
    public class HKVideo
    {
        /// <summary>
        /// 录像参数
        /// </summary>
        public HKModel hk { get; set; }
        /// <summary>
        /// FTP参数
        /// </summary>
        private FTPLib fTPLib { get; set; }
        /// <summary>
        /// 下载时长
        /// </summary>
        public TimeSpan? downloadVideoLen { get; set; }
        /// <summary>
        /// 日志信息
        /// </summary>
        public string ErrorMsg { get; set; }
        /// <summary>
        /// 海康录像下载用句柄
        /// </summary>
        private int m_lDownHandle = -1;
        /// <summary>
        /// 海康录像下载用标志
        /// </summary>
        private bool m_bRecord = false;

        /// <summary>
        /// Does no I/O and creates no FTP client, so Init has to be called before FtpUpload.
        /// </summary>
        public HKVideo(HKModel model)
        {
            hk = model;
        }

        ~HKVideo()
        {
        }

        /// <summary>
        /// 海康录像下载初始化
        /// </summary>
        /// <returns></returns>
        public bool Init()
        {
            // With no initialiser assigned, this returns true at once and skips the FFmpeg check,
            // folder creation and FTP setup below.
            if (HK_Form.Init == null) return true;
            var result = HK_Form.Init();
            // Makes up to 10 retries 5 seconds apart, so at most 11 calls and about 50 seconds;
            // once a call succeeds, the remaining passes do nothing.
            for (int i = 0; i < 10; i++)
            {
                if (!result.Item1)
                {
                    System.Threading.Thread.Sleep(5000);
                    result = HK_Form.Init();
                    LogWriter.Log("admin", LogLevel.INFO, $"海康初始化次数：{i + 1}");
                }
            }
            if (!result.Item1)
            {
                // Waits a further 10 seconds before reporting the failure, so a caller that
                // retries Init in a loop is slowed down.
                System.Threading.Thread.Sleep(10000);
                ErrorMsg = result.Item2;
                return false;
            }

            if (!File.Exists(hk.Ffmpeg))
            {
                ErrorMsg = hk.Ffmpeg + " is not found";
                return false;
            }

            //创建录像保存路径
            if (!Directory.Exists(hk.SavePath))
            {
                Directory.CreateDirectory(hk.SavePath);
            }

            // Passes the save folder to HK_Form, so files it writes land in the same folder these
            // methods read from.
            HK_Form.SavePath = hk.SavePath;

            //创建FTP客户端
            FtpConfig ftpConfig = new FtpConfig();
            ftpConfig.str_FtpUri = hk.FtpIP;
            ftpConfig.int_FtpPort = hk.FtpPort;
            ftpConfig.str_FtpUserID = hk.FtpUName;
            ftpConfig.str_FtpPassword = hk.FtpUPWD;
            try
            {
                fTPLib = new FTPLib(ftpConfig);
                // This is only a connectivity check: the client disconnects straight away and is
                // kept for the later uploads.
                bool isconnect = fTPLib.Connect();
                if (isconnect)
                {
                    fTPLib.DisConnect();
                }
                else
                {
                    ErrorMsg = "The FTP server is not connected";
                    return false;
                }
            }
            catch (Exception)
            {
                // Any exception from building or connecting the client is reported as a timeout,
                // whatever its real cause.
                ErrorMsg = "Timed out trying to connect.";
                return false;
            }

            return true;
        }

        public bool HKRecord()
        {
            return true;
        }

        public bool HKDownLoad(string fileName, DateTime startTime, DateTime endTime, out long timeGo)
        {
            uint iErrorCode = 0;
            int m_lUserID = -1;
            try
            {
                // A non-negative handle means a download is already open on this instance, so the
                // call is refused with timeGo 0.
                if (m_lDownHandle >= 0)
                {
                    timeGo = 0;
                    return false;
                }
                Stopwatch stopWatch = new Stopwatch();
                stopWatch.Start();
                CHCNetSDK.NET_DVR_DEVICEINFO_V30 deviceInfo = new CHCNetSDK.NET_DVR_DEVICEINFO_V30();
                // Logs in again on every call; the user ID is logged out in the finally block
                // whether the download works or not.
                m_lUserID = CHCNetSDK.NET_DVR_Login_V30(hk.DVRIPAddress, hk.DVRPortNumber, hk.DVRUserName, hk.DVRPassword, ref deviceInfo);
                if (m_lUserID < 0)
                {
                    iErrorCode = CHCNetSDK.NET_DVR_GetLastError();
                    ErrorMsg = "NET_DVR_Login_V30 failed, error code= " + iErrorCode;
                    //登录失败，输出错误号
                    timeGo = 0;
                    return false;
                }
                CHCNetSDK.NET_DVR_PLAYCOND struDownPara = new CHCNetSDK.NET_DVR_PLAYCOND();
                struDownPara.dwChannel = hk.IChannelNum;
                // Each DateTime field is copied as it stands, with no time-zone conversion. For
                // example, 14:05:30 becomes dwHour 14, dwMinute 5 and dwSecond 30, and the
                // milliseconds are dropped.
                struDownPara.struStartTime.dwYear = (uint)startTime.Year;
                struDownPara.struStartTime.dwMonth = (uint)startTime.Month;
                struDownPara.struStartTime.dwDay = (uint)startTime.Day;
                struDownPara.struStartTime.dwHour = (uint)startTime.Hour;
                struDownPara.struStartTime.dwMinute = (uint)startTime.Minute;
                struDownPara.struStartTime.dwSecond = (uint)startTime.Second;
                struDownPara.struStopTime.dwYear = (uint)endTime.Year;
                struDownPara.struStopTime.dwMonth = (uint)endTime.Month;
                struDownPara.struStopTime.dwDay = (uint)endTime.Day;
                struDownPara.struStopTime.dwHour = (uint)endTime.Hour;
                struDownPara.struStopTime.dwMinute = (uint)endTime.Minute;
                struDownPara.struStopTime.dwSecond = (uint)endTime.Second;
                //按时间下载
                m_lDownHandle = CHCNetSDK.NET_DVR_GetFileByTime_V40(m_lUserID, fileName, ref struDownPara);
                if (m_lDownHandle < 0)
                {
                    iErrorCode = CHCNetSDK.NET_DVR_GetLastError();
                    ErrorMsg = "NET_DVR_GetFileByTime_V40 failed, error code= " + iErrorCode;
                    timeGo = 0;
                    return false;
                }
                uint iOutValue = 0;
                int iTransType = 2;
                IntPtr intValuePtr = Marshal.AllocHGlobal(4);
                Marshal.StructureToPtr(iTransType, intValuePtr, false);
                // The transfer type is written into a 4-byte unmanaged buffer because the SDK
                // control call takes its input as a pointer plus length; the value 2 is passed as
                // it stands, and the buffer is freed once the call returns.
                bool setTransType = CHCNetSDK.NET_DVR_PlayBackControl_V40(m_lDownHandle, CHCNetSDK.NET_DVR_SET_TRANS_TYPE, intValuePtr, 4, IntPtr.Zero, ref iOutValue);
                Marshal.FreeHGlobal(intValuePtr);
                if (!setTransType)
                {
                    iErrorCode = CHCNetSDK.NET_DVR_GetLastError();
                    ErrorMsg = "NET_DVR_SET_TRANS_TYPE failed, error code= " + iErrorCode;
                    // The open file request is stopped and the handle cleared, so the next call is
                    // not refused by the check at the top.
                    CHCNetSDK.NET_DVR_StopGetFile(m_lDownHandle);
                    m_lDownHandle = -1;
                    timeGo = 0;
                    return false;
                }

                var success = false;
                // Makes up to three attempts on the same handle. A failed PLAYSTART, or a negative
                // position after starting, moves on to the next attempt.
                for (int i = 0; i < 3; i++)
                {
                    if (!CHCNetSDK.NET_DVR_PlayBackControl_V40(m_lDownHandle, CHCNetSDK.NET_DVR_PLAYSTART, IntPtr.Zero, 0, IntPtr.Zero, ref iOutValue))
                    {
                        iErrorCode = CHCNetSDK.NET_DVR_GetLastError();
                        ErrorMsg = $"第{i + 1}次 NET_DVR_PLAYSTART failed, error code= {iErrorCode}";
                    }
                    else
                    {
                        //下载进度
                        int nPos = 0;
                        // Polls until the SDK reports 100 or more, or a negative value when the
                        // call fails; 100 means finished, 200 a network failure and a negative
                        // value a failed call, all checked after the loop.
                        while (nPos >= 0 && nPos < 100)
                        {
                            nPos = CHCNetSDK.NET_DVR_GetDownloadPos(m_lDownHandle);
                            // Polls every 2 seconds below 90 and every 0.5 seconds from 90 up, so
                            // a finished download is noticed sooner. For example, a position of 95
                            // is checked again after half a second.
                            if (nPos < 90)
                            {
                                System.Threading.Thread.Sleep(2000);
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(500);
                            }
                        }
                        if (nPos == 100) //下载已经结束
                        {
                            // A failed stop is recorded but still counts as success. The timing
                            // message set at the end then replaces it in ErrorMsg.
                            if (!CHCNetSDK.NET_DVR_StopGetFile(m_lDownHandle))
                            {
                                iErrorCode = CHCNetSDK.NET_DVR_GetLastError();
                                ErrorMsg = "NET_DVR_StopGetFile failed, error code= " + iErrorCode;
                            }
                            m_lDownHandle = -1;
                            success = true;
                            break;
                        }
                        // After a network failure no further attempt is made; the download is
                        // stopped below like any other that did not finish.
                        if (nPos == 200)
                        {
                            ErrorMsg = $"第{i + 1}次 The downloading is abnormal for the abnormal network!";
                            break;
                        }
                        // A failed position query does not end the attempts. The loop goes round
                        // to PLAYSTART again with the same handle.
                        if (nPos < 0)
                        {
                            iErrorCode = CHCNetSDK.NET_DVR_GetLastError();
                            ErrorMsg = $"第{i + 1}次 NET_DVR_GetDownloadPos failed, error code= {iErrorCode}";
                        }
                    }
                }
                stopWatch.Stop();
                // The time runs from before login to the end of the attempts. It includes every
                // failed attempt and the 2 s or 0.5 s sleeps, but not the logout in finally.
                timeGo = stopWatch.ElapsedMilliseconds;
                if (!success)
                {
                    // A download that did not finish is stopped, so later downloads are not refused.
                    if (m_lDownHandle >= 0)
                    {
                        CHCNetSDK.NET_DVR_StopGetFile(m_lDownHandle);
                        m_lDownHandle = -1;
                    }
                    return false;
                }

                // ErrorMsg carries the download time on success, so callers cannot use a non-empty
                // ErrorMsg as a sign of failure.
                ErrorMsg = $"下载用时:{timeGo}毫秒";
                return true;
            }
            catch (Exception ex)
            {
                ErrorMsg = "异常：" + ex.Message;
                // -1 sets an exception apart from the early failures, which report 0.
                // m_lDownHandle is not reset on this path.
                timeGo = -1;
                return false;
            }
            finally
            {
                // Runs on every exit path; only a user that logged in is logged out, so a failed
                // login keeps its own ErrorMsg.
                if (m_lUserID >= 0 && !CHCNetSDK.NET_DVR_Logout(m_lUserID))
                {
                    iErrorCode = CHCNetSDK.NET_DVR_GetLastError();
                    ErrorMsg = "NET_DVR_Logout failed, error code= " + iErrorCode;
                }
                m_lUserID = -1;
            }
        }

        /// <summary>
        /// 视频转码
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        /// <returns></returns>
        public string Transcoding(string input, string output)
        {
            // Produces, for input a.mp4 and output b.mp4: -threads 4 -y -i "a.mp4" -vcodec copy
            // -preset ultrafast "b.mp4". The video stream is copied without re-encoding, and -y
            // lets an existing output be overwritten.
            var arguments = new List<string>();

            //添加线程数
            arguments.Add("-threads");
            arguments.Add("4");

            //添加是否覆盖
            arguments.Add("-y");

            //添加输入文件
            arguments.Add("-i");
            arguments.Add(QuoteArgument(input));

            //添加输出文件
            arguments.Add("-vcodec");
            arguments.Add("copy");
            arguments.Add("-preset");
            arguments.Add("ultrafast");
            arguments.Add(QuoteArgument(output));

            var instruct = string.Join(" ", arguments);

            return instruct;
        }

        /// <summary>
        /// 视频转码(慢)
        /// </summary>
        /// <param name="input"></param>
        /// <param name="output"></param>
        /// <returns></returns>
        public string Transcoding2(string input, string output)
        {
            // Unlike Transcoding, this re-encodes the video with libx264 at 24 frames per second
            // and a fixed quantiser of 35, which trades speed for a re-encoded stream.
            var arguments = new List<string>();

            //添加线程数
            arguments.Add("-threads");
            arguments.Add("4");

            //添加是否覆盖
            arguments.Add("-y");

            //添加输入文件
            arguments.Add("-i");
            arguments.Add(QuoteArgument(input));

            //帧率
            arguments.Add("-r");
            arguments.Add("24");

            //添加输出文件
            arguments.Add("-vcodec");
            arguments.Add("libx264");
            arguments.Add("-preset");
            arguments.Add("ultrafast");
            arguments.Add("-qp");
            arguments.Add("35");
            arguments.Add(QuoteArgument(output));

            var instruct = string.Join(" ", arguments);

            return instruct;
        }

        /// <summary>
        /// 视频逐帧转成图片
        /// </summary>
        /// <param name="video">视频地址</param>
        /// <returns></returns>
        public string DrawFrame(string video)
        {
            // The output pattern is built with GetFullPath, so the frames go into SavePath, where
            // DeletePath, CopyPath and SavePathBack later pick them up.
            var arguments = new List<string>();
            arguments.Add("-i");
            arguments.Add(QuoteArgument(video));
            arguments.Add("-r");
            // One frame every 10 seconds, written into SavePath as eight-digit numbered JPEGs
            // such as 00000001.jpg at best JPEG quality.
            arguments.Add("0.1");

            arguments.Add("-q:v");
            arguments.Add("2");

            // Forces FFmpeg's image-sequence muxer, so the numbered pattern is treated as a series
            // of separate files.
            arguments.Add("-f");
            arguments.Add("image2");
            arguments.Add(QuoteArgument(GetFullPath("%08d.jpg")));

            var instruct = string.Join(" ", arguments);

            return instruct;
        }

        public string DrawFrame(string video, TimeSpan ts, string image = "./a.jpg")
        {
            // Only hours, minutes and seconds are kept. Whole days and fractions are dropped, so 1
            // day 2:00:00 gives 02:00:00 and 0:01:05.7 gives 00:01:05.
            var t = ts.ToString(@"hh\:mm\:ss");
            var arguments = new List<string>();
            // -ss is placed before -i, so it seeks in the input before decoding. -vframes 1 then
            // writes the single frame at that point.
            arguments.Add("-ss");
            arguments.Add(t);

            arguments.Add("-i");
            arguments.Add(QuoteArgument(video));

            arguments.Add("-vframes");
            arguments.Add("1");
            // The default ./a.jpg is relative to the FFmpeg process's working directory, not to
            // SavePath, because FFMPEG sets no WorkingDirectory.
            arguments.Add(QuoteArgument(image));

            var instruct = string.Join(" ", arguments);

            return instruct;
        }

        /// <summary>
        /// 命令行参数加引号
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string QuoteArgument(string value)
        {
            if (value == null) return null;
            // Wraps the value in double quotes and backslash-escapes any quotes inside, so a"b
            // becomes "a\"b". A path with spaces then stays one argument. A null value is joined
            // as an empty string.
            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// 视频转码FFMPEG
        /// </summary>
        /// <param name="instruct"></param>
        /// <returns></returns>
        public bool FFMPEG(string instruct, out long timeGo)
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            try
            {
                Process p = new Process();
                // instruct is passed as one argument string, so it must already be quoted, as the
                // builder methods do through QuoteArgument.
                p.StartInfo.FileName = hk.Ffmpeg;
                p.StartInfo.UseShellExecute = false;	// 是否使用操作系统shell启动
                p.StartInfo.Arguments = instruct; // 启动参数
                p.StartInfo.CreateNoWindow = true; //不显示dos命令行窗口  
                p.StartInfo.RedirectStandardInput = true; // 接受来自调用程序的输入信息
                p.StartInfo.RedirectStandardOutput = true; // 由调用程序获取输出信息
                p.StartInfo.RedirectStandardError = true;
                // The handlers are attached before Start, so no early line of output is missed.
                p.ErrorDataReceived += p_ErrorDataReceived;
                p.OutputDataReceived += p_OutputDataReceived;
                p.Start();
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // Only standard error is read asynchronously, which is where FFmpeg writes its
                // progress and log lines.
                p.BeginErrorReadLine();
                // Waits with no timeout, so a hung FFmpeg blocks the calling thread.
                p.WaitForExit();
                // FFmpeg exits with 0 only when the job succeeded.
                bool exitOk = p.ExitCode == 0;
                p.Close();
                p.Dispose();
                return exitOk;
            }
            catch (Exception)
            {
                // Any exception, such as a missing executable, gives false. timeGo is still set by
                // the finally block.
                return false;
            }
            finally
            {
                stopWatch.Stop();
                timeGo = stopWatch.ElapsedMilliseconds;
            }
        }

        /// <summary>
        /// 视频FTP上传
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public bool FtpUpload(string fileName)
        {
            // Uploads to the remote root. fileName is passed as given, not joined with SavePath as
            // the list overload does.
            var success = fTPLib.UploadFile(fileName, "/");
            return success;
        }

        /// <summary>
        /// 视频FTP上传多个
        /// </summary>
        /// <param name="fileNames"></param>
        /// <returns></returns>
        public int FtpUpload(List<string> fileNames, out long timeGo)
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();
            for (int i = 0; i < fileNames.Count; i++)
            {
                // The caller's list is changed in place, so afterwards it holds the full paths. If
                // an entry is already rooted, Path.Combine returns that entry unchanged.
                fileNames[i] = GetFullPath(fileNames[i]);
            }
            // The result is whatever count UploadFiles reports, and it may be lower than
            // fileNames.Count.
            var successCount = fTPLib.UploadFiles(fileNames, "/");
            stopWatch.Stop();
            timeGo = stopWatch.ElapsedMilliseconds;
            return successCount;
        }

        /// <summary>
        /// 格式化带路径的视频文件名称
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        public string GetFullPath(string fileName)
        {
            // Path.Combine returns fileName alone when it is rooted, so an absolute path is not
            // placed under SavePath.
            return Path.Combine(hk.SavePath, fileName);
        }

        public bool ExistsPath(string fileName)
        {
            return File.Exists(Path.Combine(hk.SavePath, fileName));
        }

        public void DeletePath()
        {
            try
            {
                if (Directory.Exists(hk.SavePath))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(hk.SavePath);
                    // Only files directly in SavePath are deleted; subfolders are left alone. The
                    // first file that cannot be deleted ends the loop, and the files after it
                    // stay.
                    foreach (FileInfo info in dirInfo.GetFiles())
                    {
                        info.Delete();
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Log("admin", LogLevel.INFO, "删除已上传录像异常：" + ex.Message);
            }
        }

        /// <summary>
        /// 复制已上传的图片文件
        /// </summary>
        /// <param name="fileNames"></param>
        public void CopyPath(List<string> fileNames)
        {
            try
            {
                // The backup folder is named by appending _back to the save path. For example, rec
                // becomes the sibling folder rec_back, but a path ending in a separator gives a
                // _back folder inside it.
                string strdir = hk.SavePath + "_back";
                if (!Directory.Exists(strdir))
                {
                    Directory.CreateDirectory(strdir);
                }
                foreach (var fileName in fileNames)
                {
                    string fromName = Path.Combine(hk.SavePath, fileName);
                    string toName = Path.Combine(strdir, fileName);
                    if (File.Exists(fromName))
                    {
                        // Existing copies are overwritten, and names with no file in SavePath are
                        // skipped without a message.
                        File.Copy(fromName, toName, true);
                    }
                }
            }
            catch (Exception ex)
            {
                LogWriter.Log("admin", LogLevel.INFO, "备份上传失败图片异常：" + ex.Message);
            }
        }

        /// <summary>
        /// 视频相关截图文件的备份
        /// </summary>
        public void SavePathBack()
        {
            try
            {
                string strdir = hk.SavePath + "_back";
                if (!Directory.Exists(strdir))
                {
                    Directory.CreateDirectory(strdir);
                }

                DirectoryInfo dirInfo = new DirectoryInfo(hk.SavePath);
                foreach (FileInfo info in dirInfo.GetFiles())
                {
                    string fileName = Path.Combine(strdir, info.Name);
                    // Moves rather than copies, so SavePath ends up empty. A file whose name
                    // already exists in the backup folder throws, and the files after it stay in
                    // place.
                    info.MoveTo(fileName);
                }
            }
            catch (Exception ex)
            {
                LogWriter.Log("admin", LogLevel.INFO, "备份未上传录像异常：" + ex.Message);
            }
        }

        //子进程输出时产生OutputDataReceived事件
        private void p_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Each standard-error line from FFmpeg arrives here and is discarded. Logging would go
        /// here if the output were needed.
        /// </summary>
        private void p_ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
        }
    }
}
