/*
 * Defines the step that fills one part of a route description from the action held in the filter
 * context.
 */
using Microsoft.AspNetCore.Mvc.Controllers;
using Quantum.Framework.Core.BaseClass.Model;

namespace Quantum.Framework.Core.BaseClass.Filerts
{
    public interface IOpenApiFilter
    {
        void Apply(RouteDescribeInfo operation, RouteDescribeFilterContext context);
    }
}
