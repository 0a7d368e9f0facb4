/*
 * Middleware that reads the "qt-rq-id" transaction id and "qt-rq-tk" token headers before passing
 * the request on. A non-empty token is handed to UserContext.GetLoginUser, whose return value is
 * discarded. A non-empty id becomes the log transaction id, and the request always continues to
 * the next delegate.
 */
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Microsoft.AspNetCore.Http;
using System;
using System.Threading.Tasks;

namespace Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.AuthenticationExtend
{
    public class OpenApiV2AuthenticationMiddleware
    {
        private readonly RequestDelegate _Next;

        public OpenApiV2AuthenticationMiddleware(RequestDelegate next)
        {
            _Next = next;
        }

        public async Task Invoke(HttpContext context)
        {
            var (transactionId, tokenString) = GetTransactionIdAndToken(context);
            if (tokenString.IsNotNullOrEmpty())
            {
                UserContext.GetLoginUser(tokenString);
            }

            if (transactionId.IsNotNullOrEmpty())
            {
                LogEx.SetTransactionId(transactionId);
            }

            await _Next(context);
        }

        private (string, string) GetTransactionIdAndToken(HttpContext httpContext)
        {
            // Casting the header's StringValues gives null when the header is absent and a
            // comma-joined string when it repeats.
            var transactionId = (string)httpContext.Request.Headers["qt-rq-id"];
            var tokenString = (string)httpContext.Request.Headers["qt-rq-tk"];
            return (transactionId, tokenString);
        }
    }
}
