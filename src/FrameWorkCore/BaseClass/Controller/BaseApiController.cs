/*
 * Abstract base for API controllers that fixes the route pattern (an OrderController action List
 * at version 1 maps to Order/v1/List) and exposes the per-request work context with its Mapper and
 * Tenant.
 */
using Quantum.Framework;
using Quantum.Framework.TenantWorkContexts;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using System.Web;

namespace Quantum.FrameWorkCore.BaseClass.Controller
{
    /// <summary>
    /// API控制器基类
    /// </summary>
    [ApiController]
    [Route("[controller]/v{version:apiVersion}/[action]")]
    public abstract class BaseApiController : ControllerBase
    {
        protected BaseApiController()
        {

        }

        public AutoMapper.IMapper Mapper => WorkContext.Mapper;

        public ITenantInfo Tenant => WorkContext.Tenant;

        /// <summary>
        /// Resolved from the request's service provider on each access, so it only works while
        /// HttpContext is set; GetRequiredService throws if IWorkContext is not registered.
        /// </summary>
        public IWorkContext WorkContext => HttpContext.RequestServices.GetRequiredService<IWorkContext>();
    }
}
