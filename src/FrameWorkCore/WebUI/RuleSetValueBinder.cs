/*
 * Model binder that reads the form field named after the model with "Value" appended (e.g.
 * "rulesValue" for model name "rules"). It deserializes that field as a JSON list of RuleSetValue
 * and binds the list.
 */
using Quantum.FrameWorkCore.JsonEx;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Quantum.FrameWorkCore.WebUI {
    public class RuleSetValueBinder: IModelBinder {
        public Task BindModelAsync(ModelBindingContext bindingContext) {
            List<RuleSetValue> mValue = new List<RuleSetValue>();
            string mFormValue = bindingContext.ActionContext.HttpContext.Request.Form[bindingContext.ModelName + "Value"];
            if (!string.IsNullOrEmpty(mFormValue)) {
                mValue = JsonConvert.DeserializeObject<List<RuleSetValue>>(mFormValue);
            }
            // Success is reported even when the field is missing or empty, so the parameter then
            // gets an empty list rather than staying unbound.
            bindingContext.Result = ModelBindingResult.Success(mValue);
            return Task.CompletedTask;
        }
    }
}
