/*
 * Marker attribute: ApiV2ResultFormatFilter leaves results of action methods carrying it
 * unwrapped.
 */
using System;

namespace Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.Attributes
{
    /// <summary>
    /// 禁用返回值包装
    /// </summary>
    public class DisableWrapResponseAttribute : Attribute
    {
        public DisableWrapResponseAttribute()
        {
        }
    }

}
