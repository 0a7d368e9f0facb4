using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Quantum.Framework.Core.StandardLib.InternalIOC
{
    /// <summary>
    /// Abstraction over the current request so callers need no ASP.NET types. Every member may be
    /// called when no request is in progress, so check HasHttpContext before relying on a non-null
    /// result.
    /// </summary>
    public interface IQuantumHttpContext
    {
        /// <summary>
        /// 是否有上下文
        /// </summary>
        /// <returns></returns>
        bool HasHttpContext();

        /// <summary>
        /// 判断是否https
        /// </summary>
        /// <returns></returns>
        bool IsHttps();

        /// <summary>
        /// 获取表单Form的值
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        string GetFormString(string key);

        /// <summary>
        /// 获取表单所有Key
        /// </summary>
        /// <returns></returns>
        string[] GetAllFormKeys();

        /// <summary>
        /// 获取请求参数所有Key
        /// </summary>
        /// <returns></returns>
        string[] GetAllQueryKeys();

        /// <summary>
        /// 获取Request请求参数
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        string GetQueryString(string key);

        /// <summary>
        /// 获取请求头
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        string GetHeaders(string key);

        /// <summary>
        /// 获取客户端IP
        /// </summary>
        /// <returns></returns>
        string GetRemoteIpAddress();

        /// <summary>
        /// 获取请求地址
        /// </summary>
        /// <returns></returns>
        string GetRequestPath();

        /// <summary>
        /// 获取UA
        /// </summary>
        /// <returns></returns>
        string GetUserAgent();

        /// <summary>
        /// 获取请求的Host
        /// </summary>
        /// <returns></returns>
        string GetHost();

        /// <summary>
        /// 获取WebRootPath
        /// </summary>
        /// <returns></returns>
        string GetWebRootPath();

        /// <summary>
        /// 设置值
        /// </summary>
        /// <param name="key"></param>
        /// <param name="obj"></param>
        void SetItems(string key, object obj);

        /// <summary>
        /// 获取值
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        object GetItems(string key);

        /// <summary>
        /// 删除值
        /// </summary>
        /// <param name="key"></param>
        void RemoveItems(string key);

        /// <summary>
        /// 获得Cookie值
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        string GetCookie(string key);

        /// <summary>
        /// 删除cookie
        /// </summary>
        /// <param name="query"></param>
        void DeleteCookie(string query);

        /// <summary>
        /// 删除cookie
        /// </summary>
        /// <param name="query"></param>
        /// <param name="options"></param>
        void DeleteCookie(string query, QuantumCookieOptions options);

        /// <summary>
        /// 设置Cookie默认设置Session
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        void SetCookie(string key, string value);

        /// <summary>
        /// 设置Cookie
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="options"></param>
        void SetCookie(string key, string value, QuantumCookieOptions options);

        /// <summary>
        /// 获得请求的Body
        /// </summary>
        /// <returns></returns>
        Stream GetBodyStream();

        /// <summary>
        /// 获得ContentType
        /// </summary>
        /// <returns></returns>
        string GetContentType();

        /// <summary>
        /// 判断Session是否启用
        /// </summary>
        /// <returns></returns>
        bool IsEnableSessionCookie();
    }
}
