/*
 * Attribute that stores the system ID string passed to its constructor; AllowMultiple is left
 * false, so a target has at most one.
 */
namespace Quantum.FrameWorkCore.BaseClass.Filter
{
    using System;

    /// <summary>
    /// 指定系统ID
    /// </summary>
    [AttributeUsage(AttributeTargets.Method|AttributeTargets.Class)]
    public sealed class SysIdAttribute:Attribute
    {
        public SysIdAttribute(string SysId)
        {
            this.SysId = SysId;
        }

        public string SysId { get; set; }
    }
}
