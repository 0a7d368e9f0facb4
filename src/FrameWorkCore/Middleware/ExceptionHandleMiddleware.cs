/*
 * Middleware that wraps the rest of the pipeline, logs any exception that escapes it together with
 * its message, and rethrows it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Logging;
using Quantum.Framework.Core;
using Quantum.FrameWorkCore.Encrypt;
using System;
using System.Threading.Tasks;

namespace Quantum.FrameWorkCore.Middleware {
    public class ExceptionHandleMiddleware {
        private readonly RequestDelegate _next;
        private readonly ILogger<ExceptionHandleMiddleware> _logger;
        public ExceptionHandleMiddleware(RequestDelegate next, ILogger<ExceptionHandleMiddleware> logger) {
            _next = next;
            _logger = logger;
        }
        public async Task InvokeAsync(HttpContext context) {
            try {
                await _next.Invoke(context);
            }
            catch (Exception ex) {
                _logger.LogError(ex, "Global Pipline Exception: " + ex.Message);
                // A bare throw keeps the original stack trace and lets outer handlers still
                // produce the error response.
                throw;
            }
        }



    }
}
