/*
 * Reads one Excel worksheet row by row into new instances of a model type, validating each cell
 * and grouping the models by a key taken from master-key columns. The header row is matched to
 * property names through dicValue (property -> caption). For detail imports, dicMasterValue and
 * dicKeyField add columns that belong to the master entity. Each row collects its error text in
 * errStr, which is stored in errors under the row's primary key. Models whose primary key equals
 * pk, or every model when pk is empty, are appended to dicList under the joined order-key values.
 * The caller's dicList and errors are filled in place.
 */
using Aspose.Cells;
using AutoMapper;
using Quantum.Framework;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Quantum.FrameWorkCore.BaseClass.Controller
{
    public partial class BaseController : Microsoft.AspNetCore.Mvc.Controller
    {

        #region 导入专用方法

        /// <summary>
        ///    通过excel模板设置返回有特定ID的Model集合
        /// </summary>
        /// <param name="dicList"></param>
        /// <param name="errors"></param>
        /// <param name="type"></param>
        /// <param name="worksheet"></param>
        /// <param name="dicValue"></param>
        /// <param name="pk"></param>
        /// <param name="mastertype"></param>
        /// <param name="dicMasterValue"></param>
        /// <param name="dicKeyField"></param>
        /// <param name="dicPrimaryfield"></param>
        /// <returns></returns>
        private Dictionary<string, IList> SetDataByWorkSheetSettingReturnDic(Dictionary<string, IList> dicList, Dictionary<string, string> errors, Type type, Worksheet worksheet, Dictionary<string, string> dicValue, string pk = "", Type? mastertype = null, Dictionary<string, string>? dicMasterValue = null, Dictionary<string, string>? dicKeyField = null, Dictionary<string, string>? dicPrimaryfield = null,List<string> orderKeyList =null )
        {

            // Two properties mapped to one caption are rejected here because the inversion below
            // needs unique captions as keys; e.g. {A:"Name", B:"Name"} gives repeatList ["Name"].
            List<string> repeatList = dicValue.GroupBy(a => a.Value, (key, count) => { return new { Key = key, Count = count.Count() }; }).Where(a => a.Count > 1).Select(a => a.Key).ToList();
            if (repeatList.Count > 0)
            {
                //存在重复列别
                throw new BusinessException(string.Format(C.R("列名[{0}]重复"), string.Join(",", repeatList)));
            }

            // Inverts the mapping to caption -> property name, so header text can be looked up.
            Dictionary<string, string> dic = dicValue.ToDictionary(key => key.Value, key => key.Key);
            //如果是明细类型的导入就需要将主实体的键值取出来
            Dictionary<string, string>? dicMaster;
            // The same inversion for the master mapping; it stays null when no master mapping is
            // given.
            dicMaster = dicMasterValue?.ToDictionary(key => key.Value, key => key.Key);

            Cells cells = worksheet.Cells;
            // MaxDataColumn and MaxDataRow are zero-based indexes, hence the +1 bounds in the
            // loops; a sheet with only a header row has MaxDataRow 0 and is rejected.
            int columnCount = cells.MaxDataColumn;
            int rowCount = cells.MaxDataRow;
            if (rowCount <= 0)
            {
                throw new BusinessException(C.R("工作薄中没有数据!"));
            }
            List<string> columnNames = new List<string>();
            string showTimeZone;
            string keyVal;//通过excel上传进来的主键字段值
            // Captions are read from row 0 up to the first blank header cell; columns after a gap
            // are ignored.
            for (int i = 0; i < columnCount + 1; i++)
            {
                string columnName = cells[0, i].StringValue.Trim();
                if (string.IsNullOrEmpty(columnName))
                {
                    break;
                }
                columnNames.Add(columnName);
            }
            // The user's display time zone is read once and passed to ConvertToPropValue for every
            // cell.
            showTimeZone = WorkContext.GetLoginUser().SHOW_TIME_ZONE;

            keyVal = string.Empty;
            // Data rows start at index 1, below the header.
            for (int j = 1; j < rowCount + 1; j++)
            {

                string errStr = "";
                // A new model for each row; the type needs a public parameterless constructor.
                object model = Activator.CreateInstance(type);
                //临时存储主实体键值的字典
                var orderKeyDic = (orderKeyList ?? new List<string>()).ToDictionary(key => key, key => key);
                for (int i = 0; i < columnNames.Count; i++)
                {
                    string columnName = columnNames[i];
                    // A column missing from the mapping is tried directly as a property name.
                    string propertyName = dic.ContainsKey(columnName) ? dic[columnName] : columnName;
                    PropertyInfo propertyInfo = type.GetProperty(propertyName);
                    // When the model lacks the property, a plain import skips an unmapped column.
                    // A detail import reads the property from the master type, but only for
                    // dicKeyField's key properties. A mapped caption with no matching property
                    // reaches the throw below.
                    if (propertyInfo == null)
                    {
                        if (dicKeyField == null && !dic.ContainsKey(columnName))
                        {
                            continue;
                        }
                        if (dicKeyField != null)
                        {
                            if (!dicMaster!.ContainsKey(columnName) || !dicKeyField.ContainsKey(dicMaster[columnName]))
                            {
                                continue;
                            }
                            propertyInfo = mastertype.GetProperty(dicMaster[columnName]);
                        }
                    }
                    if (propertyInfo == null)
                    {
                        ThrowCellNameNotExistException(columnName);
                    }
                    // NotImport columns are skipped before any value is read or validated.
                    var notImportAttribute = propertyInfo.GetCustomAttributeEx<NotImportAttribute>("NotImportAttribute");  //判断导入时是否忽略
                    if (notImportAttribute != null)
                    {

                        continue;
                    }


                    // The cell index uses the header position, so the column order in columnNames
                    // must match the sheet.
                    string value = cells[j, i].StringValue.Trim();
                    //过滤暂估订单导入的注①和注②

                    if (type.Name=="OrderInfoImportDTO" && (value == "注①" || value == "注②"))
                    {
                        // For that one DTO type, these two marker cells are skipped entirely and
                        // the property stays unset.
                        continue;
                    }
                    var validateAttr = propertyInfo.GetCustomAttributeEx<ValidateAttribute>("ValidateAttribute");
                    ValidateResult result = null;
                    if (validateAttr != null)
                    {
                        // ValidateAttribute also runs on empty cells, so a rule can report a
                        // blank; a failure is appended to errStr and is not thrown.
                        result = validateAttr.Validate(model, propertyInfo, value);
                        if (!result.Flag)
                        {
                            errStr += string.Format(C.R("工作薄{0}的{1}列{2}"), worksheet.Name, columnName, result.Message);
                        }

                    }
                    // The format, code-list and length checks below apply only to non-empty cells.
                    if (!string.IsNullOrEmpty(value))
                    {

                        var propertyType = propertyInfo.PropertyType;
                        var dtoEditAttribute = propertyInfo.GetCustomAttributeEx<DTOEditAttribute>("DTOEditAttribute");
                        ConvertValueAttribute convertValueAttribute;
                        if (dtoEditAttribute != null)
                        {
                            if (dtoEditAttribute.ValidateIsEmail)//邮箱
                            {
                                if (!string.IsNullOrEmpty(StringUtil.GetValidateMessage(CharacterType.Email, value)))
                                {
                                    errStr += string.Format(C.R("工作薄{0}的{1}列邮箱格式错误."), worksheet.Name, columnName);
                                }
                            }
                            if (dtoEditAttribute.ValidateIsMobile)//手机号
                            {
                                if (!string.IsNullOrEmpty(StringUtil.GetValidateMessage(CharacterType.Mobile, value)))
                                {
                                    errStr += string.Format(C.R("工作薄{0}的{1}列请输入合法的手机号."), worksheet.Name, columnName);
                                }
                            }
                            if (dtoEditAttribute.ValidateIsPeriod)//验证工作时间段格式是否为:8:00-12:00,13:00-17:00
                            {
                                if (!string.IsNullOrEmpty(StringUtil.GetValidateMessage(CharacterType.Period, value)))
                                {
                                    errStr += string.Format(C.R("工作薄{0}的{1}列必须为:8:00-12:00,13:00-17:00格式时间段."), worksheet.Name, columnName);
                                }
                            }
                            if (dtoEditAttribute.ValidateSpecialCharacter)//验证特殊字符
                            {
                                string errStrInfo = string.Empty;
                                if (!value.IsSpecialCharacter(ref errStrInfo))
                                {
                                    errStr += string.Format(C.R("工作薄{0}的{1}列,") + errStrInfo, worksheet.Name, columnName);
                                }
                            }
                        }

                        convertValueAttribute = propertyInfo.GetCustomAttributeEx<ConvertValueAttribute>("ConvertValueAttribute");
                        if (convertValueAttribute != null)//如果有转换属性
                        {

                            // vdic maps stored key -> display name. Each part split on a
                            // full-width or ASCII comma is replaced by its key; e.g. "Yes,No" with
                            // {1:Yes, 0:No} becomes "1,0".
                            var vdic = convertValueAttribute.GetKeyNameDictionary();
                            var cVals = value.Split(new char[] { '，', ',' }, StringSplitOptions.RemoveEmptyEntries);
                            string invalidValues = string.Empty;
                            string existvalues = string.Empty;
                            foreach (var cVal in cVals)
                            {
                                if (vdic.ContainsValue(cVal))
                                {
                                    existvalues = existvalues + vdic.First(a => a.Value == cVal).Key + ",";
                                }
                                else //存在转换但是发出的值没有值
                                {
                                    #region 处理获取式的匹配处理   (目前优化到省市区的处理)
                                    // For city columns, a name not found among the cities makes
                                    // the whole cell split again, and each part is looked up in
                                    // the county property's list. Matches are added as keys. From
                                    // here on, propertyInfo points to the county property for this
                                    // cell.
                                    if (propertyName.ToUpper() == "SRC_CITY" || propertyName.ToUpper() == "DEST_CITY" || propertyName.ToUpper() == "CITYID")
                                    {//目前只考虑市级的转换问题 , 这里会存在区级整个覆盖掉的问题 由于区级转市是不需要处理重新赋值的基本上相当于验证就行了 我们以市级转区为主 
                                        if (propertyName.ToUpper() == "SRC_CITY")
                                            propertyInfo = type.GetProperty("SRC_COUNTY_ID");
                                        if (propertyName.ToUpper() == "DEST_CITY")
                                            propertyInfo = type.GetProperty("DEST_COUNTY_ID");
                                        if (propertyName.ToUpper() == "CITYID")
                                            propertyInfo = type.GetProperty("CountyID");
                                        convertValueAttribute = propertyInfo.GetCustomAttributeEx<ConvertValueAttribute>("ConvertValueAttribute");
                                        if (convertValueAttribute != null)
                                        { //覆盖掉区级处理 
                                            vdic = convertValueAttribute.GetKeyNameDictionary();
                                            var cVals_new = value.Split(new char[] { '，', ',' }, StringSplitOptions.RemoveEmptyEntries);
                                            foreach (var cVal_new in cVals_new)
                                            {
                                                if (vdic.ContainsValue(cVal_new))
                                                {
                                                    existvalues = existvalues + vdic.First(a => a.Value == cVal_new).Key + ",";
                                                }
                                                else //存在转换但是发出的值没有值
                                                {
                                                    invalidValues = invalidValues + cVal_new + ",";
                                                }
                                            }

                                        }
                                    }
                                    #endregion
                                    else
                                    {
                                        invalidValues = invalidValues + cVal + ",";
                                    }

                                }
                            }
                            invalidValues = invalidValues.TrimEnd(',');
                            existvalues = existvalues.TrimEnd(',');
                            // The cell takes the joined keys only when every part resolved;
                            // otherwise it keeps its text and an error is added.
                            if (string.IsNullOrEmpty(invalidValues)) //全部值为提供的excel列
                            {
                                value = existvalues;
                            }
                            else if (!string.IsNullOrEmpty(value) && vdic.Count <= 10)
                            {
                                // With at most 10 allowed names, the message lists all of them;
                                // for larger lists only the invalid parts are named.
                                errStr += string.Format(C.R("工作薄{0}的{1}列值不合法,只能填写{2}。如果允许输入多个值,请使用英文逗号分隔."), worksheet.Name, columnName, string.Join(",", vdic.Values));
                            }
                            else
                            {
                                errStr += string.Format(C.R("工作薄{0}的{1}列值不合法,{1}中没有{2}。如果允许输入多个值,请使用英文逗号分隔."), worksheet.Name, columnName, invalidValues);
                            }
                        }
                        else if ((propertyType.IsGenericType ? Nullable.GetUnderlyingType(propertyType) : propertyType).Name == "String")
                        {
                            // A positive length from the attributes caps string values; 0 or less
                            // means no limit.
                            int length = AttrTool.GetStringLengthFromAttribute(null, propertyInfo, type);
                            if (length > 0)
                            {
                                if (value.Length > length)
                                {
                                    errStr += string.Format(C.R("工作薄{0}的{1}列值字符长度不能超过{2}个"), worksheet.Name, columnName, length);
                                }
                            }
                        }
                    }
                    //确认明细的导入缓存字段
                    if ((dicKeyField != null && dicKeyField.Count > 0) && dicMaster != null)
                    {
                        if (dicMaster.ContainsKey(columnName) && dicKeyField.ContainsKey(dicMaster[columnName]))
                        {
                            // Concatenates this row's master-key cells with no separator; e.g.
                            // "SO1" and "01" give "SO101", which becomes the detail's primary key
                            // below.
                            keyVal += value;
                        }
                    }



                    if (dicKeyField != null)
                    {
                        if (dicMaster.ContainsKey(columnName) && dicKeyField.ContainsKey(dicMaster[columnName]))
                        {
                            // Records the row's value for each master key property; the indexer
                            // also adds keys that were not in orderKeyList.
                            orderKeyDic[dicMaster[columnName]] = value;
                        }
                    }


                    // Only properties listed in dicValue are assigned; a conversion failure adds
                    // its message to errStr and leaves the property unset.
                    if (dicValue.ContainsKey(propertyName))
                    {
                        object val = ConvertToPropValue(propertyInfo, value, showTimeZone, worksheet.Name, columnName, out string errMessage);
                        if (string.IsNullOrEmpty(errMessage))
                        {
                            propertyInfo.SetValue(model, val);
                        }
                        else
                        {
                            errStr += errMessage;
                        }
                    }
                }


                //如果是明细导入 开始赋值明细key
                if (dicKeyField != null && dicKeyField.Count > 0)
                {
                    // Detail imports need a property marked PrimaryKey, and First throws when
                    // there is none. An empty primary key is filled from the concatenated master
                    // key, and keyVal is reset for the next row.
                    PropertyInfo primaryKeyProperty = type.GetProperties().First(a => a.GetCustomAttributeEx<PrimaryKeyAttribute>("PrimaryKeyAttribute") != null);
                    var primaryKey = primaryKeyProperty.GetValue(model);
                    if (primaryKey == null || primaryKey.ToString() == "")
                    {
                        primaryKeyProperty.SetValue(model, keyVal);
                    }
                    keyVal = string.Empty;
                }

                if (errStr != string.Empty)
                {
                    // Errors are keyed by the row's first configured primary-key value. Text that
                    // is already present is not added again; e.g. two rows with key "A" and the
                    // same error keep one copy.
                    string primaryKey = GetPrimaryKeyListBySetting(model, type, "STRING", dicPrimaryfield)[0];
                    if (errors.ContainsKey(primaryKey))
                    {
                        if (!errors[primaryKey].Contains(errStr))
                        {
                            errors[primaryKey] += errStr;
                        }
                    }
                    else
                    {
                        errors.Add(primaryKey, errStr);
                    }


                }
                // An empty pk keeps every row; otherwise only rows whose primary key equals pk are
                // grouped. Rows with errors are kept too.
                if ((pk == "" ? "" : GetPrimaryKeyListBySetting(model, type, "STRING", dicPrimaryfield)[0]) == pk)
                {
                    #region 将DataSet转换为强类型化的类
                    // The group key joins the order-key values with commas in orderKeyDic's order;
                    // with no order keys, all rows share one empty key.
                    string key = string.Join(',', orderKeyDic.Values);
                    //刷新主单据
                    if (!dicList.ContainsKey(key))
                    {
                        // Each new group gets a List of the model's own type, created by
                        // reflection.
                        var listType = typeof(List<>);
                        Type[] typeList = { type };
                        IList mastervalue = Activator.CreateInstance(listType.MakeGenericType(typeList)) as IList;
                        mastervalue.Add(model);
                        dicList.Add(key, mastervalue);
                    }
                    else
                    {
                        dicList[key].Add(model);
                    }
                    #endregion
                }
            }

            // Returns the same dictionary that was passed in, now filled.
            return dicList;
        }
        #endregion
    }
}
