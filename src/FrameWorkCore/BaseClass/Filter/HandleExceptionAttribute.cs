/*
 * Turns any exception reaching MVC into a handled response. An ApiInterfaceNotFoundException
 * becomes an empty 404. Every other exception is logged, stamped with a transaction id and time,
 * and returned with status 200: as JSON for AJAX requests, or as HTML text otherwise. Exceptions
 * that are not BusinessException and have no Chinese text get a generic message instead, with a
 * log-viewer link only on plain non-AJAX requests that upload no files.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Quantum.FrameWorkCore.BaseClass.Filter
{
    public class HandleExceptionAttribute : IExceptionFilter
    {
        public void OnException(ExceptionContext context)
        {
            if (context.Exception is ApiInterfaceNotFoundException)
            {
                context.ExceptionHandled = true;
                context.HttpContext.Response.StatusCode = 404;
                return;
            }

            var logger = context.HttpContext.RequestServices.GetRequiredService<ILogger<HandleExceptionAttribute>>();
            logger.LogError(context.Exception, "ExceptionFilter拦截到异常");
            string errMsg = context.Exception.Message;
            // A message that already contains the label is left unchanged; otherwise "Save failed"
            // becomes "Save failed," followed by the label, transaction id and current time.
            if (!errMsg.Contains(C.R("错误编号")))
            {
                errMsg = $"{GetAppendErrorChar(errMsg)}{C.R("错误编号")}:{LogEx.GetTransactionId()},{C.R("错误时间")}:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}";
            }
            var httpRequest = context.HttpContext.Request;
            var ajaxRequest = httpRequest.IsAjaxRequest();
            var isMarkup = false;
            // The raw message of such exceptions is discarded, so it never reaches the client, and
            // the exception is logged a second time through LogEx.
            if (!(context.Exception is BusinessException) && !context.Exception.Message.ContainsChinese())
            {
                LogEx.LogError(context.Exception);
                errMsg = $"未知异常，{C.R("错误编号")}:{LogEx.GetTransactionId()}, {C.R("错误时间")}:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}";
                // Form is read only for multipart requests, and the linked variant is used only
                // when the request is neither AJAX nor a multipart upload with at least one file.
                var isMultipart = httpRequest.ContentType?.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase) ?? false;
                var hasFile = isMultipart && httpRequest.Form?.Files.Any() == true;
                if (!ajaxRequest && !(isMultipart && hasFile))
                {
                    errMsg = $"未知异常，{C.R("错误编号")}:<a href='/SCM.Log.WebUI/LogData/List?defaultValue={LogEx.GetTransactionId()}' target=\"_blank\">{LogEx.GetTransactionId()}</a>, {C.R("错误时间")}:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}";
                    isMarkup = true;
                }
            }
            if (ajaxRequest)
            {
                SimpleJsonData data = new SimpleJsonData
                {
                    Flag = false,
                    Msg = errMsg
                };
                context.Result = new JsonResult(data);
            }
            else
            {
                // Only the linked message goes out unencoded, because it holds an anchor tag;
                // every other message is HTML-encoded.
                context.Result = new ContentResult { Content = isMarkup ? errMsg : WebUtility.HtmlEncode(errMsg), ContentType = "text/html;charset=utf-8" };
            }
            context.ExceptionHandled = true;
            // The response is sent as 200 even for errors, so callers learn of the failure only
            // through Flag=false or the message text.
            context.HttpContext.Response.StatusCode = 200;
        }

        /// <summary>
        /// Appends a comma unless the text already ends in one of the marks in chars: "Timeout"
        /// becomes "Timeout," while "Done." is unchanged. Null or empty input is returned as is.
        /// </summary>
        private string GetAppendErrorChar(string error)
        {
            string chars = ".,;，。；!！";
            if (!String.IsNullOrEmpty(error))
            {
                string lastChar = error.Substring(error.Length - 1, 1);
                if (!chars.Contains(lastChar))
                    return error + ",";
            }
            return error;
        }
    }
}
