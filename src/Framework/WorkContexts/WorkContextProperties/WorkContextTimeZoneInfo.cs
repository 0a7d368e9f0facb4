using System;
using Quantum.Framework.Core.StandardLib.Utility;

namespace Quantum.Framework.WorkContexts.WorkContextProperties
{
    /// <summary>
    /// 工作上下文的显示时区
    /// </summary>
    public class WorkContextTimeZoneInfo
    {
        public WorkContextTimeZoneInfo(string showTimeZone)
        {
            ShowTimeZone = showTimeZone;
        }

        public string ShowTimeZone { get; }

        /// <summary>
        /// The configured zone, or the local zone when none is set.
        /// </summary>
        public TimeZoneInfo TimeZone => string.IsNullOrWhiteSpace(ShowTimeZone) ? TimeZoneInfo.Local : TimeZoneHelper.FindSystemTimeZoneByAnyId(ShowTimeZone);
    }
}
