/*
 * Registers a provider that hands List<RuleSetValue> parameters to RuleSetValueBinder. For any
 * other type it returns null, so MVC asks the next provider.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Quantum.FrameWorkCore.WebUI;
using System.Collections.Generic;

namespace Quantum.FrameWorkCore.BaseClass.ModelBindler
{
    public static class GlobalModelBinderExtensions
    {
        /// <summary>
        /// 全局模型绑定器(WebMvc): 规则集参数(List&lt;RuleSetValue&gt;)由RuleSetValueBinder从表单绑定
        /// </summary>
        public static void UseGlobalModelBinder(this MvcOptions options)
        {
            // Index 0 puts this provider ahead of the built-in ones, which would otherwise claim
            // the list first.
            options.ModelBinderProviders.Insert(0, new RuleSetValueBinderProvider());
        }

        private class RuleSetValueBinderProvider : IModelBinderProvider
        {
            public IModelBinder GetBinder(ModelBinderProviderContext context)
            {
                // Only the exact List<RuleSetValue> type matches; e.g. an IList<RuleSetValue>
                // parameter goes to the next provider.
                if (context.Metadata.ModelType == typeof(List<RuleSetValue>))
                {
                    return new RuleSetValueBinder();
                }
                return null;
            }
        }
    }
}
