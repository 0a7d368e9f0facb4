/*
 * Helpers for reading request values: a key from the query string or the form, the whole body
 * without using it up, and the first browser language.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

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
            // Several values under one key are joined with commas, so ?id=1&id=2 gives "1,2".
            string value = request.Query[key];
            // The form is read only for form content types, so a JSON request never reaches
            // request.Form.
            if (string.IsNullOrEmpty(value) && request.HasFormContentType)
            {
                value = request.Form[key];
            }
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>
        /// 读出请求体(UTF-8)并把流放回开头, 后面的步骤还能再读
        /// </summary>
        public static async Task<string> ReadBody(this HttpRequest request)
        {
            // Buffering makes the body seekable, so the position can be reset before and after the
            // read; leaveOpen stops the reader from disposing the body.
            request.EnableBuffering();
            request.Body.Position = 0;
            using var reader = new StreamReader(request.Body, Encoding.UTF8, false, 1024, leaveOpen: true);
            var body = await reader.ReadToEndAsync();
            request.Body.Position = 0;
            return body;
        }

        /// <summary>
        /// 浏览器语言(Accept-Language的第一项), 没有时为null
        /// </summary>
        public static string GetUserLanguages(this HttpRequest request)
        {
            var header = request.Headers[HeaderNames.AcceptLanguage].ToString();
            if (string.IsNullOrWhiteSpace(header))
            {
                return null;
            }
            // For "zh-CN,zh;q=0.9,en;q=0.8" the result is "zh-CN"; empty entries are skipped, so
            // ", en" gives "en".
            return header.Split(',').Select(x => x.Split(';')[0].Trim()).FirstOrDefault(x => x.Length > 0);
        }
    }
}
