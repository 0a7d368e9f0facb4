/*
 * Carries the controller action that each filter describes.
 */
using Microsoft.AspNetCore.Mvc.Controllers;

namespace Quantum.Framework.Core.BaseClass.Filerts
{
    public class RouteDescribeFilterContext
    {
        public ControllerActionDescriptor ActionDescriptor { get; set; }
    }
}
