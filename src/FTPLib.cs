/*
 * Wraps a FluentFTP client, built from an FtpConfig, for sending local files into one remote
 * folder. Connect, DisConnect and the uploads all share the one client. An upload connects first
 * if the client is not yet connected, so callers need not call Connect beforehand. Every error in
 * an upload is turned into false. The batch upload reports how many files went up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using FluentFTP;

namespace Tools
{
    /// <summary>
    /// FTP参数
    /// </summary>
    public class FtpConfig
    {
        /// <summary>
        /// FTP地址
        /// </summary>
        public string str_FtpUri { get; set; }
        /// <summary>
        /// FTP端口
        /// </summary>
        public int int_FtpPort { get; set; }
        /// <summary>
        /// FTP用户名
        /// </summary>
        public string str_FtpUserID { get; set; }
        /// <summary>
        /// FTP密码
        /// </summary>
        public string str_FtpPassword { get; set; }
    }

    /// <summary>
    /// FTP客户端(FluentFTP)
    /// </summary>
    public class FTPLib
    {
        private readonly FtpClient client;

        public FTPLib(FtpConfig config)
        {
            // Only builds the client from host, user, password and port; no network traffic
            // happens until Connect.
            client = new FtpClient(config.str_FtpUri, config.str_FtpUserID, config.str_FtpPassword, config.int_FtpPort);
        }

        /// <summary>
        /// 连接并登录FTP，连不上时抛出异常
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            // A failed connection or login throws here and gives no false, so the result is true
            // once this returns.
            client.Connect();
            return client.IsConnected;
        }

        /// <summary>
        /// 断开FTP
        /// </summary>
        public void DisConnect()
        {
            client.Disconnect();
        }

        /// <summary>
        /// 上传文件到远程文件夹，文件名不变
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="remoteFolder"></param>
        /// <returns></returns>
        public bool UploadFile(string fileName, string remoteFolder)
        {
            try
            {
                if (!client.IsConnected)
                {
                    // The bool result is ignored. If connecting throws, the catch below returns
                    // false for this file.
                    Connect();
                }
                // Keeps just the local file name and joins it to the folder with one slash. For
                // example, "/up/" and "/tmp/rec/a.mp4" give "/up/a.mp4", and "" or "/" give
                // "/a.mp4".
                string remotePath = remoteFolder.TrimEnd('/') + "/" + Path.GetFileName(fileName);
                return client.UploadFile(fileName, remotePath) == FtpStatus.Success;
            }
            catch (Exception)
            {
                // A missing local file, a refused connection and a server error all end here the
                // same way, and the reason is dropped.
                return false;
            }
        }

        /// <summary>
        /// 上传多个文件，返回上传成功的个数
        /// </summary>
        /// <param name="fileNames"></param>
        /// <param name="remoteFolder"></param>
        /// <returns></returns>
        public int UploadFiles(List<string> fileNames, string remoteFolder)
        {
            // Uploads run one after another, and each failure counts on its own. An empty list
            // gives 0.
            return fileNames.Count(fileName => UploadFile(fileName, remoteFolder));
        }
    }
}
