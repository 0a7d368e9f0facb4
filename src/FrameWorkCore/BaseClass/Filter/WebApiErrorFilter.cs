/*
 * Exception filter that turns an exception thrown by an action into an ApiResult with flag false
 * and sends it with HTTP status 200, so clients read the outcome from resultCode. The exception
 * type picks the code: TokenException gives AuthFail with the login URL in data, and
 * BusinessException gives BusinessError with its message code. ArgumentNullException and
 * ModelValidateException give ArgError, and anything else gives SysError with a generic message.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using System;
using Microsoft.Extensions.Logging;
using Quantum.Framework;

namespace Quantum.FrameWorkCore.BaseClass.Filter
{
    /// <summary>
    /// 接口错误捕获
    /// </summary>
    public class WebApiErrorFilter : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext filterContext)
        {
            // Only when a TransactionId_ApiFilter item was stored for this request is its value
            // handed to LogEx, before any logging below.
            if (filterContext.HttpContext.Request != null && filterContext.HttpContext.Items.ContainsKey("TransactionId_ApiFilter"))
            {
                Log.LogEx.SetTransactionId(filterContext.HttpContext.Items["TransactionId_ApiFilter"].ToString());
            }            
            // Most branches keep the exception's own text; only the final branch replaces it, so
            // unexpected exceptions do not return their details to the client.
            string message = filterContext.Exception.Message;
            ApiResult resultObject = new ApiResult
            {
                flag = false,
                msg = message 
            };
            if (filterContext.Exception is TokenException)            
            {
                resultObject.resultCode = (int)ResultCodeEnum.AuthFail;
                if (filterContext.Exception is TokenException tokenEx)
                {
                    resultObject.msg = tokenEx.Message;
                    resultObject.data = tokenEx.LoginUrl;
                }

            }
            else if (filterContext.Exception is BusinessException bizEx)
            {                
                resultObject.resultCode = (int)ResultCodeEnum.BusinessError;
                resultObject.msgCode = bizEx.MesssageCode;
            }
            else if (filterContext.Exception is ArgumentNullException)
            {
                resultObject.resultCode = (int)ResultCodeEnum.ArgError;
            }
            else if (filterContext.Exception is ModelValidateException)
            {
                resultObject.resultCode = (int)ResultCodeEnum.ArgError;
                resultObject.msg = filterContext.Exception.Message;
            }
            else
            {
                //log for exception more deeply
                var logger = filterContext.HttpContext.RequestServices.GetRequiredService<ILoggerFactory>().CreateLogger<WebApiErrorFilter>();
                // Full message and full stack trace go to the ILogger; the client sees only the
                // transaction ID and the server's local time.
                logger.LogError(filterContext.Exception, $"Action Exception {resultObject.msgCode}:{filterContext.Exception.FullMessage()}{System.Environment.NewLine}{filterContext.Exception.FullStacktrace()}");

                resultObject.resultCode = (int)ResultCodeEnum.SysError;
                resultObject.msg = $"业务处理异常，{C.R("错误编号")}:{LogEx.GetTransactionId()}, {C.R("错误时间")}:{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}";
            }            
            
            filterContext.Result = new ObjectResult(resultObject);
            // With ExceptionHandled set, the exception stops propagating and the ApiResult is sent
            // as a normal response instead of an error status.
            filterContext.HttpContext.Response.StatusCode = 200;
            filterContext.ExceptionHandled = true;
            //如果不是业务异常，记录日志
            if(!(filterContext.Exception is BusinessException))
                LogEx.LogError(filterContext.Exception);
        }
    }
}
