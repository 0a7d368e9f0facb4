using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Quantum.FrameWorkCore.BaseClass.ModelBindler
{
    /// <summary>
    /// Binds every string read from the route, query or form (not body, header or services) trimmed
    /// by StringTrimModelBinder, with script blocks, javascript: urls and inline event handlers taken out.
    /// </summary>
    public class AntiXssBinder : IModelBinderProvider
    {
        private static readonly Regex XssPattern = new Regex(
            @"<script[^>]*>[\s\S]*?</script\s*>|<script[^>]*>|javascript\s*:|\bon[a-z]+\s*=",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public IModelBinder GetBinder(ModelBinderProviderContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            var bindingSource = context.BindingInfo.BindingSource;
            if (context.Metadata.ModelType != typeof(string) || (bindingSource != null && bindingSource.IsGreedy))
            {
                return null;
            }
            return new AntiXssModelBinder();
        }

        private class AntiXssModelBinder : IModelBinder
        {
            private readonly StringTrimModelBinder _trimModelBinder = new StringTrimModelBinder();

            public async Task BindModelAsync(ModelBindingContext bindingContext)
            {
                await _trimModelBinder.BindModelAsync(bindingContext);
                if (bindingContext.Result.IsModelSet && bindingContext.Result.Model is string value)
                {
                    bindingContext.Result = ModelBindingResult.Success(XssPattern.Replace(value, string.Empty));
                }
            }
        }
    }
}
