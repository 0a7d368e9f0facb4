/*
 * Looks up the custom field rows for one type in the shared cache entry of the signed-in user's
 * tenant. When no user is signed in, or the cache has no entry, an empty list is returned instead
 * of null.
 */
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI.UDF;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Quantum.FrameWorkCore.Reflection
{
    /// <summary>
    /// 反射与自定义字段的公共方法
    /// </summary>
    public class Base
    {
        /// <summary>
        /// 类型的自定义字段设置，取自登录用户租户的缓存 TTID + "_UdfRecordSetLine"，按 TypeName（类型全名, 程序集名）匹配
        /// </summary>
        /// <param name="t"></param>
        /// <returns></returns>
        public static List<UdfRecordSetLine> GetUdfRecordSetLineForQuery(Type t)
        {
            if (!UserContext.IsLogin())
            {
                return new List<UdfRecordSetLine>();
            }
            // Builds the form that TypeName is compared with, e.g. "Ns.Order, Ns.Lib": the full
            // name, a comma and space, then the assembly's simple name with no version.
            string typeName = t.FullName + ", " + t.Assembly.GetName().Name;
            var lines = CacheManager.GetCache().Get<List<UdfRecordSetLine>>(UserContext.GetLoginUser().TTID + "_UdfRecordSetLine");
            return lines?.Where(x => x.TypeName == typeName).ToList() ?? new List<UdfRecordSetLine>();
        }
    }
}
