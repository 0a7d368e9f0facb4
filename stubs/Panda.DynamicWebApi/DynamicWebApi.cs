// Stand-in for the Panda.DynamicWebApi package (not served): a small replacement holding only
// what the program calls. Classes implementing IDynamicWebApi in the assemblies given to
// AddAssemblyOptions become controllers; each public method becomes an action with the route
// {prefix}/{service}/{action} and the configured HTTP verb, through ASP.NET Core's application model.
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ActionConstraints;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;

namespace Panda.DynamicWebApi
{
    /// <summary>
    /// Marks a service class to be published as a dynamic web API.
    /// </summary>
    public interface IDynamicWebApi
    {
    }

    public class AssemblyDynamicWebApiOptions
    {
        public AssemblyDynamicWebApiOptions(string apiPrefix = null, string httpVerb = null)
        {
            ApiPrefix = apiPrefix;
            HttpVerb = httpVerb;
        }

        public string ApiPrefix { get; }

        public string HttpVerb { get; }
    }

    public class DynamicWebApiOptions
    {
        public string DefaultApiPrefix { get; set; } = "api";

        public string DefaultHttpVerb { get; set; } = "POST";

        public List<string> RemoveActionPostfixes { get; } = new List<string> { "Async" };

        public Func<string, string> GetRestFulActionName { get; set; }

        public Dictionary<Assembly, AssemblyDynamicWebApiOptions> AssemblyDynamicWebApiOptions { get; } = new Dictionary<Assembly, AssemblyDynamicWebApiOptions>();

        public void AddAssemblyOptions(Assembly assembly, string apiPreFix = null, string httpVerb = null)
        {
            AssemblyDynamicWebApiOptions[assembly] = new AssemblyDynamicWebApiOptions(apiPreFix, httpVerb);
        }
    }

    public static class DynamicWebApiServiceExtensions
    {
        public static IServiceCollection AddDynamicWebApi(this IServiceCollection services, Action<DynamicWebApiOptions> optionsAction)
        {
            var options = new DynamicWebApiOptions();
            optionsAction?.Invoke(options);

            // AddMvcCore reuses the ApplicationPartManager already registered by AddControllers/AddMvc.
            var partManager = services.AddMvcCore().PartManager;
            foreach (var assembly in options.AssemblyDynamicWebApiOptions.Keys)
            {
                if (!partManager.ApplicationParts.OfType<AssemblyPart>().Any(p => p.Assembly == assembly))
                {
                    partManager.ApplicationParts.Add(new AssemblyPart(assembly));
                }
            }
            partManager.FeatureProviders.Add(new DynamicWebApiControllerFeatureProvider());
            services.Configure<MvcOptions>(o => o.Conventions.Add(new DynamicWebApiConvention(options)));
            return services;
        }
    }

    internal class DynamicWebApiControllerFeatureProvider : ControllerFeatureProvider
    {
        protected override bool IsController(TypeInfo typeInfo)
        {
            return DynamicWebApiConvention.IsDynamicWebApi(typeInfo) && !base.IsController(typeInfo);
        }
    }

    internal class DynamicWebApiConvention : IApplicationModelConvention
    {
        private static readonly string[] ControllerPostfixes = { "AppService", "ApplicationService", "Service" };
        private readonly DynamicWebApiOptions _options;

        public DynamicWebApiConvention(DynamicWebApiOptions options)
        {
            _options = options;
        }

        internal static bool IsDynamicWebApi(TypeInfo typeInfo)
        {
            return typeInfo.IsClass && typeInfo.IsPublic && !typeInfo.IsAbstract && !typeInfo.IsGenericType
                && typeof(IDynamicWebApi).IsAssignableFrom(typeInfo);
        }

        public void Apply(ApplicationModel application)
        {
            foreach (var controller in application.Controllers.Where(c => IsDynamicWebApi(c.ControllerType)))
            {
                _options.AssemblyDynamicWebApiOptions.TryGetValue(controller.ControllerType.Assembly, out var assemblyOptions);
                var prefix = assemblyOptions?.ApiPrefix ?? _options.DefaultApiPrefix;
                var verb = assemblyOptions?.HttpVerb ?? _options.DefaultHttpVerb;

                controller.ControllerName = RemovePostfix(controller.ControllerName, ControllerPostfixes);
                controller.ApiExplorer.IsVisible = true;
                foreach (var action in controller.Actions)
                {
                    var actionName = RemovePostfix(action.ActionName, _options.RemoveActionPostfixes);
                    if (_options.GetRestFulActionName != null)
                    {
                        actionName = _options.GetRestFulActionName(actionName);
                    }
                    action.ActionName = actionName;
                    ConfigureParameters(action);

                    var template = string.Join("/", new[] { prefix, controller.ControllerName, actionName }.Where(x => !string.IsNullOrEmpty(x)));
                    foreach (var selector in action.Selectors.Where(s => s.AttributeRouteModel == null).ToList())
                    {
                        action.Selectors.Remove(selector);
                    }
                    if (action.Selectors.Count == 0)
                    {
                        var selector = new SelectorModel { AttributeRouteModel = new AttributeRouteModel(new RouteAttribute(template)) };
                        // Every action gets the one configured verb. The Panda package instead
                        // picks the verb from how the action name begins, such as Get or Delete,
                        // and falls back to the default only when none matches.
                        selector.ActionConstraints.Add(new HttpMethodActionConstraint(new[] { verb }));
                        selector.EndpointMetadata.Add(new HttpMethodMetadata(new[] { verb }));
                        action.Selectors.Add(selector);
                    }
                }
            }
        }

        // Complex parameters without an explicit source are read from the request body, as a JSON POST sends them.
        private static void ConfigureParameters(ActionModel action)
        {
            foreach (var parameter in action.Parameters)
            {
                if (parameter.BindingInfo != null)
                {
                    continue;
                }
                var type = parameter.ParameterInfo.ParameterType;
                if (type.IsClass && type != typeof(string) && !typeof(Microsoft.AspNetCore.Http.IFormFile).IsAssignableFrom(type))
                {
                    parameter.BindingInfo = BindingInfo.GetBindingInfo(new[] { new FromBodyAttribute() });
                }
            }
        }

        private static string RemovePostfix(string name, IEnumerable<string> postfixes)
        {
            foreach (var postfix in postfixes)
            {
                if (name.Length > postfix.Length && name.EndsWith(postfix, StringComparison.Ordinal))
                {
                    return name.Substring(0, name.Length - postfix.Length);
                }
            }
            return name;
        }
    }
}
