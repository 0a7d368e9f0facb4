/*
 * Gives a short error text for a failed database call by walking to the last InnerException; a
 * null exception yields an empty string rather than throwing.
 */
using System;

namespace Quantum.FrameWorkCore.ExceptionEx
{
    public static class ExceptionTool
    {
        /// <summary>
        /// EF/数据库异常的真正原因在最内层: 取最内层异常的消息
        /// </summary>
        public static string GetSimpleErrorMsgByEFException(Exception ex)
        {
            if (ex == null)
            {
                return string.Empty;
            }
            var inner = ex;
            while (inner.InnerException != null)
            {
                inner = inner.InnerException;
            }
            return inner.Message;
        }
    }
}
