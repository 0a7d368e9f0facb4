/*
 * Makes each response carry a log transaction id, the machine name of the handling node and an
 * Origin-Agent-Cluster header. The header writes are put off to a Response.OnStarting callback, so
 * they happen at the moment headers are sent. Each header is added only if absent, so a value set
 * further down the pipeline is kept.
 */
using Microsoft.AspNetCore.Http;
using Quantum.FrameWorkCore.Log;
using System;
using System.Threading.Tasks;

namespace Quantum.FrameWorkCore.Middleware
{
    /// <summary>
    /// 添加Response的headers
    /// 1. log_tid->LogTransactionId
    /// 2. handler-node->节点名称
    /// </summary>
    public class LogTransactionIdMiddleware
    {
        private readonly RequestDelegate _next;
        private const string _logTidKey = "log_tid";
        private const string _handlerNodeKey = "handler-node";
        private const string _originAgentClusterKey = "Origin-Agent-Cluster";

        public LogTransactionIdMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // Registered before _next runs, so it is in place before any downstream write starts
            // the response; the context goes in as state and is cast back inside.
            context.Response.OnStarting(async state =>
            {
                var ctx = (HttpContext)state;
                if (!ctx.Response.Headers.ContainsKey(_logTidKey))
                {
                    ctx.Response.Headers.Add(_logTidKey, LogEx.GetTransactionId());
                }
                if (!ctx.Response.Headers.ContainsKey(_handlerNodeKey))
                {
                    ctx.Response.Headers.Add(_handlerNodeKey, Environment.MachineName);
                }
                if (!ctx.Response.Headers.ContainsKey(_originAgentClusterKey))
                {
                    ctx.Response.Headers.Add(_originAgentClusterKey, "?0");
                }

                await Task.CompletedTask;
            }, context);

            await _next.Invoke(context);
        }
    }
}
