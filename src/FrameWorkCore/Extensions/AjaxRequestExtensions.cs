/*
 * Detects an AJAX call by its X-Requested-With header, compared exactly and case-sensitively; a
 * null request is not AJAX.
 */
using Microsoft.AspNetCore.Http;

namespace Quantum
{
    public static class AjaxRequestExtensions
    {
        /// <summary>
        /// 是否为AJAX请求(X-Requested-With: XMLHttpRequest)
        /// </summary>
        public static bool IsAjaxRequest(this HttpRequest request)
        {
            return request != null && request.Headers["X-Requested-With"] == "XMLHttpRequest";
        }
    }
}
