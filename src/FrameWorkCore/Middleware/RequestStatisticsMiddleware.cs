/*
 * Counts and times each HTTP request that passes through, and serves the figures as JSON under
 * /req_stat. Invoke starts a stopwatch per request and records it in a pending map keyed by trace
 * identifier. When the request ends, Invoke pushes its elapsed milliseconds onto a shared queue
 * and updates the running counters. A background loop drains that queue every 50 ms and, every 20
 * drains, folds the durations into a per-second snapshot kept in _store; a second loop trims the
 * buffers every 5 seconds. Both loops end once the application starts stopping, and the status
 * pages read counters and buffers while they change.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Quantum.Framework.Core.NetCore;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace Quantum.FrameWorkCore.Middleware
{
    public class RequestStatisticsMiddleware
    {
        private readonly IHostApplicationLifetime _applicationLifetime;
        private readonly IHostEnvironment _hostEnvironment;
        private readonly ILogger<RequestStatisticsMiddleware> _logger;
        private RequestDelegate Next { get; }

        /// <summary>
        /// Caps applied by StaticitsBufferClearTask every 5 seconds: snapshots in _store, durations
        /// in _requestQueue and in-flight entries in _requestPathCache; between trims each may grow
        /// past its cap.
        /// </summary>
        public const int STORE_BUFFER_SIZE = 10;
        public const int REQUEST_BUFFER_SIZE = 1000000;
        public const int REQUEST_PATH_BUFFER_SIZE = 5000;

        public const string STATS_PATH = "/req_stat";

        private int _runningRequestCounter;
        /// <summary>
        /// Completed requests counted in the current one-second window; StaticitsTask adds to it on
        /// each tick and resets it to 0 after writing a snapshot.
        /// </summary>
        private int _lastSecondsCompletedRequestQty;
        private long _totalRequestCounter;
        /// <summary>
        /// Not readonly because StaticitsTask swaps in a fresh queue on every tick; Invoke enqueues
        /// one elapsed-milliseconds value per finished request.
        /// </summary>
        private ConcurrentQueue<long> _requestQueue = new ConcurrentQueue<long>();
        /// <summary>
        /// In-flight requests keyed by HttpContext.TraceIdentifier, listed by the
        /// /req_stat/wait_path page and removed when each request finishes.
        /// </summary>
        private ConcurrentDictionary<string, RequestPathItem> _requestPathCache = new ConcurrentDictionary<string, RequestPathItem>();
        private readonly ConcurrentQueue<QueueItem> _store = new ConcurrentQueue<QueueItem>();
        /// <summary>
        /// Flipped by /req_stat/console; while true, each snapshot is also printed to the console.
        /// </summary>
        private bool _isOutputStatusInfoToConsole;

        public RequestStatisticsMiddleware(RequestDelegate next, ILogger<RequestStatisticsMiddleware> logger, IHostApplicationLifetime applicationLifetime, IHostEnvironment hostEnvironment)
        {
            this.Next = next;
            _logger = logger;
            _applicationLifetime = applicationLifetime;
            _hostEnvironment = hostEnvironment;
            //启动后台轮询
            Task.Factory.StartNew(StaticitsTask);
            Task.Factory.StartNew(StaticitsBufferClearTask);
        }
        /// <summary>
        /// 定期清理_store中的项，保留Count=10.这样的好处是可以在UI界面上显示最近几份的统计数据。
        /// </summary>
        /// <returns></returns>
        private async Task StaticitsBufferClearTask()
        {
            while (!_applicationLifetime.ApplicationStopping.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(5));
                // Each block drops entries from the front until the buffer is back at its cap; for
                // example a _store holding 13 snapshots loses its 3 oldest, keeping the 10 newest.
                if (_requestQueue.Count > REQUEST_BUFFER_SIZE)
                {
                    var requestOverflow = _requestQueue.Count - REQUEST_BUFFER_SIZE;
                    for (int i = 0; i < requestOverflow; i++)
                    {
                        _requestQueue.TryDequeue(out var _);
                    }
                }
                if (_store.Count > STORE_BUFFER_SIZE)
                {
                    var storeOverflow = _store.Count - STORE_BUFFER_SIZE;
                    for (int i = 0; i < storeOverflow; i++)
                    {
                        _store.TryDequeue(out var _);
                    }
                }
                if (_requestPathCache.Count > REQUEST_PATH_BUFFER_SIZE)
                {
                    var bufferSize = _requestPathCache.Count - REQUEST_PATH_BUFFER_SIZE; //超过5000的多余项
                    for (int i = 0; i < bufferSize; i++)
                    {
                        // Removes one entry per pass, chosen by Last() over the dictionary's
                        // enumeration, until the excess counted above is gone.
                        _requestPathCache.TryRemove(_requestPathCache.Last().Key, out var _);
                    }
                }
                await Task.CompletedTask;
            }
        }
        private async Task StaticitsTask()
        {
            // 50 ms sleeps times 20 ticks give the roughly one-second window that each snapshot
            // covers.
            var interval = 50;
            var counter = 0;
            // the durations of the requests completed in the current one-second window
            var durations = new List<long>();
            while (true)
            {
                //判断整个应用程序是否已经停止
                if (_applicationLifetime.ApplicationStopping.IsCancellationRequested)
                {
                    break;
                }
                Thread.Sleep(interval);
                counter++;
                // Atomically swaps in an empty queue, so requests finishing from now on land in
                // the new one and this tick reads only the values it took out.
                var queue = Interlocked.Exchange(ref _requestQueue, new ConcurrentQueue<long>());
                _lastSecondsCompletedRequestQty += queue.Count;
                durations.AddRange(queue);
                if (counter >= 20)
                {
                    // Example: durations of 10, 20 and 35 ms in a window give MaxDuration 35,
                    // MinDuration 10 and AvgDuration 22 (21.67 rounded); a window with no
                    // completed requests leaves all three at 0.
                    var item = new QueueItem
                    {
                        Logged = DateTime.Now,
                        Concurrent = _lastSecondsCompletedRequestQty,
                        InProcessingQty = _runningRequestCounter,
                    };
                    if (durations.Any())
                    {
                        item.MaxDuration = durations.Max();
                        item.MinDuration = durations.Min();
                        item.AvgDuration = (long)Math.Round(durations.Average());
                    }
                    if (_isOutputStatusInfoToConsole)
                    {
                        WriteConsoleMessage($"Total:{_totalRequestCounter} Concurrent:{_lastSecondsCompletedRequestQty} In:{_runningRequestCounter}, MaxDuration:{item.MaxDuration}");
                    }
                    try
                    {
                        // Builds an application- and node-tagged copy of the snapshot figures; a
                        // failure here is logged and the snapshot is still stored below.
                        var info = new RequestStatisticsInfo
                        {
                            App = _hostEnvironment.ApplicationName,
                            NodeName = Environment.MachineName,
                            Logged = DateTime.Now,
                            Concurrent = _lastSecondsCompletedRequestQty,
                            MaxDuration = item.MaxDuration,
                            MinDuration = item.MinDuration,
                            AvgDuration = item.AvgDuration
                        };
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError(ex, ex.FullMessage());
                    }
                    // Storing the snapshot and then resetting the tick counter, the window count
                    // and the durations starts the next one-second window.
                    _store.Enqueue(item);
                    counter = 0;
                    _lastSecondsCompletedRequestQty = 0;
                    durations.Clear();
                }
            }
            await Task.CompletedTask;
        }

        private static void WriteConsoleMessage(string message)
        {
            Console.WriteLine($"{DateTime.Now} {Environment.MachineName} {message}");
        }
        public async Task Invoke(HttpContext context)
        {
            //访问远端服务的日志监控功能：无论结果是成功还是失败，都应该记录在统计数据中
            var requestPath = context.Request.Path.ToString();
            var stopwatch = Stopwatch.StartNew();
            // The same stopwatch is exposed through HttpContext.Items under
            // ContextItemsNames.REQUEST_STOPWATCH, so later components can read this request's
            // elapsed time.
            context.Items.Add(ContextItemsNames.REQUEST_STOPWATCH, stopwatch);
            try
            {
                // Counted before dispatch, so a /req_stat request sees itself in the total, in the
                // running count and in the pending list.
                Interlocked.Increment(ref _totalRequestCounter);
                Interlocked.Increment(ref _runningRequestCounter);
                _requestPathCache.TryAdd(context.TraceIdentifier, new RequestPathItem
                {
                    Path = requestPath,
                    Stopwatch = stopwatch
                });

                // StartsWithSegments matches only whole segments and ignores case: /req_stat and
                // /REQ_STAT/console are handled here, while /req_stats goes on to the next
                // component.
                if (context.Request.Path.HasValue && context.Request.Path.StartsWithSegments(STATS_PATH, StringComparison.OrdinalIgnoreCase))
                {
                    await ProcessStatusPage(context);
                }
                else
                {
                    await Next.Invoke(context);
                }
            }
            catch (Microsoft.AspNetCore.Server.Kestrel.Core.BadHttpRequestException ex)
            {
                // All three handlers answer with the same error body and status 200 and differ
                // only in what they log; only this one hands the exception object itself to the
                // logger.
                _logger.LogError(ex, "URL:[" + requestPath + "]处理时BadHttpRequestException; " + ex.FullMessage() + " StackTrace:" + ex.FullStacktrace());
                await DisplayError(context, 200, ex);
            }
            catch (TaskCanceledException ex)
            {
                _logger.LogError("URL:[" + requestPath + "]出现TaskCanceledException异常, Msg:" + ex.FullMessage() + ", StackTrace: " + ex.FullStacktrace());
                await DisplayError(context, 200, ex);
            }
            catch (Exception ex)
            {
                _logger.LogError("URL:[" + requestPath + "]出现非预期的异常,ExType:" + ex.FullExType() + ", Msg:" + ex.FullMessage() + ", StackTrace: " + ex.FullStacktrace());
                await DisplayError(context, 200, ex);
            }
            finally
            {
                // Runs on success and after every caught error, so each request leaves the pending
                // map and adds one duration; the elapsed time is read before Stop, while the
                // stopwatch is still running.
                _requestPathCache.TryRemove(context.TraceIdentifier, out var _);
                EnqueueRequest(stopwatch);
                stopwatch.Stop();
                Interlocked.Decrement(ref _runningRequestCounter);
            }
        }

        private async Task ProcessStatusPage(HttpContext context)
        {
            // Takes the path after /req_stat and upper-cases it: /req_stat/Console becomes
            // /CONSOLE and flips console output without writing a body, /req_stat/wait_path lists
            // pending requests, and anything else, /req_stat alone included, returns the overview.
            switch (context.Request.Path.ToString().Substring(STATS_PATH.Length).ToUpper())
            {
                case "/CONSOLE":
                    _isOutputStatusInfoToConsole = !_isOutputStatusInfoToConsole;
                    WriteConsoleMessage("Console Status Info Output: " + (_isOutputStatusInfoToConsole ? "Enabled" : "Disabled"));
                    break;
                case "/WAIT_PATH":
                    await ProcessWaitingsPage(context);
                    break;
                default:
                    await ProcessStatusOverview(context);
                    break;
            }
        }
        private async Task DisplayError(HttpContext context, int apiStatusCode, Exception exception = null)
        {
            // Status and headers cannot be changed once the response has started, so an error
            // after the first write leaves the partial response as it is.
            if (!context.Response.HasStarted)
            {
                try
                {
                    // Clear drops the headers, status and any buffered body written before the
                    // error, so the client gets only the error payload.
                    context.Response.Clear();
                    context.Response.StatusCode = apiStatusCode; //200--总是为200
                    context.Response.ContentType = ContentTypes.JSON_WITH_UTF_8_CONTENT;
                    var respone = context.Response.Body;
                    // Only a business message reaches the client; any other error shows its
                    // transaction id, and its text stays in the log.
                    await respone.WriteContent(new BaseClass.ApiResult
                    {
                        msg = exception is BusinessException ? exception.Message : "业务处理异常，错误编号" + LogEx.GetTransactionId()
                    });
                }
                catch (Exception ex)
                {
                    // A failure while writing the error response is logged and not rethrown.
                    _logger.LogCritical("DisplayError Exception:" + ex.FullMessage());
                }
            }
        }
        private async Task HandleStatus(HttpContext context, object statsContent)
        {
            //防止响应头（HTTP Headers）在应写入响应正文之后再次写入的情况发生
            context.Response.OnStarting(async state =>
            {
                context.Response.StatusCode = 200;
                context.Response.ContentType = ContentTypes.JSON_WITH_UTF_8_CONTENT;
                await Task.CompletedTask;
            }, context);
            await context.Response.Body.WriteContent(statsContent);
        }

        /// <summary>
        /// 队列，每次通过Enqueue方式加入一项
        /// </summary>
        public void EnqueueRequest(Stopwatch stopwatch)
        {
            // A null stopwatch adds nothing, so no duration is recorded for that call.
            if (stopwatch != null)
            {
                _requestQueue.Enqueue(stopwatch.ElapsedMilliseconds);
            }
        }
        /// <summary>
        /// 返回最近几次轮询周期内对应用服务的统计数据，这包括：
        /// 1. 正在处理总请求计数
        /// 2. 最近1秒内处理完毕的请求数+在处理中的请求数：最重要的指标
        /// </summary>
        /// <param name="context"></param>
        /// <returns></returns>
        private async Task ProcessStatusOverview(HttpContext context)
        {
            // Store is the whole snapshot queue, so the page shows every snapshot not yet trimmed,
            // at most STORE_BUFFER_SIZE right after a trim.
            var statsContent = new
            {
                Node = Environment.MachineName,
                Logged = DateTime.Now,
                InProcessingQty = _runningRequestCounter,
                Concurrent = _lastSecondsCompletedRequestQty,
                TotalRequestQty = _totalRequestCounter,//在处理的 + 处理完成的: TotalRequestQty - Concurrent
                Store = _store
            };
            await HandleStatus(context, statsContent);
        }

        private async Task ProcessWaitingsPage(HttpContext context)
        {
            var statsContent = new
            {
                Node = Environment.MachineName,
                Logged = DateTime.Now,
                InProcessingQty = _runningRequestCounter,
                Concurrent = _lastSecondsCompletedRequestQty,
                TotalRequestQty = _totalRequestCounter,//在处理的 + 处理完成的: TotalRequestQty - Concurrent
                CurrentPendings = _requestPathCache.Select(x => new { x.Key, x.Value.Path, ElapsedMilliseconds = x.Value.Stopwatch.ElapsedMilliseconds })
            };
            await HandleStatus(context, statsContent);
        }

        /// <summary>
        /// The duration figures of one snapshot, plus the application name and the machine name.
        /// </summary>
        public class RequestStatisticsInfo
        {
            public string App { get; set; }
            public string NodeName { get; set; }
            public DateTime Logged { get; set; }
            public int Concurrent { get; set; }
            public long MaxDuration { get; set; }
            public long MinDuration { get; set; }
            public long AvgDuration { get; set; }
        }

        /// <summary>
        /// One per-second snapshot: InProcessingQty is the running count at the moment it was
        /// taken, and the durations are in milliseconds.
        /// </summary>
        private class QueueItem
        {
            public DateTime Logged { get; set; }
            /// <summary>
            /// 每秒响应总次数
            /// </summary>
            public int Concurrent { get; set; }
            public int InProcessingQty { get; set; }
            public long MaxDuration { get; set; }
            public long MinDuration { get; set; }
            public long AvgDuration { get; set; }
        }
        /// <summary>
        /// Pending-map entry: the request path and the stopwatch Invoke started for it.
        /// </summary>
        private class RequestPathItem
        {
            public string Path { get; set; }
            public Stopwatch Stopwatch { get; set; }
        }
        public class ContextItemsNames
        {
            /// <summary>
            /// 请求拦截时开始计时
            /// </summary>
            public const string REQUEST_STOPWATCH = "STOPWATCH";
            /// <summary>
            /// 是API请求
            /// </summary>
            public const string IS_API_REQUEST = "IsApiRequest";
        }
        public static class ContentTypes
        {
            public const string JSON_CONTENT_TYPE = "application/json";
            public const string HTML_CONTENT_TYPE = "text/html; charset=utf-8";
            /// <summary>
            /// Evaluates to application/json; charset=utf-8, used by both status pages and by error
            /// responses.
            /// </summary>
            public const string JSON_WITH_UTF_8_CONTENT = JSON_CONTENT_TYPE + "; charset=utf-8";
            public const string FORM_WITH_UTF_8_CONTENT = "application/x-www-form-urlencoded";
        }
    }
}
