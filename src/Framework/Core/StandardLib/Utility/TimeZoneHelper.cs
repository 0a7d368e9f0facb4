/*
 * Finds a system time zone whether it is given by a Windows ID or an IANA ID.
 */
using System;

namespace Quantum.Framework.Core.StandardLib.Utility
{
    /// <summary>
    /// 时区: Windows 与 IANA 两种 ID 都认
    /// </summary>
    public static class TimeZoneHelper
    {
        public static TimeZoneInfo FindSystemTimeZoneByAnyId(string id)
        {
            try
            {
                // A null id throws ArgumentNullException here, which is not caught.
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
                // Only a missing zone is retried: the id is converted in each direction, and a
                // lookup after conversion may itself throw.
                if (TimeZoneInfo.TryConvertWindowsIdToIanaId(id, out var ianaId))
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(ianaId);
                }
                if (TimeZoneInfo.TryConvertIanaIdToWindowsId(id, out var windowsId))
                {
                    return TimeZoneInfo.FindSystemTimeZoneById(windowsId);
                }
                // The bare throw rethrows the original TimeZoneNotFoundException with its stack
                // trace when neither conversion applies.
                throw;
            }
        }
    }
}
