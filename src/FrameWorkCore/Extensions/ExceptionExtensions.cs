/*
 * Flattens an exception and its InnerException chain into text: messages and type names outer to
 * inner, stack traces inner to outer, all built on the lazy Chain walk.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quantum
{
    /// <summary>
    /// 异常链(含InnerException)的完整信息
    /// </summary>
    public static class ExceptionExtensions
    {
        private static IEnumerable<Exception> Chain(Exception ex)
        {
            // A null exception yields an empty chain, so each method then returns an empty string,
            // or only a newline for FullMessageAndStackTrace.
            for (var current = ex; current != null; current = current.InnerException)
            {
                yield return current;
            }
        }

        /// <summary>
        /// 所有层的消息, 以" --> "连接
        /// </summary>
        public static string FullMessage(this Exception ex)
        {
            return string.Join(" --> ", Chain(ex).Select(e => e.Message));
        }

        /// <summary>
        /// 所有层的堆栈, 由内到外
        /// </summary>
        public static string FullStacktrace(this Exception ex)
        {
            // Exceptions never thrown have no stack trace and are skipped, so no empty sections
            // appear between the separators.
            return string.Join(Environment.NewLine + "--- Outer ---" + Environment.NewLine, Chain(ex).Reverse().Select(e => e.StackTrace).Where(s => !string.IsNullOrEmpty(s)));
        }

        /// <summary>
        /// 所有层的异常类型
        /// </summary>
        public static string FullExType(this Exception ex)
        {
            return string.Join(" --> ", Chain(ex).Select(e => e.GetType().FullName));
        }

        public static string FullMessageAndStackTrace(this Exception ex)
        {
            return ex.FullMessage() + Environment.NewLine + ex.FullStacktrace();
        }
    }
}
