/*
 * Exception that carries field-name and error pairs from parameter validation, with one pair per
 * error. Message joins them as "key: text" separated by commas, using ErrorMessage when it is
 * non-empty and otherwise the inner Exception's full message. The constructors either add a single
 * pair, built from a ready item or from a plain message, or flatten a whole ModelStateDictionary.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Quantum.FrameWorkCore.WebUI;
using Quantum.Framework;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quantum.FrameWorkCore.BaseClass.Filter
{
    /// <summary>
    /// 参数的ModelValidate类型异常
    /// </summary>
    public class ModelValidateException : Exception
    {
        public override string Message
        {
            get
            {
                // An entry with an empty ErrorMessage and a null Exception makes this throw, so
                // every entry needs one or the other.
                return $"Model Validate Error, {string.Join(",", ValidateMessage.Select(x => $"{x.Key}: {(string.IsNullOrEmpty(x.Value.ErrorMessage) ? x.Value.Exception.FullMessage() : x.Value.ErrorMessage)}"))}";
            }
        }

        /// <summary>
        /// Every other constructor chains here, so the base message is always set, although the
        /// overridden Message property does not return it.
        /// </summary>
        public ModelValidateException() : base($"{C.R("传入的参数错误")}") { }


        /// <summary>
        /// A list rather than a dictionary, so one field can appear several times; two errors on
        /// Name give "Name: required,Name: too long".
        /// </summary>
        public List<KeyValuePair<string, ModelErrorItem>> ValidateMessage { get; set; } = new List<KeyValuePair<string, ModelErrorItem>>();
        /// <param name="key">字段名</param>
        /// <param name="modelError">具体错误</param>
        public ModelValidateException(string key, ModelErrorItem modelError) : this()
        {
            ValidateMessage.Add(new KeyValuePair<string, ModelErrorItem>(key, modelError));
        }

        public ModelValidateException(string key, string message) : this()
        {
            ValidateMessage.Add(new KeyValuePair<string, ModelErrorItem>(key, new ModelErrorItem(null, message)));            
        }

        public ModelValidateException(ModelStateDictionary modelState) : this ()
        {
            // Each key yields one pair per error, in ModelState order, so a key with no errors
            // adds nothing.
            modelState.SelectMany(
                m => m.Value.Errors.Select(me => new KeyValuePair<string, ModelErrorItem>(m.Key, new ModelErrorItem(me.Exception, me.ErrorMessage))))
                .ToList()
                .ForEach(x => 
                {
                    ValidateMessage.Add(x);
                });

        }

        public class ModelErrorItem
        {
            public Exception Exception { get; }
            public string ErrorMessage { get; }

            public ModelErrorItem()
            {
            }

            public ModelErrorItem(Exception exception, string errorMessage)
            {
                Exception = exception;
                ErrorMessage = errorMessage;
            }
        }
    }

}
