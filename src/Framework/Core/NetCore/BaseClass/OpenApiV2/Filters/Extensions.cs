/*
 * Runs DataAnnotations validation over an object graph and gathers every error with the dotted
 * field path where it occurred. Validate checks the current object with
 * Validator.TryValidateObject, which looks only at that object's own properties. It then recurses
 * into list items and class-typed properties, spending one level of depth on each step.
 */
using Quantum.FrameWorkCore.ExceptionEx;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Filters
{
    /// <summary>
    /// 入参校验(DataAnnotations), ModelValidateAndConvertFilter通过反射调用ToValidate
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// Validates the object's data annotations and, down to maxDepth levels, those of the objects
        /// and list items its properties hold; each error names its field path (e.g. Lines[0].Qty).
        /// </summary>
        public static ValidatorResult ToValidate(this object value, bool validateAllProperties, int maxDepth)
        {
            var result = new ValidatorResult();
            Validate(value, validateAllProperties, maxDepth, string.Empty, result);
            return result;
        }

        private static void Validate(object value, bool validateAllProperties, int depth, string path, ValidatorResult result)
        {
            // depth counts the root, so maxDepth 1 checks only the root and 0 checks nothing.
            if (value == null || depth <= 0)
            {
                return;
            }
            var type = value.GetType();
            if (!type.IsClass || value is string)
            {
                return;
            }
            // A list spends a level of its own. With maxDepth 3, the root (3) leads to Lines (2)
            // and then Lines[0] (1), which is validated. An error on its Qty is reported as
            // Lines[0].Qty.
            if (value is IEnumerable items)
            {
                var index = 0;
                foreach (var item in items)
                {
                    Validate(item, validateAllProperties, depth - 1, $"{path}[{index++}]", result);
                }
                return;
            }

            var errors = new List<ValidationResult>();
            // With validateAllProperties false, only [Required] is checked. With true, every
            // validation attribute is checked.
            Validator.TryValidateObject(value, new ValidationContext(value), errors, validateAllProperties);
            foreach (var error in errors)
            {
                // An error that names no member is reported under the object's own path, which is
                // empty for the root.
                var members = error.MemberNames.Any() ? error.MemberNames : new[] { string.Empty };
                foreach (var member in members)
                {
                    result.Validators.Add(new ValidatorResultItem { Field = Join(path, member), ErrorMessage = error.ErrorMessage });
                }
            }

            foreach (var property in type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && p.PropertyType.IsClass && p.PropertyType != typeof(string)))
            {
                Validate(property.GetValue(value), validateAllProperties, depth - 1, Join(path, property.Name), result);
            }
        }

        private static string Join(string path, string member)
        {
            return string.IsNullOrEmpty(path) ? member : string.IsNullOrEmpty(member) ? path : $"{path}.{member}";
        }
    }
}
