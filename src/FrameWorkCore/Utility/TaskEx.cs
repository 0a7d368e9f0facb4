/*
 * Runs a per-item job on a background task and publishes its progress and final outcome in the
 * shared cache, so other requests can poll them. The keys are built from the item type's name and
 * a caller-chosen guid. Run stores the initial progress before starting the task, updates it after
 * every item, and writes the result only once the loop ends or a handler throws. GetCurrent and
 * GetAllResult just read those two keys. Every write passes the one-hour Expire again.
 */
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.Log;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;

namespace Quantum.FrameWorkCore.Utility
{
    /// <summary>
    /// 后台逐条处理的任务(如导入后的保存), 进度按 guid 存在共享缓存里, 供页面轮询
    /// </summary>
    public static class TaskEx<T>
    {
        private static readonly TimeSpan Expire = TimeSpan.FromHours(1);

        /// <summary>
        /// 全部成功时 GetAllResult 的值
        /// </summary>
        public const string AllSuccess = "100";

        /// <summary>
        /// 当前进度, 没有(或已过期)时为 null
        /// </summary>
        public static TaskProgress GetCurrent(string guid)
        {
            return CacheManager.GetCache().Get<TaskProgress>(ProgressKey(guid));
        }

        /// <summary>
        /// 结束后的结果: 全部成功为 "100", 否则为错误说明; 未结束或已过期为 null
        /// </summary>
        public static string GetAllResult(string guid)
        {
            return CacheManager.GetCache().Get<string>(ResultKey(guid));
        }

        /// <summary>
        /// 在后台逐条处理 items: handle 返回空为成功, 否则为该条的错误; handle 抛出异常时任务中止(Current 为 -1)
        /// </summary>
        public static Task Run(string guid, IList<T> items, Func<T, string> handle)
        {
            var cache = CacheManager.GetCache();
            // Because the progress is stored before Task.Run, GetCurrent already sees Tot with
            // Current 0 once Run returns. An empty list ends with Tot 0 and the result "100".
            var progress = new TaskProgress { Tot = items.Count };
            cache.Set(ProgressKey(guid), progress, Expire);
            return Task.Run(() =>
            {
                var errors = new StringBuilder();
                try
                {
                    foreach (var item in items)
                    {
                        var error = handle(item);
                        // Example: with three items where the second returns "bad row", the job
                        // ends with Current 3, Success 2 and the result "bad row;".
                        progress.Current++;
                        if (string.IsNullOrEmpty(error))
                        {
                            progress.Success++;
                        }
                        else
                        {
                            errors.Append(error).Append(';');
                        }
                        cache.Set(ProgressKey(guid), progress, Expire);
                    }
                    cache.Set(ResultKey(guid), errors.Length == 0 ? AllSuccess : errors.ToString(), Expire);
                }
                catch (Exception ex)
                {
                    LogEx.LogError(ex);
                    // A throw stops the loop at that item. The errors gathered so far are dropped,
                    // and the result becomes the exception message.
                    progress.Current = -1;
                    cache.Set(ProgressKey(guid), progress, Expire);
                    cache.Set(ResultKey(guid), ex.Message, Expire);
                }
            });
        }

        /// <summary>
        /// Putting typeof(T).Name in the key keeps jobs for different item types apart, even when
        /// they share a guid.
        /// </summary>
        private static string ProgressKey(string guid) => $"TaskEx_{typeof(T).Name}_{guid}_Progress";

        private static string ResultKey(string guid) => $"TaskEx_{typeof(T).Name}_{guid}_Result";
    }

    /// <summary>
    /// 任务进度: 总数, 已处理数(中止时为 -1), 成功数
    /// </summary>
    public class TaskProgress
    {
        public int Tot { get; set; }

        public int Current { get; set; }

        public int Success { get; set; }
    }
}
