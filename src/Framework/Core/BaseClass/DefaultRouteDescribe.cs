/*
 * Builds a description of the app's Web API routes from ASP.NET Core's action descriptors.
 * GetRouteDescribeInfoWithTypes walks the controller actions and keeps those that pass the
 * BaseApiController check. For each one it sets the description, controller type and anonymous
 * flag, then lets the registered IOpenApiFilter services enrich the entry. GetWebApiRoutes groups
 * those entries by controller type. Both results are lazy, so the work happens only when a caller
 * enumerates them.
 */
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework.Core.BaseClass.Filerts;
using Quantum.Framework.Core.BaseClass.Model;
using Quantum.Framework.Core.StandardLib.Reflection;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.BaseClass.Controller;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quantum.Framework.Core.BaseClass
{
    /// <summary>
    /// 路由描述类
    /// </summary>
    class DefaultRouteDescribe : IRouteDescribe, IDisposable
    {
        /// <summary>
        /// Root provider. A new scope is created from it each time route entries are enumerated,
        /// and this class never disposes the provider.
        /// </summary>
        private IServiceProvider _ServiceProvider;

        public DefaultRouteDescribe(IServiceProvider serviceProvider)
        {
            this._ServiceProvider = serviceProvider;
        }

        public IEnumerable<RouteGroupDescribe> GetWebApiRoutes()
        {
            // GroupBy drains the whole iterator the first time the result is enumerated. Groups
            // come out in the order each controller type is first met, and enumerating again
            // rebuilds everything.
            return GetRouteDescribeInfoWithTypes().GroupBy(x => x.Type).Select(x =>
            {
                return new RouteGroupDescribe()
                {
                    Describe = x.Key.GetXmlCommentDescribe(),
                    ControllerName = x.Key.FullName,
                    Routes = x
                    .Select(route => new RouteDescribeInfo() {
                        Paths = route.Paths,
                        Methods = route.Methods,
                        Describe = route.Describe,
                        Parameters = route.Parameters,
                        Return = route.Return,
                        AllowAnonymous = route.AllowAnonymous
                    })
                    .ToList()
                };
            });

        }

        // 获取路由信息
        public IEnumerable<RouteDescribeInfoWithType> GetRouteDescribeInfoWithTypes()
        {
            // Because this method is an iterator, the scope stays alive until enumeration ends or
            // the enumerator is disposed. That keeps the resolved filters valid while entries are
            // yielded.
            using var scope = _ServiceProvider.CreateScope();
            // Only ControllerActionDescriptor items are taken; descriptors of another kind, such
            // as from Razor Pages, are skipped.
            var actionDescriptors = scope.ServiceProvider.GetService<IActionDescriptorCollectionProvider>().ActionDescriptors.Items
                .OfType<Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor>();
            var filters = scope.ServiceProvider.GetServices<IOpenApiFilter>();
            foreach (var actionDescriptor in actionDescriptors)
            {
                // 如果不是从BaseApiController继承就直接返回
                if (!TypeHelper.IsAssignableFrom(actionDescriptor.ControllerTypeInfo.AsType(), typeof(BaseApiController)))
                {
                    // Skips only this action; the loop continues with the next descriptor.
                    continue;
                }
                var routeDescribe = new RouteDescribeInfoWithType
                {
                    Describe = actionDescriptor.MethodInfo.GetXmlCommentDescribe(),
                    Type = actionDescriptor.ControllerTypeInfo.AsType(),
                    AllowAnonymous = GetAllowAnonymous(actionDescriptor)
                };
                var context = new RouteDescribeFilterContext
                {
                    ActionDescriptor = actionDescriptor
                };
                // Filters run one after another on the same object. Paths, Methods, Parameters and
                // Return are never set here, so with no filters registered they keep their default
                // values.
                foreach (var filter in filters)
                {
                    filter.Apply(routeDescribe, context);
                }
                yield return routeDescribe;
            }

        }

        /// <summary>
        /// 是否是匿名访问
        /// </summary>
        /// <param name="actionDescriptor"></param>
        /// <returns></returns>
        private bool GetAllowAnonymous(Microsoft.AspNetCore.Mvc.Controllers.ControllerActionDescriptor actionDescriptor)
        {
            return actionDescriptor.CheckCustomAttributesExist<Microsoft.AspNetCore.Authorization.AllowAnonymousAttribute>();
        }

        /// <summary>
        /// This class owns nothing, so disposing it leaves the service provider untouched.
        /// </summary>
        public void Dispose()
        {
            // nothing to do
        }

    }
}
