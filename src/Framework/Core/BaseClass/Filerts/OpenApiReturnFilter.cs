/*
 * Describes an action's return value. The description holds the XML doc "returns" text and a type
 * code derived from the method's declared return type. Child parameters for that type are added by
 * the inherited MakeChildParameters.
 */
using Microsoft.AspNetCore.Mvc.Controllers;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.Framework.Core.BaseClass.Model;
using Quantum.Framework.Core.StandardLib.Reflection;
using System;

namespace Quantum.Framework.Core.BaseClass.Filerts
{
    /// <summary>
    /// 返回值参数描述
    /// </summary>
    public class OpenApiReturnFilter : OpenApiRouteParameterDescribe, IOpenApiFilter
    {
        public void Apply(RouteDescribeInfo operation, RouteDescribeFilterContext context)
        {
            // The context is stored on the instance, so this filter keeps per-call state between
            // Apply and the inherited members it uses.
            Context = context;
            operation.Return = GetReturnParameters(context.ActionDescriptor);
        }

        private RouteParameterDescribeInfo GetReturnParameters(ControllerActionDescriptor actionDescriptor)
        {
            // The declared return type is used as written, so a Task or other wrapper is passed on
            // without being unwrapped here.
            Type returnType = actionDescriptor.MethodInfo.ReturnType;

            RouteParameterDescribeInfo returnParameter = new RouteParameterDescribeInfo()
            {
                Description = actionDescriptor.MethodInfo.GetXmlCommentDescribe("returns"),
                Type = TypeHelper.GetQuantumOpenApiTypeCode(returnType)
            };
            MakeChildParameters(returnParameter, returnType);
            return returnParameter;
        }
    }
}
