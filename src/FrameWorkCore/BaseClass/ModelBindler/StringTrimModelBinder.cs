/*
 * Binds string parameters by trimming the first value from the value provider, and turns blank
 * input into null when the metadata asks for empty strings to become null. For other model types
 * the raw value is still recorded in model state, but no result is set.
 */
using System;
using System.Threading.Tasks;

namespace Quantum.FrameWorkCore.BaseClass.ModelBindler
{
	public class StringTrimModelBinder : Microsoft.AspNetCore.Mvc.ModelBinding.IModelBinder
    {
        public Task BindModelAsync(Microsoft.AspNetCore.Mvc.ModelBinding.ModelBindingContext bindingContext)
        {
            if (bindingContext == null)
                throw new ArgumentNullException(nameof(bindingContext));

            string modelName = bindingContext.ModelName;

            // Try to fetch the value of the argument by name 
            var val = bindingContext.ValueProvider.GetValue(modelName);
            // No value for this name leaves the result unset and adds nothing to model state.
            if (val == Microsoft.AspNetCore.Mvc.ModelBinding.ValueProviderResult.None)
            {
                return Task.CompletedTask;
            }

            bindingContext.ModelState.SetModelValue(modelName, val);

            var metadata = bindingContext.ModelMetadata;
            try
            {
                string value = val.FirstValue;
                if (bindingContext.ModelType == typeof(string))
                {
                    // For example, "  abc " becomes "abc", and "   " becomes null when
                    // ConvertEmptyStringToNull is on, or the empty string when it is off.
                    var newValue = metadata.ConvertEmptyStringToNull && string.IsNullOrWhiteSpace(value) ? null : value.Trim();
                    bindingContext.Result = Microsoft.AspNetCore.Mvc.ModelBinding.ModelBindingResult.Success(newValue);
                }
                return Task.CompletedTask;
            }
            catch (Exception ex)
            {
                // Any exception raised while building the value is stored as a model error under
                // this name instead of propagating.
                bindingContext.ModelState.TryAddModelError(bindingContext.ModelName, ex, metadata);
                return Task.CompletedTask;
            }
        }
    }
}
