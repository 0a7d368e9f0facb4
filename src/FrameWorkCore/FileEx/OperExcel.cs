/*
 * Builds Excel workbooks with Aspose.Cells for import templates and data exports. Each public
 * method that creates a workbook first clears its worksheets, so only the sheets added here
 * remain. It then adds sheets through WriteSheet, which puts headers in row 0 and data from row 1,
 * and saves into the caller's MemoryStream. Headers come from resource names, TemplateSet details
 * or QtImportSetting rows. Cell values come from GetCellValue, which turns ConvertValue keys and
 * enums into names. Child collections never become columns, but their element types get their own
 * sheets in the type-based template, and an optional DataTable is added as one more sheet.
 */
using Aspose.Cells;
using Quantum.Framework.Core.StandardLib.Reflection;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Quantum.FrameWorkCore.FileEx
{
    /// <summary>
    /// 写导入模板与导出文件: 每个类型一个工作表(表名为类型的资源名), 第一行为列名
    /// </summary>
    public static class OperExcel
    {
        /// <summary>
        /// 字段的列名: [DisplayName], 否则字段名的资源名
        /// </summary>
        public static string GetPropertyResourceName(PropertyInfo property)
        {
            // An empty DisplayName falls back to the property name; either one is then looked up
            // as a resource.
            var displayName = property.GetCustomAttribute<DisplayNameAttribute>(true)?.DisplayName;
            return CacheResources.GetResourceName(string.IsNullOrEmpty(displayName) ? property.Name : displayName, true);
        }

        /// <summary>
        /// 模型的导入模板(.xls): 主表一个工作表, 每个明细集合的类型一个工作表, 列为可导入的字段
        /// </summary>
        public static void WriteImportExcelByType(Type type, MemoryStream ms)
        {
            using (var workbook = new Workbook())
            {
                workbook.Worksheets.Clear();
                // The main type comes first, and Distinct gives one sheet per type even when
                // several collections share an element type.
                foreach (var t in new[] { type }.Concat(GetChildTypes(type)).Distinct())
                {
                    // Only writable properties that are not collections and have no NotImport
                    // attribute become columns; the empty row list leaves a sheet of headers only.
                    var headers = t.GetPropertyInfosFromCache().Where(IsImportable).Select(GetPropertyResourceName);
                    WriteSheet(workbook, CacheResources.GetResourceName(t.FullName), headers, new List<object[]>());
                }
                workbook.Save(ms, SaveFormat.Excel97To2003);
            }
        }

        /// <summary>
        /// 定制模板的导入模板(.xls): 每个类型一个工作表, 列为模板里的字段
        /// </summary>
        public static void WriteImportExcelByTemplate(Type type, string typeName, MemoryStream ms, TemplateSet templateSet)
        {
            using (var workbook = new Workbook())
            {
                workbook.Worksheets.Clear();
                // Details are grouped by the part of SYS_MODULE_VALUE before the first comma, e.g.
                // "Ns.Order,Ns.Lib" groups under "Ns.Order". The main type's group sorts first,
                // and the other groups keep the order in which they first appear, because OrderBy
                // is stable.
                var groups = templateSet.TemplateSetDetailList.GroupBy(d => d.SYS_MODULE_VALUE.Split(',')[0]).OrderBy(g => g.Key == type.FullName ? 0 : 1);
                foreach (var group in groups)
                {
                    // The sheet name is taken from the group's first detail only.
                    var sheetName = group.First().IMPORT_SHEET_NAME;
                    if (string.IsNullOrEmpty(sheetName))
                    {
                        sheetName = CacheResources.GetResourceName(group.Key, true);
                    }
                    // Distinct drops field names that repeat within one type and keeps the order
                    // in which each first appears.
                    WriteSheet(workbook, sheetName, group.Select(d => CacheResources.GetResourceName(d.FIELD_NAME, true)).Distinct(), new List<object[]>());
                }
                workbook.Save(ms, SaveFormat.Excel97To2003);
            }
        }

        /// <summary>
        /// 导入设置的导入模板(.xls): 每个类型一个工作表, 列为要导入的字段, 按设置的顺序
        /// </summary>
        public static void WriteImportExcelBySetting(Type type, string typeName, MemoryStream ms, List<QtImportSetting> settings)
        {
            using (var workbook = new Workbook())
            {
                workbook.Worksheets.Clear();
                // Only rows with IsImport "Y" count. Sorting by ImportTypeSeqNo before GroupBy
                // orders the sheets by each sub type's lowest sequence number; columns are then
                // sorted by ImportSeqNo inside each sheet.
                foreach (var group in settings.Where(s => s.IsImport == "Y").OrderBy(s => s.ImportTypeSeqNo).GroupBy(s => s.ImportSubType))
                {
                    WriteSheet(workbook, GetSheetName(type, group.First()), group.OrderBy(s => s.ImportSeqNo).Select(s => s.ImportFieldName), new List<object[]>());
                }
                workbook.Save(ms, SaveFormat.Excel97To2003);
            }
        }

        /// <summary>
        /// 把 list 加为 workbook 的一个工作表, 列为模型的字段; dt 不为空时另加一个工作表
        /// </summary>
        public static void WriteExportExcelByType(Workbook workbook, Type type, List<object> list, MemoryStream ms, DataTable dt, SaveFormat saveFormat)
        {
            // Child collections and indexers are left out; an indexer needs index arguments, so
            // GetValue without them would throw.
            var properties = type.GetPropertyInfosFromCache().Where(p => !IsChildList(p) && p.GetIndexParameters().Length == 0).ToList();
            // This overload only adds sheets; saving is left to whoever holds the workbook. Each
            // model becomes one row whose cells line up with properties by index.
            var rows = list.Select(model => properties.Select(p => GetCellValue(p, model)).ToArray()).ToList();
            WriteSheet(workbook, CacheResources.GetResourceName(type.FullName), properties.Select(GetPropertyResourceName), rows);
            WriteDataTable(workbook, dt);
        }

        /// <summary>
        /// 导出 list 到 ms: 列为模型的字段
        /// </summary>
        public static void WriteExportExcelByType<T>(List<T> list, MemoryStream ms, ref string fileName, DataTable dt, SaveFormat saveFormat)
        {
            using (var workbook = new Workbook())
            {
                workbook.Worksheets.Clear();
                // When the first item exists, its runtime type sets the columns, so a derived
                // type's properties are included. An empty list or a null first item falls back to
                // T and gives a sheet of headers only.
                var type = list.Count > 0 && list[0] != null ? list[0].GetType() : typeof(T);
                WriteExportExcelByType(workbook, type, list.Cast<object>().ToList(), ms, dt, saveFormat);
                workbook.Save(ms, saveFormat);
            }
        }

        /// <summary>
        /// 导出 list 到 ms: 列为导出设置里的字段, 按设置的顺序
        /// </summary>
        public static void WriteExportExcelBySetting<T>(List<T> list, MemoryStream ms, List<QtImportSetting> settings, DataTable dt, SaveFormat saveFormat)
        {
            using (var workbook = new Workbook())
            {
                workbook.Worksheets.Clear();
                var type = list.Count > 0 && list[0] != null ? list[0].GetType() : typeof(T);
                // A setting applies when it has no ImportSubType or its ImportSubType equals the
                // type's simple Name. ImportFieldID must exactly match a property name; settings
                // with no such property are dropped, so headers and cells stay aligned.
                var columns = settings.Where(s => string.IsNullOrEmpty(s.ImportSubType) || s.ImportSubType == type.Name).OrderBy(s => s.ImportSeqNo)
                    .Select(s => new { Setting = s, Property = type.GetProperty(s.ImportFieldID) }).Where(c => c.Property != null).ToList();
                var rows = list.Select(model => columns.Select(c => GetCellValue(c.Property, model)).ToArray()).ToList();
                // The sheet name comes from the first setting as given, not the first kept column,
                // so settings must not be empty.
                WriteSheet(workbook, GetSheetName(type, settings[0]), columns.Select(c => c.Setting.ImportFieldName), rows);
                WriteDataTable(workbook, dt);
                workbook.Save(ms, saveFormat);
            }
        }

        /// <summary>
        /// An explicit ImportSheetName is used as is. Otherwise ImportSubType is matched by simple
        /// Name against the type and then its child element types, falling back to the main type,
        /// whose full name is then looked up as a resource.
        /// </summary>
        private static string GetSheetName(Type type, QtImportSetting setting)
        {
            if (!string.IsNullOrEmpty(setting.ImportSheetName))
            {
                return setting.ImportSheetName;
            }
            var subType = setting.ImportSubType == type.Name ? type : GetChildTypes(type).FirstOrDefault(t => t.Name == setting.ImportSubType);
            return CacheResources.GetResourceName((subType ?? type).FullName, true);
        }

        /// <summary>
        /// Row r of rows goes to sheet row r + 1, and cells are placed by index, so a row shorter
        /// than the headers leaves its last cells unwritten.
        /// </summary>
        private static void WriteSheet(Workbook workbook, string sheetName, IEnumerable<string> headers, List<object[]> rows)
        {
            var sheet = workbook.Worksheets.Add(sheetName);
            int column = 0;
            foreach (var header in headers)
            {
                sheet.Cells[0, column++].PutValue(header);
            }
            for (int r = 0; r < rows.Count; r++)
            {
                for (int c = 0; c < rows[r].Length; c++)
                {
                    sheet.Cells[r + 1, c].PutValue(rows[r][c]);
                }
            }
        }

        private static void WriteDataTable(Workbook workbook, DataTable dt)
        {
            if (dt == null)
            {
                return;
            }
            // DBNull is turned into null, so table cells are written the same way as null model
            // values.
            var rows = dt.Rows.Cast<DataRow>().Select(r => r.ItemArray.Select(v => v == DBNull.Value ? null : v).ToArray()).ToList();
            // The default name is worked out before the sheet is added, e.g. with two sheets
            // already in the workbook an unnamed table becomes "Sheet3".
            WriteSheet(workbook, string.IsNullOrEmpty(dt.TableName) ? "Sheet" + (workbook.Worksheets.Count + 1) : dt.TableName, dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName), rows);
        }

        /// <summary>
        /// 单元格的值: 值转换字段给出名称(多个键以逗号分隔), 枚举给出名称
        /// </summary>
        private static object GetCellValue(PropertyInfo property, object model)
        {
            var value = property.GetValue(model);
            if (value == null)
            {
                return null;
            }
            // For a ConvertValue property, the value is split on commas and each key is replaced
            // by its name when the dictionary has it, else kept; e.g. "1,3" with {1: "Open"} gives
            // "Open,3".
            var convert = property.GetCustomAttributeEx<ConvertValueAttribute>("ConvertValueAttribute");
            if (convert != null)
            {
                var names = convert.GetKeyNameDictionary();
                return string.Join(",", value.ToString().Split(',').Select(k => names.TryGetValue(k, out var name) ? name : k));
            }
            // Enums are written by name; other values pass through as they are, for PutValue to
            // write.
            return value is Enum ? value.ToString() : value;
        }

        private static bool IsImportable(PropertyInfo property)
        {
            return property.CanWrite && !IsChildList(property) && property.GetCustomAttributeEx<NotImportAttribute>("NotImportAttribute") == null;
        }

        private static bool IsChildList(PropertyInfo property)
        {
            // Any generic type that implements IEnumerable counts, so List<T> and also
            // Dictionary<K,V> are collections here; string is not generic and stays a column.
            return property.PropertyType.IsGenericType && typeof(IEnumerable).IsAssignableFrom(property.PropertyType);
        }

        private static IEnumerable<Type> GetChildTypes(Type type)
        {
            // The first generic argument is taken as the element type; for a dictionary this is
            // the key type.
            return type.GetPropertyInfosFromCache().Where(IsChildList).Select(p => p.PropertyType.GenericTypeArguments[0]);
        }
    }
}
