using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Quantum.Framework.Extensions
{
    public static class HttpRequestExtensions
    {
        /// <summary>
        /// 读出请求体(UTF-8)并把流放回开头, 后面的步骤还能再读
        /// </summary>
        public static async Task<string> ReadBody(this HttpRequest request)
        {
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
            return header.Split(',').Select(x => x.Split(';')[0].Trim()).FirstOrDefault(x => x.Length > 0);
        }
    }
}
