/*
 * Binds a model by choosing a strategy from the request. Bodies whose media type is JSON go to the
 * framework's BodyModelBinder with the injected formatters. Complex, non-collection models with
 * any other parsable content type are bound through a ComplexTypeModelBinder whose properties each
 * use a SimpleTypeModelBinder. Both inner binders are created lazily on first use and cached in
 * fields, so later bindings on the same instance reuse them. A Content-Type that cannot be parsed
 * throws, and requests that match neither branch leave the binding result unset.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Quantum.FrameWorkCore.WebUI;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Quantum.FrameWorkCore.BaseClass.ModelBindler
{
	public class QtFormAndBodyModelBinder : IModelBinder
    {
        private readonly ILoggerFactory _loggerFactory;
        private readonly IHttpRequestStreamReaderFactory _readerFactory;
        private readonly IList<IInputFormatter> _formatters;
        private readonly Microsoft.AspNetCore.Mvc.MvcOptions _options;
        private BodyModelBinder _bodyModelBinder;
        /// <summary>
        /// Built from the property metadata of the first form-bound model and reused for every
        /// later form binding.
        /// </summary>
        private ComplexTypeModelBinder _complexTypeModelBinder;

        public QtFormAndBodyModelBinder(ILoggerFactory loggerFactory, IHttpRequestStreamReaderFactory readerFactory, IList<IInputFormatter> formatters, Microsoft.AspNetCore.Mvc.MvcOptions options)
        {
            // The formatters are required for JSON binding; the other dependencies are stored
            // without checks.
            if (formatters == null)
            {
                throw new ArgumentNullException("formatters");
            }
            _loggerFactory = loggerFactory;
            _readerFactory = readerFactory;
            _formatters = formatters;
            _options = options;
        }

        public async Task BindModelAsync(ModelBindingContext bindingContext)
        {
            var contentType = bindingContext.HttpContext.Request.ContentType;
            if (MediaTypeHeaderValue.TryParse(contentType, out var parsedContentType) == false)
            {
                throw new Exception($"ContentType [{contentType}] is not supported,{C.R("请传入正确的ContentType")}");
            }

            // Only MediaType is compared, so "application/json; charset=utf-8" still matches,
            // while "text/json" does not.
            var isJsonContent = parsedContentType.MediaType.Value.Equals("application/json", StringComparison.OrdinalIgnoreCase);
            // Form binding depends on the model's shape, not the content type, so a complex model
            // sent as text/plain also takes this path.
            var isFormContent = bindingContext.ModelMetadata.IsComplexType && !bindingContext.ModelMetadata.IsCollectionType;
            if (isJsonContent)
            {
                await BodyModelBinder(bindingContext);
            }
            else if (isFormContent)
            {
                await ComplexTypeModelBinder(bindingContext);
            }
        }

        private async Task BodyModelBinder(ModelBindingContext bindingContext)
        {
            if (_bodyModelBinder == null)
            {
                _bodyModelBinder = new BodyModelBinder(_formatters, _readerFactory, _loggerFactory, _options);
            }

            await _bodyModelBinder.BindModelAsync(bindingContext);
        }

        private async Task ComplexTypeModelBinder(ModelBindingContext context)
        {
            context.BindingSource = BindingSource.Form;
            if (_complexTypeModelBinder == null)
            {
                _complexTypeModelBinder = BuildComplexTypeModelBinder(context);
            }

            // BuildComplexTypeModelBinder returns null only for models that are not complex or are
            // collections, and BindModelAsync sends neither here, so a binder exists at this
            // point.
            await _complexTypeModelBinder?.BindModelAsync(context);
        }

        private ComplexTypeModelBinder BuildComplexTypeModelBinder(ModelBindingContext context)
        {
            if (context == null)
            {
                throw new System.ArgumentNullException("context");
            }

            if (context.ModelMetadata.IsComplexType && !context.ModelMetadata.IsCollectionType)
            {
                IDictionary<ModelMetadata, IModelBinder> propertyBinders = new Dictionary<ModelMetadata, IModelBinder>();

                // Each property gets a SimpleTypeModelBinder for its own type, so nested complex
                // properties are converted as single values rather than bound recursively.
                for (int i = 0; i < context.ModelMetadata.Properties.Count; i++)
                {
                    var property = context.ModelMetadata.Properties[i];

                    propertyBinders.Add(property, new SimpleTypeModelBinder(property.ModelType, _loggerFactory));
                }

                // The final true is allowValidatingTopLevelNodes, which lets the top-level model
                // itself take part in validation.
                return new ComplexTypeModelBinder(propertyBinders, _loggerFactory, true);
            }

            return null;
        }
    }
}
