/*
 * Keeps the rows read by the user's latest import, their per-row errors and a type name in the
 * user's session, so a later request can pick them up. Each property goes to the session through
 * SessionEx.NewInstanceEachCall on every get and set. Instance returns a new object each time, so
 * no state lives in the object itself.
 */
using Quantum.FrameWorkCore.Cache;
using Quantum.FrameWorkCore.JsonEx;
using System.Collections.Generic;

namespace Quantum.FrameWorkCore.ApplicationDomain
{
    /// <summary>
    /// 当前用户最近一次导入读出的数据, 存在用户的 Session 里, 直到业务动作取走:
    /// ImportData 写入时存为 JSON, 读出的是那段 JSON
    /// </summary>
    public class ImportContext
    {
        /// <summary>
        /// Every ImportContext shares these three keys, so a new import in the same session
        /// overwrites the previous import's entries.
        /// </summary>
        private const string ImportDataKey = "ImportContext.ImportData";
        private const string ErrorDataKey = "ImportContext.ErrorData";
        private const string ImportDataTypeNameKey = "ImportContext.ImportDataTypeName";

        public static ImportContext Instance => new ImportContext();

        public object ImportData
        {
            get => SessionEx.NewInstanceEachCall.GetSession<string>(ImportDataKey);
            // A null value is passed to the session as null and is not serialized.
            set => SessionEx.NewInstanceEachCall.SetSession(ImportDataKey, value?.JsonSerializer());
        }

        /// <summary>
        /// 出错的行: 主键 -> 错误说明
        /// </summary>
        public Dictionary<string, string> ErrorData
        {
            get => SessionEx.NewInstanceEachCall.GetSession<Dictionary<string, string>>(ErrorDataKey);
            set => SessionEx.NewInstanceEachCall.SetSession(ErrorDataKey, value);
        }

        public string ImportDataTypeName
        {
            get => SessionEx.NewInstanceEachCall.GetSession<string>(ImportDataTypeNameKey);
            set => SessionEx.NewInstanceEachCall.SetSession(ImportDataTypeNameKey, value);
        }
    }
}
