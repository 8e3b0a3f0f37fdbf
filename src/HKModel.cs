namespace OBTEFEN.Model
{
    /// <summary>
    /// 海康录像参数：一个NVR通道及其文件的去处
    /// </summary>
    public class HKModel
    {
        /// <summary>
        /// FFMPEG程序路径
        /// </summary>
        public string Ffmpeg { get; set; }
        /// <summary>
        /// 录像保存路径
        /// </summary>
        public string SavePath { get; set; }
        /// <summary>
        /// FTP地址
        /// </summary>
        public string FtpIP { get; set; }
        /// <summary>
        /// FTP端口
        /// </summary>
        public int FtpPort { get; set; }
        /// <summary>
        /// FTP用户名
        /// </summary>
        public string FtpUName { get; set; }
        /// <summary>
        /// FTP密码
        /// </summary>
        public string FtpUPWD { get; set; }
        /// <summary>
        /// NVR地址
        /// </summary>
        public string DVRIPAddress { get; set; }
        /// <summary>
        /// NVR端口
        /// </summary>
        public int DVRPortNumber { get; set; }
        /// <summary>
        /// NVR用户名
        /// </summary>
        public string DVRUserName { get; set; }
        /// <summary>
        /// NVR密码
        /// </summary>
        public string DVRPassword { get; set; }
        /// <summary>
        /// 通道号
        /// </summary>
        public uint IChannelNum { get; set; }
    }
}
