/*
 * Reads customized import/export templates, and reads and writes each user's export format, in the
 * shared cache under keys built from the arguments by a private GetKey. A missing entry comes back
 * as null.
 */
using Quantum.FrameWorkCore.Cache;

namespace Quantum.FrameWorkCore.CommonModels
{
    /// <summary>
    /// 导入/导出的操作种类
    /// </summary>
    public static class OperationType
    {
        public const string IMPORT = "IMPORT";
    }

    /// <summary>
    /// 定制的导入/导出模板, 存在共享缓存里
    /// </summary>
    public static class ImportAndExportCache
    {
        /// <summary>
        /// 系统+类型+域+操作的模板, 没有时为 null
        /// </summary>
        public static TemplateSet GetExportAndImportCache(string sysId, string typeName, string domainName, string operationType)
        {
            return CacheManager.GetCache().Get<TemplateSet>(GetKey(sysId, typeName, domainName, operationType));
        }

        private static string GetKey(string sysId, string typeName, string domainName, string operationType)
        {
            // The domain comes before the type in the key although the arguments take the type
            // first, e.g. ("WMS","Order","D1","IMPORT") gives ImportAndExport_WMS_D1_Order_IMPORT.
            return $"ImportAndExport_{sysId}_{domainName}_{typeName}_{operationType}";
        }
    }

    /// <summary>
    /// 用户选的导出格式(2003 / 2007 / csv), 存在共享缓存里
    /// </summary>
    public static class ExcelFormatCache
    {
        public static string GetExcelFormatCache(string ttid, string userId)
        {
            return CacheManager.GetCache().Get<string>(GetKey(ttid, userId));
        }

        public static void SetExcelFormatCache(string ttid, string userId, string excelFormat)
        {
            // No expiry is passed, so the choice stays until it is overwritten; with the Redis
            // cache a null format deletes the key.
            CacheManager.GetCache().Set(GetKey(ttid, userId), excelFormat);
        }

        private static string GetKey(string ttid, string userId)
        {
            return $"ExcelFormat_{ttid}_{userId}";
        }
    }
}
