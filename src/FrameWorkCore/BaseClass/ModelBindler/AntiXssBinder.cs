using Microsoft.AspNetCore.Mvc.ModelBinding;
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Quantum.FrameWorkCore.BaseClass.ModelBindler
{
    /// <summary>
    /// Binds every string read from the route, query or form (not body, header or services) trimmed
    /// by StringTrimModelBinder, with script elements and the inline event handlers and javascript: urls
    /// of tags taken out.
    /// </summary>
    public class AntiXssBinder : IModelBinderProvider
    {
        private static readonly Regex ScriptPattern = new Regex(@"<script[^>]*>[\s\S]*?</script\s*>|<script[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex TagPattern = new Regex(@"<[^>]+>", RegexOptions.Compiled);
        private static readonly Regex TagXssPattern = new Regex(@"\s+on[a-z]+\s*=\s*(""[^""]*""|'[^']*'|[^\s>]+)|javascript\s*:", RegexOptions.IgnoreCase | RegexOptions.Compiled);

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

        /// <summary>
        /// Only markup is touched: script elements go, and inside tags on* handlers and javascript: urls.
        /// </summary>
        private static string Clean(string value)
        {
            if (value.IndexOf('<') < 0)
            {
                return value;
            }
            value = ScriptPattern.Replace(value, string.Empty);
            return TagPattern.Replace(value, tag => TagXssPattern.Replace(tag.Value, string.Empty));
        }

        private class AntiXssModelBinder : IModelBinder
        {
            private readonly StringTrimModelBinder _trimModelBinder = new StringTrimModelBinder();

            public async Task BindModelAsync(ModelBindingContext bindingContext)
            {
                await _trimModelBinder.BindModelAsync(bindingContext);
                if (bindingContext.Result.IsModelSet && bindingContext.Result.Model is string value)
                {
                    bindingContext.Result = ModelBindingResult.Success(Clean(value));
                }
            }
        }
    }
}
