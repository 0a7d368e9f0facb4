/*
 * Adds a transaction id to the front of every log line. Inside an HTTP request the id lives in
 * HttpContext.Items, found through HttpContextAccessor; outside a request it lives in an
 * AsyncLocal that flows into awaited and child async work. GetTransactionId creates an id when
 * none is set or it is empty, so formatted lines always carry one. The logger is the one made by
 * the factory passed to UseLoggerFactory, or else a console logger built on first use.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Threading;

namespace Quantum.FrameWorkCore.Log
{
    /// <summary>
    /// 日志工具: 每个请求带一个事务号(TransactionId), 每条日志都带上它。
    /// 请求中事务号存在HttpContext.Items里(整个管道可见), 请求外存在当前异步流里
    /// </summary>
    public static class LogEx
    {
        private const string TransactionIdItemKey = "LogEx.TransactionId";
        /// <summary>
        /// A value set inside an async flow is seen by its continuations and child tasks, not by
        /// the flow that started it.
        /// </summary>
        private static readonly AsyncLocal<string> _transactionId = new AsyncLocal<string>();
        /// <summary>
        /// A freshly created HttpContextAccessor still sees the current request's HttpContext,
        /// because the accessor reads a slot shared by all instances.
        /// </summary>
        private static readonly HttpContextAccessor _httpContextAccessor = new HttpContextAccessor();
        /// <summary>
        /// This field is not synchronized and Logger fills it lazily, so UseLoggerFactory should
        /// run at startup before anything logs.
        /// </summary>
        private static ILogger _logger;

        /// <summary>
        /// 启动时设为宿主的ILoggerFactory; 未设时写到控制台
        /// </summary>
        public static void UseLoggerFactory(ILoggerFactory loggerFactory)
        {
            // A null factory clears the logger, so the console fallback is built on the next log
            // call.
            _logger = loggerFactory?.CreateLogger("Quantum.LogEx");
        }

        private static string CurrentTransactionId
        {
            get
            {
                var httpContext = _httpContextAccessor.HttpContext;
                // During a request the AsyncLocal value is ignored, even if one was set.
                return httpContext != null ? httpContext.Items[TransactionIdItemKey] as string : _transactionId.Value;
            }
            set
            {
                var httpContext = _httpContextAccessor.HttpContext;
                if (httpContext != null)
                {
                    httpContext.Items[TransactionIdItemKey] = value;
                }
                else
                {
                    _transactionId.Value = value;
                }
            }
        }

        private static ILogger Logger => _logger ??= LoggerFactory.Create(b => b.AddConsole()).CreateLogger("Quantum.LogEx");

        /// <summary>
        /// 给当前请求定事务号: 请求已带事务号(如qt-rq-id)时保留, force为true时总是新建
        /// </summary>
        public static void InitTransactionId(bool force)
        {
            // Without force, an id that is already set is kept, so an id stored earlier through
            // SetTransactionId is not replaced.
            if (!force && !string.IsNullOrEmpty(CurrentTransactionId))
            {
                return;
            }
            // Format "N" gives 32 hex digits without hyphens.
            CurrentTransactionId = Guid.NewGuid().ToString("N");
        }

        public static void SetTransactionId(string transactionId)
        {
            CurrentTransactionId = transactionId;
        }

        /// <summary>
        /// 当前事务号, 没有时新建一个
        /// </summary>
        public static string GetTransactionId()
        {
            // An empty string counts as missing, so after SetTransactionId("") a fresh id is made
            // here.
            if (string.IsNullOrEmpty(CurrentTransactionId))
            {
                InitTransactionId(false);
            }
            return CurrentTransactionId;
        }

        private static string Format(string message) => "[" + GetTransactionId() + "] " + message;

        public static void LogDebug(string message) => Logger.LogDebug(Format(message));

        public static void LogInfo(string message) => Logger.LogInformation(Format(message));

        /// <summary>
        /// ex?.Message stops a null exception from throwing here.
        /// </summary>
        public static void LogError(Exception ex) => Logger.LogError(ex, Format(ex?.Message));

        /// <summary>
        /// 同时写控制台和日志
        /// </summary>
        public static void LogConsoleInfo(string message)
        {
            // The console line uses local time and has no transaction id; only the logger line
            // carries the id.
            Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}");
            Logger.LogInformation(Format(message));
        }

        /// <summary>
        /// 请求日志: 开始内容、结束标记、路径与耗时(毫秒)
        /// </summary>
        public static void LogRequest(string beginMessage, string endMessage, string actionPath, long elapsedMilliseconds)
        {
            Logger.LogInformation(Format($"{beginMessage} {endMessage} Path:[{actionPath}] Duration:{elapsedMilliseconds}ms"));
        }
    }
}
