/*
 * Shifts DateTime values between the user's time zone and the server's local zone around an MVC
 * action. Arguments are converted inward before the action runs, and an ObjectResult's value
 * outward afterwards. Both directions walk the values with ConvertValue, which recurses through
 * collections and public class-typed properties up to a fixed depth. It rewrites DateTime and
 * DateTime? properties in place. Nothing happens when the user zone is null or has the server's
 * Id.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using System;
using System.Collections;
using System.Linq;
using System.Reflection;

namespace Quantum.Framework.Core.Helper
{
    /// <summary>
    /// 日期时区处理: 请求中的日期是用户时区(SHOW_TIME_ZONE)的时间, 服务端使用服务器时区的时间
    /// </summary>
    public static class DatetimeHelper
    {
        private const int MaxDepth = 3;

        /// <summary>
        /// DateTime values of the action arguments (and of the properties of argument objects, down to
        /// three levels) are converted from the user's time zone to the server's.
        /// </summary>
        public static void ProcessActionArguments(ActionExecutingContext actionContext, TimeZoneInfo userTimeZone)
        {
            if (IsServerTimeZone(userTimeZone))
            {
                return;
            }
            // Each argument is written back, and a top-level DateTime argument is replaced rather
            // than changed in place. The keys are therefore copied to a list, so the dictionary is
            // not modified while its own key collection is being enumerated.
            foreach (var key in actionContext.ActionArguments.Keys.ToList())
            {
                actionContext.ActionArguments[key] = ConvertValue(actionContext.ActionArguments[key], userTimeZone, TimeZoneInfo.Local, 0);
            }
        }

        /// <summary>
        /// DateTime values of the returned object are converted from the server's time zone to the user's.
        /// </summary>
        public static void ProcessActionResult(ActionExecutedContext actionContext, TimeZoneInfo userTimeZone)
        {
            if (IsServerTimeZone(userTimeZone) || actionContext.Result is not ObjectResult objectResult)
            {
                return;
            }
            objectResult.Value = ConvertValue(objectResult.Value, TimeZoneInfo.Local, userTimeZone, 0);
        }

        /// <summary>
        /// 时区转换; 最小和最大日期不转换
        /// </summary>
        private static DateTime ConvertTime(DateTime dateTime, TimeZoneInfo source, TimeZoneInfo destination)
        {
            // The minimum and maximum values pass through unchanged in both directions.
            if (dateTime == DateTime.MinValue || dateTime == DateTime.MaxValue)
            {
                return dateTime;
            }
            // The Kind is reset to Unspecified so the value is read as a time in source. For
            // example, 10:00 from a UTC+8 user zone becomes 02:00 on a UTC server.
            return TimeZoneInfo.ConvertTime(new DateTime(dateTime.Ticks, DateTimeKind.Unspecified), source, destination);
        }

        private static bool IsServerTimeZone(TimeZoneInfo userTimeZone)
        {
            return userTimeZone == null || userTimeZone.Id == TimeZoneInfo.Local.Id;
        }

        private static object ConvertValue(object value, TimeZoneInfo source, TimeZoneInfo destination, int depth)
        {
            if (value is DateTime dateTime)
            {
                return ConvertTime(dateTime, source, destination);
            }
            // The string check comes before the IEnumerable check, so text is not walked as
            // characters. Value types other than DateTime, and anything beyond MaxDepth, are
            // returned as they are.
            if (value == null || depth > MaxDepth || value is string || !value.GetType().IsClass)
            {
                return value;
            }
            if (value is IEnumerable items)
            {
                foreach (var item in items)
                {
                    ConvertValue(item, source, destination, depth + 1);
                }
                return value;
            }
            // Depth 0 is the argument itself, so objects down to depth 3 have their DateTime
            // properties converted. Objects reached at depth 4 are returned untouched.
            foreach (var property in value.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                if (property.PropertyType == typeof(DateTime) || property.PropertyType == typeof(DateTime?))
                {
                    // A null DateTime? fails the pattern match and stays null. Read-only date
                    // properties are skipped.
                    if (property.CanWrite && property.GetValue(value) is DateTime propertyValue)
                    {
                        property.SetValue(value, ConvertTime(propertyValue, source, destination));
                    }
                }
                else if (property.PropertyType.IsClass && property.PropertyType != typeof(string))
                {
                    ConvertValue(property.GetValue(value), source, destination, depth + 1);
                }
            }
            return value;
        }
    }
}
