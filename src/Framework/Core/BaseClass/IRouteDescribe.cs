using Quantum.Framework.Core.BaseClass.Model;
using System;
using System.Collections.Generic;

namespace Quantum.Framework.Core.BaseClass
{
    /// <summary>
    /// webapi路由结果
    /// </summary>
    public interface IRouteDescribe : IDisposable
    {
        /// <summary>
        /// 获取路由
        /// </summary>
        /// <returns></returns>
        IEnumerable<RouteGroupDescribe> GetWebApiRoutes();
    }
}
