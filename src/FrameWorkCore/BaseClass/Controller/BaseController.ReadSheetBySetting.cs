/*
 * Reads an Aspose.Cells worksheet into new objects of a given type. Row 0 holds column titles, and
 * a title-to-property map from import settings or a template is used to match them. Each data row
 * becomes one instance, and each cell passes through attribute-driven checks before it is
 * converted and assigned: a validator, email, mobile, period, special characters, name-to-key
 * conversion and string length. Messages are gathered per row and merged into the caller's errors
 * dictionary under the row's primary-key string. Rows are appended to the caller's list, either
 * all of them or only those whose key equals pk.
 */
namespace Quantum.FrameWorkCore.BaseClass.Controller
{
	using Aspose.Cells;
	using Microsoft.AspNetCore.Mvc;
	using Quantum.Framework;
	using Quantum.FrameWorkCore.ExceptionEx;
	using Quantum.FrameWorkCore.Reflection;
	using Quantum.FrameWorkCore.Utility;
	using Quantum.FrameWorkCore.WebUI;
	using Quantum.FrameWorkCore.WebUI.AttributeTool;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Linq;
	using System.Reflection;
	using System.Text.RegularExpressions;

	public partial class BaseController : Controller
	{
        /// <summary>
        /// 按定制模板读一个工作表: 列名到字段的对应已由模板给出(dicValue), 读法与按导入设置相同;
        /// 模板的默认值与必输在读完后由 CheckImportDataByTemplate 处理
        /// </summary>
        private void SetDataByWorkSheetTemplate(IList list, Dictionary<string, string> errors, Type type, Worksheet worksheet, Dictionary<string, string> dicValue, string pk, Type mastertype, Dictionary<string, string> dicMasterValue, Dictionary<string, string> dicKeyField, Dictionary<string, string> dicPrimaryfield, Quantum.FrameWorkCore.CommonModels.TemplateSet templateSet)
        {
            SetDataByWorkSheetSetting(list, errors, type, worksheet, dicValue, pk, mastertype, dicMasterValue, dicKeyField, dicPrimaryfield);
        }

        /// <summary>
        /// dicValue maps property name to column title; dicMasterValue does the same for
        /// mastertype. dicKeyField names master properties whose cell text is joined into the row
        /// key. With pk left empty, every row is added to list; otherwise only rows whose key
        /// string equals pk are added.
        /// </summary>
        private void SetDataByWorkSheetSetting(IList list, Dictionary<string, string> errors, Type type, Worksheet worksheet, Dictionary<string, string> dicValue, string pk = "", Type mastertype = null, Dictionary<string, string> dicMasterValue = null, Dictionary<string, string> dicKeyField = null, Dictionary<string, string> dicPrimaryfield = null)
        {
            // A title claimed by two properties cannot be inverted into a title-to-property map,
            // so such a title is rejected before the inversion on the next lines.
            List<string> repeatedTitles = (from a in dicValue.GroupBy(pair => pair.Value, (key, count) => new { Key = key, Count = count.Count() })
                where a.Count > 1
                select a.Key).ToList();
            if (repeatedTitles.Count > 0)
            {
                throw new BusinessException(string.Format(C.R("列名[{0}]重复"), string.Join(",", repeatedTitles)));
            }
            Dictionary<string, string> titleToProperty = dicValue.ToDictionary(key => key.Value, key => key.Key);
            // No duplicate check is made for master titles, so a title repeated in dicMasterValue
            // makes ToDictionary throw.
            Dictionary<string, string> masterTarget = dicMasterValue.ToDictionary(key => key.Value, key => key.Key);
            Cells cells = worksheet.Cells;
            // MaxDataColumn and MaxDataRow are zero-based indexes of the last cell holding data. A
            // header plus three data rows gives MaxDataRow 3, and the row loop then reads rows 1
            // to 3.
            int maxDataColumn = cells.MaxDataColumn;
            int maxDataRow = cells.MaxDataRow;
            // Zero means only the header row (or nothing) holds data.
            if (maxDataRow <= 0)
            {
                throw new BusinessException(C.R("工作薄中没有数据!"));
            }
            List<string> columnNames = new List<string>();
            // Titles are collected left to right and stop at the first blank header cell, so
            // columns after a gap are never read. Because no column is skipped, position k in
            // columnNames is also the sheet column index used for cells[j, k].
            for (int i = 0; i < (maxDataColumn + 1); i++)
            {
                string columnName = cells[0, i].StringValue.Trim();
                if (string.IsNullOrEmpty(columnName))
                {
                    break;
                }
                columnNames.Add(columnName);
            }
            // The login user's display time zone is handed to ConvertToPropValue for each
            // converted cell.
            string showTimeZone = WorkContext.GetLoginUser().SHOW_TIME_ZONE;
            // Accumulates text from the master key-field columns within one row. It is cleared
            // after each row only when key fields are configured.
            string keyFieldValue = string.Empty;
            for (int j = 1; j < (maxDataRow + 1); j++)
            {
                string rowError = string.Empty;
                // A fresh instance per data row. Activator.CreateInstance(Type) needs a public
                // parameterless constructor on the type.
                object item = Activator.CreateInstance(type);
                for (int k = 0; k < columnNames.Count; k++)
                {
                    object propValue;
                    string convertError;
                    Type propertyType;
                    DTOEditAttribute attrEdit;
                    string name = columnNames[k];
                    // A title not in the map is tried directly as a property name.
                    string key = titleToProperty.ContainsKey(name) ? titleToProperty[name] : name;
                    PropertyInfo property = type.GetProperty(key);
                    // When the property is not on the type: with no key fields, an unmapped title
                    // is skipped. With key fields, only titles that map to a key-field master
                    // property are kept, and that property comes from mastertype. A mapped title
                    // with no matching property and no key fields falls through to the check
                    // below.
                    if (property == null)
                    {
                        if ((dicKeyField == null) && !titleToProperty.ContainsKey(name))
                        {
                            continue;
                        }
                        if (dicKeyField != null)
                        {
                            if (!masterTarget.ContainsKey(name) || !dicKeyField.ContainsKey(masterTarget[name]))
                            {
                                continue;
                            }
                            property = mastertype.GetProperty(masterTarget[name]);
                        }
                    }
                    if (property == null)
                    {
                        ThrowCellNameNotExistException(name);
                    }
                    // Columns marked NotImport are neither validated nor assigned.
                    if (property.GetCustomAttributeEx<NotImportAttribute>("NotImportAttribute") == null)
                    {
                        string cellValue = cells[j, k].StringValue.Trim();
                        // For this DTO, cells holding these note markers are skipped and the
                        // property keeps its default.
                        if ((type.Name == "OrderInfoImportDTO") && ((cellValue == "注①") || (cellValue == "注②")))
                        {
                            continue;
                        }
                        // This validator runs even on empty cells, before the empty check below.
                        // Its failures are added to rowError, but the row is still read.
                        if (property.GetCustomAttributeEx<ValidateAttribute>("ValidateAttribute") != null)
                        {
                            ValidateResult result = property.GetCustomAttributeEx<ValidateAttribute>("ValidateAttribute").Validate(item, property, cellValue);
                            if (!result.Flag)
                            {
                                rowError = rowError + string.Format(C.R("工作薄{0}的{1}列{2}"), worksheet.Name, name, result.Message);
                            }
                        }
                        // An empty cell leaves the property at its default and adds nothing to
                        // keyFieldValue.
                        if (!string.IsNullOrEmpty(cellValue))
                        {
                            propertyType = property.PropertyType;
                            attrEdit = property.GetCustomAttributeEx<DTOEditAttribute>("DTOEditAttribute");
                            if (attrEdit != null)
                            {
                                // GetValidateMessage returns a non-empty message when the value
                                // fails the given character type.
                                if (attrEdit.ValidateIsEmail && !string.IsNullOrEmpty(StringUtil.GetValidateMessage(CharacterType.Email, cellValue)))
                                {
                                    rowError = rowError + string.Format(C.R("工作薄{0}的{1}列邮箱格式错误."), worksheet.Name, name);
                                }
                                if (attrEdit.ValidateIsMobile && !string.IsNullOrEmpty(StringUtil.GetValidateMessage(CharacterType.Mobile, cellValue)))
                                {
                                    rowError = rowError + string.Format(C.R("工作薄{0}的{1}列请输入合法的手机号."), worksheet.Name, name);
                                }
                                if (attrEdit.ValidateIsPeriod && !string.IsNullOrEmpty(StringUtil.GetValidateMessage(CharacterType.Period, cellValue)))
                                {
                                    rowError = rowError + string.Format(C.R("工作薄{0}的{1}列必须为:8:00-12:00,13:00-17:00格式时间段."), worksheet.Name, name);
                                }
                                string specialCharMessage = string.Empty;
                                // IsSpecialCharacter returns false when the check fails and fills
                                // specialCharMessage, which is appended after the formatted
                                // prefix.
                                if (attrEdit.ValidateSpecialCharacter && !cellValue.IsSpecialCharacter(ref specialCharMessage))
                                {
                                    rowError = rowError + string.Format(C.R("工作薄{0}的{1}列,") + specialCharMessage, worksheet.Name, name);
                                }
                            }
                            ConvertValueAttribute convertAttr = property.GetCustomAttributeEx<ConvertValueAttribute>("ConvertValueAttribute");
                            if (convertAttr != null)
                            {
                                // The dictionary maps stored keys to display names. The cell may
                                // list several names separated by ASCII or full-width commas, and
                                // each name is turned back into its key.
                                Dictionary<string, string> keyNameDictionary = convertAttr.GetKeyNameDictionary();
                                string[] values = cellValue.Split(new char[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries);
                                string invalidValues = string.Empty;
                                string convertedKeys = string.Empty;
                                foreach (string cVal in values)
                                {
                                    if (keyNameDictionary.ContainsValue(cVal))
                                    {
                                        // Reverse lookup by value. If several keys share a name,
                                        // the first in enumeration order wins. With
                                        // {"1":"Yes","0":"No"} and cell "Yes，No", convertedKeys
                                        // becomes "1,0,".
                                        convertedKeys = convertedKeys + keyNameDictionary.First(a => a.Value == cVal).Key + ",";
                                    }
                                    else if ((key.ToString().ToUpper() != "SRC_CITY") && (key.ToString().ToUpper() != "DEST_CITY") && (key.ToString().ToUpper() != "CITYID"))
                                    {
                                        invalidValues = invalidValues + cVal + ",";
                                    }
                                    else
                                    {
                                        // A city column whose name is not found is retried against
                                        // the matching county property. property is reassigned
                                        // here, so the later conversion and SetValue target the
                                        // county property.
                                        if (key.ToString().ToUpper() == "SRC_CITY")
                                        {
                                            property = type.GetProperty("SRC_COUNTY_ID");
                                        }
                                        if (key.ToString().ToUpper() == "DEST_CITY")
                                        {
                                            property = type.GetProperty("DEST_COUNTY_ID");
                                        }
                                        if (key.ToString().ToUpper() == "CITYID")
                                        {
                                            property = type.GetProperty("CountyID");
                                        }
                                        convertAttr = property.GetCustomAttributeEx<ConvertValueAttribute>("ConvertValueAttribute");
                                        if (convertAttr != null)
                                        {
                                            keyNameDictionary = convertAttr.GetKeyNameDictionary();
                                            // The retry walks every value of the cell again. Keys
                                            // already appended from the city dictionary stay in
                                            // convertedKeys alongside any county keys.
                                            foreach (string cVal_new in values)
                                            {
                                                if (keyNameDictionary.ContainsValue(cVal_new))
                                                {
                                                    convertedKeys = convertedKeys + keyNameDictionary.First(a => a.Value == cVal_new).Key + ",";
                                                }
                                                else
                                                {
                                                    invalidValues = invalidValues + cVal_new + ",";
                                                }
                                            }
                                        }
                                        else if ((propertyType.IsGenericType ? Nullable.GetUnderlyingType(propertyType) : propertyType).Name == "String")
                                        {
                                            // Without a county conversion list, only the length
                                            // limit is checked. The string test above uses the
                                            // original column's property type. A maxLength of zero
                                            // or less means no limit.
                                            int maxLength = AttrTool.GetStringLengthFromAttribute(null, property, type);
                                            if ((maxLength > 0) && (cellValue.Length > maxLength))
                                            {
                                                rowError = rowError + string.Format(C.R("工作薄{0}的{1}列值字符长度不能超过{2}个"), worksheet.Name, name, maxLength);
                                            }
                                        }
                                    }
                                }
                                // The trailing commas left by the loops are trimmed before the
                                // result is used.
                                invalidValues = invalidValues.TrimEnd(',');
                                convertedKeys = convertedKeys.TrimEnd(',');
                                // Only a fully recognised cell is replaced by its comma-joined
                                // keys. Otherwise cellValue keeps the original text for the
                                // conversion below.
                                if (string.IsNullOrEmpty(invalidValues))
                                {
                                    cellValue = convertedKeys;
                                }
                                else if (!string.IsNullOrEmpty(cellValue) && (keyNameDictionary.Count <= 10))
                                {
                                    rowError = rowError + string.Format(C.R("工作薄{0}的{1}列值不合法,只能填写{2}。如果允许输入多个值,请使用英文逗号分隔."), worksheet.Name, name, string.Join(",", keyNameDictionary.Values));
                                }
                                else
                                {
                                    rowError = rowError + string.Format(C.R("工作薄{0}的{1}列值不合法,{1}中没有{2}。如果允许输入多个值,请使用英文逗号分隔."), worksheet.Name, name, invalidValues);
                                }
                            }
                            else if ((propertyType.IsGenericType ? Nullable.GetUnderlyingType(propertyType) : propertyType).Name == "String")
                            {
                                int maxLength = AttrTool.GetStringLengthFromAttribute(null, property, type);
                                if ((maxLength > 0) && (cellValue.Length > maxLength))
                                {
                                    rowError = rowError + string.Format(C.R("工作薄{0}的{1}列值字符长度不能超过{2}个"), worksheet.Name, name, maxLength);
                                }
                            }
                            // Master key-field cells are concatenated in column order with no
                            // separator. For example, "A01" then "B7" gives "A01B7".
                            if (((dicKeyField != null) && (dicKeyField.Count > 0)) && (masterTarget.ContainsKey(name) && dicKeyField.ContainsKey(masterTarget[name])))
                            {
                                keyFieldValue = keyFieldValue + cellValue;
                            }
                            // Only keys that are property names in dicValue are written. A column
                            // matched directly by its title is validated but not assigned. A
                            // conversion failure leaves the property at its default and adds the
                            // message to rowError.
                            if (dicValue.ContainsKey(key))
                            {
                                propValue = ConvertToPropValue(property, cellValue, showTimeZone, worksheet.Name, name, out convertError);
                                if (string.IsNullOrEmpty(convertError))
                                {
                                    property.SetValue(item, propValue);
                                }
                                else
                                {
                                    rowError = rowError + convertError;
                                }
                            }
                        }
                    }
                }
                if ((dicKeyField != null) && (dicKeyField.Count > 0))
                {
                    // First() picks the earliest property carrying PrimaryKeyAttribute and throws
                    // if the type has none.
                    PropertyInfo primaryKeyProperty = (from a in type.GetProperties()
                                          where a.GetCustomAttributeEx<PrimaryKeyAttribute>("PrimaryKeyAttribute") != null
                                          select a).First();
                    object primaryKeyValue = primaryKeyProperty.GetValue(item);
                    // The concatenated key fills the primary key only when the cell left it null
                    // or empty.
                    if ((primaryKeyValue == null) || (primaryKeyValue.ToString() == ""))
                    {
                        primaryKeyProperty.SetValue(item, keyFieldValue);
                    }
                    keyFieldValue = string.Empty;
                }
                if (rowError != string.Empty)
                {
                    // Errors are keyed by the row's primary-key string. When two rows share that
                    // key, their messages are merged into one entry, and text already contained in
                    // the entry is not added again.
                    string errorKey = this.GetPrimaryKeyListBySetting(item, type, "STRING", dicPrimaryfield)[0];
                    if (errors.ContainsKey(errorKey))
                    {
                        if (!errors[errorKey].Contains(rowError))
                        {
                            errors[errorKey] = errors[errorKey] + rowError;
                        }
                    }
                    else
                    {
                        errors.Add(errorKey, rowError);
                    }
                }
                // With pk empty, both sides are "" and every row is added. Errors above are
                // recorded for every row, whether or not the row passes this filter.
                if ((pk != "" ? this.GetPrimaryKeyListBySetting(item, type, "STRING", dicPrimaryfield)[0] : "") == pk)
                {
                    list.Add(item);
                }
            }
        }
	}
}
