using Microsoft.AspNetCore.Http;

namespace Quantum.Framework.Extensions
{
    /// <summary>
    /// 请求参数
    /// </summary>
    public static class HttpRequestExtions
    {
        /// <summary>
        /// 查询串里的值, 没有时取表单里的值, 都没有时为 null
        /// </summary>
        public static string Item(this HttpRequest request, string key)
        {
            string value = request.Query[key];
            if (string.IsNullOrEmpty(value) && request.HasFormContentType)
            {
                value = request.Form[key];
            }
            return string.IsNullOrEmpty(value) ? null : value;
        }
    }
}
