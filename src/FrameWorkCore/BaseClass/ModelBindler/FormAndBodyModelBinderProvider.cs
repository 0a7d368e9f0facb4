using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;

namespace Quantum.FrameWorkCore.BaseClass.ModelBindler
{
    /// <summary>
    /// Takes the place of the body and complex-type binder providers: a body-bound or complex model
    /// binds from a JSON body or from form fields alike (QtFormAndBodyModelBinder).
    /// </summary>
    public class FormAndBodyModelBinderProvider : IModelBinderProvider
    {
        private readonly IList<IInputFormatter> _formatters;
        private readonly MvcOptions _options;

        public FormAndBodyModelBinderProvider(IList<IInputFormatter> formatters, MvcOptions options)
        {
            _formatters = formatters ?? throw new ArgumentNullException(nameof(formatters));
            _options = options;
        }

        public IModelBinder GetBinder(ModelBinderProviderContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            var bindingSource = context.BindingInfo.BindingSource;
            var isBody = bindingSource != null && bindingSource.CanAcceptDataFrom(BindingSource.Body);
            var isComplex = bindingSource == null && context.Metadata.IsComplexType && !context.Metadata.IsCollectionType;
            if (!isBody && !isComplex)
            {
                return null;
            }

            // One binder per model: QtFormAndBodyModelBinder keeps the property binders of the first model it binds.
            return new QtFormAndBodyModelBinder(
                context.Services.GetRequiredService<ILoggerFactory>(),
                context.Services.GetRequiredService<IHttpRequestStreamReaderFactory>(),
                _formatters,
                _options);
        }
    }
}
