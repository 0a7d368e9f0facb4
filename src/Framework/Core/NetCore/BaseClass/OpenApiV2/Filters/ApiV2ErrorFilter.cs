/*
 * Turns any exception escaping an action into an ApiResponseModel<string> with flag false, sent
 * with status 200 so callers read the failure from the body rather than from the status code.
 * Validation and business exceptions pass their own message through, and business ones also pass
 * their code. Every other exception is logged and answered with a generic message plus the
 * transaction id.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.BaseClass.Filter;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.WebUI;
using System;

namespace Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Filters
{
    public class ApiV2ErrorFilter : ExceptionFilterAttribute
    {
        public override void OnException(ExceptionContext filterContext)
        {
            var errMsg = filterContext.Exception.Message;
            var responseData = new ApiResponseModel<string>("")
            {
                flag = false,
                errorMessage =  errMsg               
            };
            switch (filterContext.Exception)
            {

                case ModelValidateException ex:

                    responseData.errorCode = "";
                    responseData.errorMessage = ex.Message.Replace("Model Validate Error", C.R("参数错误"));
                    break;

                case BusinessException businessException:

                    responseData.errorCode = businessException.MesssageCode;
                    responseData.errorMessage = businessException.Message;
                    break;
                default:
                    // The raw message is withheld here; the transaction id lets a caller's report
                    // be matched to the entry logged below.
                    responseData.errorMessage = "业务处理异常，错误编号" + LogEx.GetTransactionId();

                    LogEx.LogError(filterContext.Exception);
                    break;
            }

             
            filterContext.Result = new ObjectResult(responseData);
            filterContext.HttpContext.Response.StatusCode = 200;
            // Marking the exception handled stops it from propagating further, so the 200 reply
            // set above is what gets sent.
            filterContext.ExceptionHandled = true;
        }
    }
}
