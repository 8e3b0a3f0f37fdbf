// 替身：海康网络SDK(HCNetSDK)及其后面的NVR都不在本机，这里只是一个简单的替身，不是真正的SDK。
// NVR的录像是环境变量HK_NVR_DIR所指文件夹中的文件：通道N的录像是名为N的文件(扩展名任意，如1.ps)。
// 按时间下载时，把该通道录像的字节原样复制到调用方给出的文件名。
// 错误号：1 未初始化，2 登录参数为空，3 用户未登录，4 结束时间不晚于开始时间，5 通道无录像，
// 6 下载句柄不存在，7 不支持的控制码，8 复制录像失败。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NVRMP4
{
    public static class CHCNetSDK
    {
        /// <summary>
        /// 开始回放(下载)
        /// </summary>
        public const uint NET_DVR_PLAYSTART = 1;
        /// <summary>
        /// 设置码流类型
        /// </summary>
        public const uint NET_DVR_SET_TRANS_TYPE = 32;

        /// <summary>
        /// 设备信息(替身不填写)
        /// </summary>
        public struct NET_DVR_DEVICEINFO_V30
        {
        }

        /// <summary>
        /// 时间
        /// </summary>
        public struct NET_DVR_TIME
        {
            public uint dwYear;
            public uint dwMonth;
            public uint dwDay;
            public uint dwHour;
            public uint dwMinute;
            public uint dwSecond;
        }

        /// <summary>
        /// 按时间下载的条件
        /// </summary>
        public struct NET_DVR_PLAYCOND
        {
            public uint dwChannel;
            public NET_DVR_TIME struStartTime;
            public NET_DVR_TIME struStopTime;
        }

        private static bool initialized = false;
        private static uint lastError = 0;
        private static int nextId = 0;
        private static readonly HashSet<int> users = new HashSet<int>();
        /// <summary>
        /// 下载句柄 → (录像文件, 保存文件, 是否已复制完)
        /// </summary>
        private static readonly Dictionary<int, (string source, string target, bool done)> downloads = new Dictionary<int, (string, string, bool)>();

        /// <summary>
        /// 记下错误号，返回false
        /// </summary>
        private static bool Fail(uint errorCode)
        {
            lastError = errorCode;
            return false;
        }

        /// <summary>
        /// Always succeeds here. The real SDK can fail to initialise and then returns false.
        /// </summary>
        public static bool NET_DVR_Init()
        {
            initialized = true;
            return true;
        }

        public static uint NET_DVR_GetLastError()
        {
            return lastError;
        }

        /// <summary>
        /// No device is contacted and the port is ignored. Any non-empty address, user and password
        /// log in, unlike the real SDK, which authenticates against the NVR.
        /// </summary>
        public static int NET_DVR_Login_V30(string sDVRIP, int wDVRPort, string sUserName, string sPassword, ref NET_DVR_DEVICEINFO_V30 lpDeviceInfo)
        {
            if (!initialized) { Fail(1); return -1; }
            if (string.IsNullOrEmpty(sDVRIP) || string.IsNullOrEmpty(sUserName) || string.IsNullOrEmpty(sPassword)) { Fail(2); return -1; }
            int userId = nextId++;
            users.Add(userId);
            return userId;
        }

        public static bool NET_DVR_Logout(int lUserID)
        {
            return users.Remove(lUserID) || Fail(3);
        }

        /// <summary>
        /// The time range is only checked for order, and the whole channel file is taken. The real
        /// SDK fetches only the recording within that range from the device.
        /// </summary>
        public static int NET_DVR_GetFileByTime_V40(int lUserID, string sSavedFileName, ref NET_DVR_PLAYCOND pDownloadCond)
        {
            if (!users.Contains(lUserID)) { Fail(3); return -1; }
            if (ToDateTime(pDownloadCond.struStopTime) <= ToDateTime(pDownloadCond.struStartTime)) { Fail(4); return -1; }
            string dir = Environment.GetEnvironmentVariable("HK_NVR_DIR");
            string channel = pDownloadCond.dwChannel.ToString();
            string source = Directory.Exists(dir)
                ? Directory.GetFiles(dir).FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == channel)
                : null;
            if (source == null) { Fail(5); return -1; }
            int handle = nextId++;
            downloads[handle] = (source, sSavedFileName, false);
            return handle;
        }

        public static bool NET_DVR_PlayBackControl_V40(int lPlayHandle, uint dwControlCode, IntPtr lpInBuffer, uint dwInLen, IntPtr lpOutBuffer, ref uint lpOutLen)
        {
            if (!downloads.TryGetValue(lPlayHandle, out var download)) return Fail(6);
            if (dwControlCode == NET_DVR_SET_TRANS_TYPE) return true;
            if (dwControlCode != NET_DVR_PLAYSTART) return Fail(7);
            try
            {
                File.Copy(download.source, download.target, true);
            }
            catch (Exception)
            {
                return Fail(8);
            }
            downloads[lPlayHandle] = (download.source, download.target, true);
            return true;
        }

        /// <summary>
        /// Gives only 0 or 100 because the copy completes inside PLAYSTART. The real SDK reports
        /// progress while a download runs.
        /// </summary>
        public static int NET_DVR_GetDownloadPos(int lFileHandle)
        {
            if (!downloads.TryGetValue(lFileHandle, out var download)) { Fail(6); return -1; }
            return download.done ? 100 : 0;
        }

        public static bool NET_DVR_StopGetFile(int lFileHandle)
        {
            return downloads.Remove(lFileHandle) || Fail(6);
        }

        private static DateTime ToDateTime(NET_DVR_TIME time)
        {
            return new DateTime((int)time.dwYear, (int)time.dwMonth, (int)time.dwDay, (int)time.dwHour, (int)time.dwMinute, (int)time.dwSecond);
        }
    }
}
