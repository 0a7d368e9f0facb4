/*
 * Holds the field errors of an input check; the result is valid exactly when the list is empty, so
 * adding any item makes it invalid.
 */
using System.Collections.Generic;
using System.Linq;

namespace Quantum.FrameWorkCore.ExceptionEx
{
    /// <summary>
    /// 入参校验结果
    /// </summary>
    public class ValidatorResult
    {
        public List<ValidatorResultItem> Validators { get; set; } = new List<ValidatorResultItem>();

        public bool IsValid => !Validators.Any();
    }

    /// <summary>
    /// 一个字段的校验错误
    /// </summary>
    public class ValidatorResultItem
    {
        public string Field { get; set; }

        public string ErrorMessage { get; set; }
    }
}
