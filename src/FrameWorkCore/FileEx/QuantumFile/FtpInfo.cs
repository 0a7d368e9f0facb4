/*
 * Holds FTP connection details for QuantumFtp. GetDefault reads each value from app settings
 * through StandardToolFactory, using port 21 when FtpPort is missing or not an integer and an
 * empty password when FtpPassword is absent.
 */
using Quantum.Framework.Core.StandardLib.InternalIOC;

namespace Quantum.FrameWorkCore.FileEx.QuantumFile
{
    /// <summary>
    /// FTP 服务器的地址与账号; 默认值取自配置 FtpHost, FtpPort, FtpUserName, FtpPassword, FtpRootPath
    /// </summary>
    public class FtpInfo
    {
        public string Host { get; set; }

        /// <summary>
        /// 21 is the standard FTP control port; it also applies when an instance is built without
        /// GetDefault.
        /// </summary>
        public int Port { get; set; } = 21;

        public string UserName { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// 文件所在的目录, 文件名相对它
        /// </summary>
        public string RootPath { get; set; }

        public static FtpInfo GetDefault()
        {
            var tool = StandardToolFactory.ToolInstanst;
            return new FtpInfo
            {
                Host = tool.GetAppSetting("FtpHost"),
                Port = int.TryParse(tool.GetAppSetting("FtpPort"), out var port) ? port : 21,
                UserName = tool.GetAppSetting("FtpUserName"),
                Password = tool.GetAppSetting("FtpPassword") ?? string.Empty,
                RootPath = tool.GetAppSetting("FtpRootPath")
            };
        }
    }
}
