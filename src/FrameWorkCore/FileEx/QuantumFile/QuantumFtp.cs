/*
 * Downloads files over FTP with FluentFTP. Each call opens and connects its own client with the
 * FtpInfo credentials, builds the path under RootPath, turns a false DownloadBytes result into a
 * localized BusinessException, and disposes the client whether it returns or throws.
 */
using FluentFTP;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.WebUI;

namespace Quantum.FrameWorkCore.FileEx.QuantumFile
{
    /// <summary>
    /// FTP 上的文件读写
    /// </summary>
    public static class QuantumFtp
    {
        /// <summary>
        /// 读出 FTP 上的文件; 不存在时抛出 BusinessException
        /// </summary>
        public static byte[] StaticDownLoadBytes(FtpInfo ftpInfo, string fileName)
        {
            using (var client = new FtpClient(ftpInfo.Host, ftpInfo.UserName, ftpInfo.Password, ftpInfo.Port))
            {
                client.Connect();
                if (!client.DownloadBytes(out byte[] bytes, GetRemotePath(ftpInfo, fileName)))
                {
                    throw new BusinessException(string.Format(C.R("文件{0}不存在"), fileName));
                }
                return bytes;
            }
        }

        private static string GetRemotePath(FtpInfo ftpInfo, string fileName)
        {
            // Joins with exactly one slash, e.g. RootPath "/data/" and "/a.txt" give
            // "/data/a.txt"; without a RootPath, fileName is used as is.
            return string.IsNullOrEmpty(ftpInfo.RootPath) ? fileName : ftpInfo.RootPath.TrimEnd('/') + "/" + fileName.TrimStart('/');
        }
    }
}
