/*
 * Tells whether an action carries a given attribute.
 */
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using System;
using System.Linq;
using System.Reflection;

namespace Quantum
{
    public static class ActionDescriptorExtensions
    {
        /// <summary>
        /// Action方法或其Controller上是否有T特性; 空的描述为false
        /// </summary>
        public static bool CheckCustomAttributesExist<T>(this ActionDescriptor actionDescriptor, bool inherit = true) where T : Attribute
        {
            if (actionDescriptor == null)
            {
                return false;
            }
            if (actionDescriptor is ControllerActionDescriptor controllerActionDescriptor)
            {
                // For controller actions the method and then the controller type are reflected
                // over, with inherit also reaching inherited attributes; other descriptors use
                // endpoint metadata, where null metadata counts as false.
                return controllerActionDescriptor.MethodInfo.GetCustomAttributes<T>(inherit).Any()
                    || controllerActionDescriptor.ControllerTypeInfo.GetCustomAttributes<T>(inherit).Any();
            }
            return actionDescriptor.EndpointMetadata?.OfType<T>().Any() == true;
        }
    }
}
