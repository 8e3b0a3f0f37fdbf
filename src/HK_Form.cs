using System;

namespace NVRMP4
{
    /// <summary>
    /// 海康SDK初始化入口及录像保存路径
    /// </summary>
    public static class HK_Form
    {
        /// <summary>
        /// 海康SDK初始化，返回(是否成功, 信息)
        /// </summary>
        public static Func<(bool, string)> Init;
        /// <summary>
        /// 录像保存路径
        /// </summary>
        public static string SavePath;
    }
}
