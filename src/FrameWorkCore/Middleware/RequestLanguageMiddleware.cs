/*
 * Middleware that resolves a language code with GetRequestLanguages and stores it through
 * UserContext.SetUserLanguages before passing the request on, so later handlers can read it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Quantum.FrameWorkCore.Extensions;
using Quantum.FrameWorkCore.UserSession;
using System.Threading.Tasks;

namespace Quantum.FrameWorkCore.Middleware {
    public class RequestLanguageMiddleware {
        private readonly RequestDelegate _next;
        public RequestLanguageMiddleware(RequestDelegate next) {
            _next = next;
        }
        public async Task InvokeAsync(HttpContext context) {
            UserContext.SetUserLanguages(context.Request.GetRequestLanguages());
            await _next.Invoke(context);
        }
    }
}
