using System;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Quantum.Framework.Infrastructure;
using Quantum.Framework.WebApp.Hosting;

namespace Quantum.Framework.QuantumContexts
{
    /// <summary>
    /// 框架上下文: the root container and the work context of the current flow (the request's,
    /// or the one of a scope made by CreateScopeWithWorkContext).
    /// </summary>
    public static class Context
    {
        private static readonly AsyncLocal<IWorkContext> _scopeWorkContext = new AsyncLocal<IWorkContext>();

        /// <summary>
        /// Set once the host is built (QuantumBootstraper.Build).
        /// </summary>
        public static IServiceProvider RootServiceProvider { get; set; }

        public static ILogger BootstrapLogger => Singleton<QuantumApplicationBuildContext>.Instance?.BootstrapLogger ?? NullLogger.Instance;

        /// <summary>
        /// Null outside a request and outside a created scope.
        /// </summary>
        public static IWorkContext CurrentWorkContext =>
            _scopeWorkContext.Value ?? RootServiceProvider?.HttpContext()?.RequestServices?.GetService<IWorkContext>();

        public static T GetCurrentWorkContxt<T>() where T : IWorkContextCore
        {
            return (T)(IWorkContextCore)CurrentWorkContext;
        }

        /// <summary>
        /// A new DI scope whose work context is current on this flow until disposed; with
        /// inheritIdentity the current user is carried into it.
        /// </summary>
        public static WorkContextScope CreateScopeWithWorkContext(bool inheritIdentity)
        {
            var current = CurrentWorkContext;
            var scope = RootServiceProvider.CreateScope();
            var workContext = scope.ServiceProvider.GetRequiredService<IWorkContextSetter>();
            if (inheritIdentity && current?.GetLoginUser() != null)
            {
                workContext.SetWorkContextIdentity(current.Identity.Ssid, current.GetLoginUser());
            }
            var previous = _scopeWorkContext.Value;
            _scopeWorkContext.Value = workContext;
            return new WorkContextScope(scope, workContext, () => _scopeWorkContext.Value = previous);
        }
    }

    public sealed class WorkContextScope : IDisposable
    {
        private readonly IServiceScope _scope;
        private readonly Action _onDispose;

        internal WorkContextScope(IServiceScope scope, IWorkContext workContext, Action onDispose)
        {
            _scope = scope;
            WorkContext = workContext;
            _onDispose = onDispose;
        }

        public IWorkContext WorkContext { get; }

        public void Dispose()
        {
            _onDispose();
            _scope.Dispose();
        }
    }

    public static class ServiceProviderWorkContextExtensions
    {
        public static IWorkContext GetCurrentWorkContext(this IServiceProvider serviceProvider)
        {
            return serviceProvider.GetRequiredService<IWorkContext>();
        }
    }
}
