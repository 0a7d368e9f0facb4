/*
 * Fills in the concrete URL paths of an action's route description. It starts from the route
 * template and substitutes the action's route values into it. It then emits one path per declared
 * API version, or a single path that uses the configured default version.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Versioning;
using Microsoft.Extensions.Options;
using Quantum.Framework.Core.BaseClass.Model;
using Quantum.FrameWorkCore.BaseClass;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Quantum.Framework.Core.BaseClass.Filerts
{
    public class OpenApiPathFilter : IOpenApiFilter
    {
        /// <summary>
        /// Holds the versioning options. The default API version is read from here only when
        /// neither the action nor its controller declares a version.
        /// </summary>
        private ApiVersioningOptions _Version;

        public OpenApiPathFilter(IOptions<ApiVersioningOptions> verionOption)
        {
            _Version = verionOption.Value;
        }

        public void Apply(RouteDescribeInfo operation, RouteDescribeFilterContext context)
        {
            // GetRoutePath is lazy, so ToArray runs the whole iterator here and stores the paths
            // it yields.
            operation.Paths = GetRoutePath(context.ActionDescriptor).ToArray();
        }

        private IEnumerable<string> GetRoutePath(ControllerActionDescriptor actionDescriptor)
        {
            // Actions without an attribute route use the conventional template, which the route
            // values below then fill in.
            var routePath = actionDescriptor?.AttributeRouteInfo?.Template ?? "{controller}/{action}";

            foreach (var route in actionDescriptor.RouteValues)
            {
                // Replaces each {key} token with its route value, so "api/{controller}" with
                // controller=Orders becomes "api/Orders". Tokens with constraints such as
                // {version:apiVersion} are left for the version step.
                routePath = routePath.Replace(
                    $"{{{route.Key}}}",
                    route.Value
                );
            }

            // Version attributes on the action take precedence, and the controller's attributes
            // are used only when the action has none.
            var versions = actionDescriptor.GetActionCustomAttributes<ApiVersionAttribute>(false).ToArray();
            if (versions == null || versions.Length == 0)
            {
                versions = actionDescriptor.GetControllerCustomAttributes<ApiVersionAttribute>(false).ToArray();
            }
            if (versions.Length > 0)
            {
                foreach (var version in versions)
                {
                    // Yields one path per attribute, using only the first version that attribute
                    // lists. For example, two attributes give two paths.
                    yield return ReplaceVersionToRoutePath(routePath, version.Versions.FirstOrDefault());
                }
            }
            else
            {
                if (_Version != null)
                {
                    // If DefaultApiVersion is null, the template is returned with its version
                    // token still in place.
                    routePath = ReplaceVersionToRoutePath(routePath, _Version.DefaultApiVersion);
                }
                yield return routePath;
            }
        }

        internal static string ReplaceVersionToRoutePath(string routePath, ApiVersion version)
        {
            if (version != null)
            {
                // Matches {version} or {version:constraint} in any letter case and replaces it
                // with the version's string form.
                return Regex.Replace(routePath, @"{version(:[\w]+)*?}", version.ToString(), RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Compiled);
            }
            return routePath;
        }
    }
}
