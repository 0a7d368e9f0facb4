/*
 * Helpers on the base controller turn a worksheet read with Aspose.Cells into typed row objects
 * and build key strings from those objects. SetDataByWorkSheet checks the header row, maps each
 * header text to a property through the inverted dicValue map, and fills a fresh instance per data
 * row. Each cell passes attribute checks (Required, Validate, DTOEdit, ConvertValue, string
 * length) and is then converted by ConvertToPropValue, which runs ConvertToSpecificType and then
 * ConvertToLocalDateTime. Per-row messages are gathered into the shared errors dictionary rather
 * than thrown, while header and structure problems throw a BusinessException and abort the whole
 * sheet. The key helpers read property values in a fixed order and return them either as a list or
 * as one comma-joined string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http;
using Aspose.Cells;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Utility;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Quantum.Framework;
using Quantum.FrameWorkCore.Reflection;

namespace Quantum.FrameWorkCore.BaseClass.Controller
{
    public partial class BaseController: Microsoft.AspNetCore.Mvc.Controller
    {
        #region ------------------------- Excel公用方法开始 -------------
        /// <summary>
        /// 排序字段 控制录入顺序
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="type"></param>
        /// <param name="objecttype">obj：转化为字符 list：集合</param>
        /// <param name="dicKeyfield"></param>
        /// <returns></returns>
        public List<string> GetKeyListBySetting(object obj, Type type, String objecttype, Dictionary<string, string> dicKeyfield)
        {
            List<string> keyList = new List<string>();
            string keyStr = "";
            // Properties are sorted by name because reflection gives no guaranteed order, so the
            // same object always yields its key values in the same sequence.
            var frieldList = type.GetProperties().OrderBy(x => x.Name);
            // With a null obj nothing is read or validated: LIST mode returns an empty list and
            // any other mode returns a list holding one empty string.
            if (obj != null && frieldList != null)
            {
                foreach (var field in frieldList)
                {
                    var value = field.GetValue(obj); 
                    // With no key map every property counts; a null value counts as empty text.
                    if (dicKeyfield != null && dicKeyfield.Count > 0)
                    {
                        // With a key map, only properties named in the map and holding non-empty
                        // text contribute; empty mapped values are skipped silently here and only
                        // matter if all of them are empty.
                        if (value != null && value.ToString() != "" && dicKeyfield.ContainsKey(field.Name))
                        {
                            if (objecttype.ToUpper() == "LIST") { keyList.Add(value.ToString()); }
                            else
                            {
                                keyStr += value.ToString() + ",";
                            }
                        }
                    }
                    else
                    {
                        // LIST mode keeps each value as its own entry; any other mode appends the
                        // value plus a comma to one string.
                        if (objecttype.ToUpper() == "LIST") { keyList.Add(Convert.ToString(value)); }
                        else
                        { keyStr += Convert.ToString(value) + ",";}
                    }
                }
                //验证
                if (keyList.Count == 0 &&string.IsNullOrEmpty (keyStr)) {
                    // Raised only when nothing at all was collected, which in practice means every
                    // mapped key field of the row was empty.
                    throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("工作簿中存在关键字段为空的行，请检查"));
                }
            }

            // Drops the trailing separator, e.g. values "A" and "B" give "A,B," and then "A,B".
            if (keyStr.Length > 1) { keyStr = keyStr.Substring(0, keyStr.Length - 1); }

            if (objecttype.ToUpper() == "LIST")
            {
                return keyList;
            }
            // In string mode the caller always gets a single-element list, so index 0 holds the
            // whole composite key.
            return new List<string>() { keyStr };
        }

        /// <summary>
        /// 排序字段 控制录入顺序
        /// </summary>
        /// <param name="type"></param>
        /// <param name="dicKeyfield"></param>
        /// <returns></returns>
        public List<string> GetKeyListByTypeOrder(Type type, Dictionary<string, string> dicKeyfield)
        {
            List<string> keyList = new List<string>();
            // Uses the same name ordering as GetKeyListBySetting, so when every mapped value is
            // non-empty the i-th name here pairs with the i-th value there.
            var frieldList = type.GetProperties().OrderBy(x => x.Name);
            if (frieldList != null)
            {
                foreach (var field in frieldList)
                {
                    // A null or empty map yields an empty list, unlike GetKeyListBySetting, which
                    // then treats every property as a key.
                    if (dicKeyfield != null && dicKeyfield.Count > 0)
                    {
                        if (dicKeyfield.ContainsKey(field.Name))
                        {
                            keyList.Add(field.Name);
                        }
                    } 
                }
            }
            return keyList; 
        }

        /// <summary>
        /// 主键 性能优化
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="type"></param>
        /// <param name="objecttype">obj：转化为字符 list：集合</param>
        /// <param name="dicPrimaryfield"></param>
        /// <returns></returns>
        public List<string> GetPrimaryKeyListBySetting(object obj, Type type, String objecttype, Dictionary<string, string> dicPrimaryfield)
        {
            List<string> keyList = new List<string>();
            string keyStr = "";
            if (obj != null)
            {
                // Primary-key properties are found by PrimaryKeyAttribute; if the type has none,
                // no validation runs and the result is empty (or a single empty string).
                bool hasKeyField = type.GetProperties().Any(a => a.GetCustomAttributeEx<PrimaryKeyAttribute>("PrimaryKeyAttribute") != null);
                if (hasKeyField)
                {
                    // These properties are not sorted, so the key order follows reflection order
                    // rather than property names.
                    var frieldList = type.GetProperties().Where(a => a.GetCustomAttributeEx<PrimaryKeyAttribute>("PrimaryKeyAttribute") != null);
                    foreach (var field in frieldList)
                    {
                        var value = field.GetValue(obj);
                        if (dicPrimaryfield != null && dicPrimaryfield.Count > 0)
                        {
                            if (value != null && value.ToString() != "" && dicPrimaryfield.ContainsKey(field.Name))
                            {
                                if (objecttype.ToUpper() == "LIST") { keyList.Add(value.ToString()); }
                                else
                                {
                                    keyStr += value.ToString() + ",";
                                }
                            }
                        }
                        else
                        {
                            // Without a map every primary-key property counts, but empty values
                            // are still skipped here, unlike the no-map branch of
                            // GetKeyListBySetting.
                            if (value != null && value.ToString() != "")
                            {
                                if (objecttype.ToUpper() == "LIST") { keyList.Add(value.ToString()); }
                                else
                                { keyStr += value.ToString() + ","; }
                            }
                        }
                    }
                    //验证
                    if (keyList.Count == 0 && string.IsNullOrEmpty(keyStr)) {
                        // Thrown when every primary-key value on the row is null or empty.
                        throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("工作簿中存在主键为空的行，请检查"));
                    }
                }
            }

            if (keyStr.Length > 1) { keyStr = keyStr.Substring(0, keyStr.Length - 1); }

            if (objecttype.ToUpper() == "LIST")
            {
                return keyList;
            }
            return new List<string>() { keyStr };
        }

        /// <summary>
        /// 字段名 -> 列名(资源名)
        /// </summary>
        /// <param name="listPropertys"></param>
        /// <returns></returns>
        [NonAction]
        public Dictionary<string, string> GetBloodAttributResource(List<PropertyInfo> listPropertys)
        {
            // Produces a property-name to column-title map, the same shape that SetDataByWorkSheet
            // expects in dicValue.
            Dictionary<string, string> dic = new Dictionary<string, string>();
            foreach (PropertyInfo property in listPropertys)
            {
                // A property name seen twice in the input keeps its first resource name instead of
                // throwing on a duplicate key.
                if (!dic.ContainsKey(property.Name))
                {
                    dic.Add(property.Name, Quantum.FrameWorkCore.FileEx.OperExcel.GetPropertyResourceName(property));
                }
            }
            return dic;
        }

        /// <summary>
        /// 表头的列在模型中不存在
        /// </summary>
        /// <param name="cellName"></param>
        [NonAction]
        private void ThrowCellNameNotExistException(string cellName)
        {
            // Always throws, so callers never continue past it with the missing property.
            throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("列名[{0}]不存在,请检查导入文件模板是否正确"), cellName));
        }

        /// <summary>
        /// 根据TYPE ，excel sheet 获取数据
        /// </summary>
        /// <param name="list"></param>
        /// <param name="errors"></param>
        /// <param name="type"></param>
        /// <param name="worksheet"></param>
        /// <param name="dicValue"></param>
        /// <param name="pk"></param>
        private void SetDataByWorkSheet(IList list, Dictionary<string, string> errors, Type type, Worksheet worksheet, Dictionary<string, string> dicValue, string pk = "")
        {
            #region 针对列名表头进行重复检查。
            // Two properties mapped to the same header text would make the ToDictionary inversion
            // below throw, so they are rejected first with readable names; e.g.
            // {"A":"Name","B":"Name"} reports Name as repeated.
            List<string> repeatIndex = dicValue.GroupBy(a => a.Value, (key, count) => new { Key = key, Count = count.Count() }).Where(a => a.Count > 1).Select(a => a.Key).ToList();
            if (repeatIndex.Count > 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("列名[{0}]重复"), string.Join(",", repeatIndex)));
            }

             
            //维护 kv对  k 表头描述 v字段名   
            var newDicValue = dicValue.ToDictionary(key => key.Value, key => key.Key);

            #endregion

            #region 读取数据
            //模板验证（判断表头的列 是否存在空列名）
            Cells cells = worksheet.Cells;
            //sheet有多少列
            int colCount = cells.MaxDataColumn;
            // MaxDataColumn is the zero-based index of the last used column, hence colCount + 1
            // iterations over the header row.
            List<string> blankHeaderCells = new List<string>(colCount + 1);
            for (int i = 0; i < colCount + 1; i++)
            {
                if (string.IsNullOrWhiteSpace(cells[0, i]?.StringValue))
                {
                    // Blank header cells are reported together by cell name, such as C1, so the
                    // user sees every gap at once.
                    blankHeaderCells.Add(cells[0, i].Name);
                }
            }

            if (blankHeaderCells.Count > 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(string.Format(C.R("工作表[{0}]的单元格[{1}]不能为空"), worksheet.Name, string.Join(",", blankHeaderCells)));
            }

            //sheet数据有多少行
            var rowCount = cells.MaxDataRow;
            // MaxDataRow is also zero-based; a value of 0 means only the header row exists.
            if (rowCount <= 0)
            {
                throw new Quantum.FrameWorkCore.ExceptionEx.BusinessException(C.R("工作薄中没有数据"));
            }

            //读取所有的列名/
            List<string> colNames = new List<string>();
            //列头来自于原先的sheet列数。
            for (var i = 0; i < colCount + 1; i++)
            {
                // Header texts are trimmed, and colNames[j] stays aligned with sheet column j,
                // which the data loop relies on.
                var cellName = cells[0, i].StringValue.Trim();
                if (string.IsNullOrEmpty(cellName))
                    break;
                colNames.Add(cellName);
            }
            // The login user's display time zone is read once per sheet and passed to every date
            // conversion.
            var showTimeZone = WorkContext.GetLoginUser().SHOW_TIME_ZONE;
            // Row 0 is the header, so data rows run from 1 to rowCount inclusive; each row gets a
            // new instance, which needs a public parameterless constructor.
            for (var i = 1; i < rowCount + 1; i++)
            {
                string error = string.Empty;
                object obj = Activator.CreateInstance(type);

                for (var j = 0; j < colNames.Count; j++) //获取数据
                {
                    string name = colNames[j]; //获取excel的列
                    // A header missing from the map is used directly as a property name, e.g.
                    // header "Code" looks up property Code.
                    string newKey = newDicValue.ContainsKey(name) ? newDicValue[name] : name; //通过newDicValue dicValue 字典 维护对象
                    PropertyInfo pro = type.GetProperty(newKey); //得到导入的obj
                    // One unknown column aborts the whole import instead of being recorded as a
                    // row error.
                    if (pro == null)
                    {
                        ThrowCellNameNotExistException(name);
                    }
                    // NotImport properties are skipped before their cell is even read.
                    if (pro.GetCustomAttributeEx<NotImportAttribute>("NotImportAttribute") != null)
                    {
                        continue;
                    } //忽略导入批注
                    string value = worksheet.Cells[i, j].StringValue.Trim();

                    // For this one type, cells holding these exact literal texts are skipped,
                    // leaving the property at its default.
                    if (type.Name == "OrderInfoImportDTO")
                    {
                        if (value == "注①" || value == "注②")
                        {
                            continue;
                        }
                        if (value == "字符(50)")
                        {
                            continue;
                        }
                    }

                    // A missing required value only records a message; the remaining checks still
                    // run for the column.
                    if (string.IsNullOrEmpty(value) && pro.GetCustomAttributeEx<RequiredAttribute>("RequiredAttribute") != null) //excel中的为空了
                    {
                        error += string.Format(C.R("工作薄{0}的{1}列不能为空"), worksheet.Name, name);
                    }
                    
                    if (pro.GetCustomAttributeEx<ValidateAttribute>("ValidateAttribute") != null) //数据格式的检查判断.服务器属性化的验证; 
                    {
                        // Validate receives the partly filled object, so it sees only properties
                        // from columns to the left that were already set.
                        ValidateResult result = pro.GetCustomAttributeEx<ValidateAttribute>("ValidateAttribute").Validate(obj, pro, value);
                        if (!result.Flag)
                        {
                            error += string.Format(C.R("工作薄{0}的{1}列{2}"), worksheet.Name, name, result.Message);
                        }
                    }

                    // Empty cells that pass the checks leave the property at its default value.
                    if (!string.IsNullOrEmpty(value))  // excel 中有值
                    {
                        Type oldType = pro.PropertyType;
                        //增加 DTOEdit 属性自动校验数据
                        DTOEditAttribute de = pro.GetCustomAttributeEx<DTOEditAttribute>("DTOEditAttribute");
                        if (de != null)
                        { 
                            // DTOEdit checks run on the raw cell text, before any ConvertValue
                            // mapping.
                            CharacterType ct = StringUtil.GetCharacterType(de);
                            if (ct != CharacterType.None)
                            {
                                string charactorMsg = StringUtil.GetValidateMessage(ct, value);
                                if (!string.IsNullOrEmpty(charactorMsg))
                                {
                                    error += string.Format(C.R("工作薄{0}的{1}列,{2}."), worksheet.Name, name, charactorMsg);
                                }
                            }
                            if (de.MaxLength > 0)
                            {
                                if (value.Length > de.MaxLength)
                                {
                                    error += string.Format(C.R("工作薄{0}的{1}列值字符长度不能超过{2}个."), worksheet.Name, name, de.MaxLength);
                                }
                            }
                        }

                        ConvertValueAttribute cva = pro.GetCustomAttributeEx<ConvertValueAttribute>("ConvertValueAttribute"); //转换值属性  如导入的是枚举类的值
                        if (cva != null)
                        {
                            // The dictionary maps stored keys to display names; a cell may hold
                            // either form.
                            Dictionary<string, string> cvaDic = cva.GetKeyNameDictionary(); //得到该方法的枚举字典 如：int 1性别

                            //若输入的值有多个的话
                            string[] valueNames = value.Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries);
                            string errorValueNames = string.Empty;
                            string cValue = string.Empty;
                            foreach (string itemNames in valueNames)
                            {
                                // Display names are matched before keys, so text equal to both
                                // resolves through its display name.
                                if (cvaDic.ContainsValue(itemNames))
                                {
                                    // With {"1":"A","2":"B"}, pieces "A" and "B" build cValue
                                    // "1,2,".
                                    cValue += cvaDic.First(a => a.Value == itemNames).Key + ",";
                                }
                                else if (cvaDic.ContainsKey(itemNames))
                                {
                                    cValue += cvaDic.First(a => a.Key == itemNames).Key + ",";
                                }
                                else //模糊处理 手机商品类别里面有很多项但没有添加“手机”选项,故而
                                {
                                    //模糊处理
                                    if (newKey.ToString().ToUpper() == "SRC_CITY" || newKey.ToString().ToUpper() == "DEST_CITY" || newKey.ToString().ToUpper() == "CITYID")
                                    {
                                        string cityKey = newKey;
                                        string countyPropertyName = "";
                                        if (newKey.ToString().ToUpper() == "SRC_CITY" && type.GetProperty("SRC_COUNTY_ID") != null)
                                        {
                                            pro = type.GetProperty("SRC_COUNTY_ID");
                                        }
                                        if (newKey.ToString().ToUpper() == "DEST_CITY" && type.GetProperty("DEST_COUNTY_ID") != null)
                                        {
                                            pro = type.GetProperty("DEST_COUNTY_ID");
                                        }
                                        if (newKey.ToString().ToUpper() == "CITYID" && type.GetProperty("CountyID") != null)
                                        {
                                            pro = type.GetProperty("CountyID");
                                        }
                                        // From here on cvaDic is the county dictionary, so the
                                        // remaining pieces and any final error message use county
                                        // values.
                                        countyPropertyName = pro.Name;
                                        cva = pro.GetCustomAttributeEx<ConvertValueAttribute>("ConvertValueAttribute"); //转换值属性  如导入的是枚举类的值
                                        if (cva != null)
                                        {
                                            // Each piece is re-matched against county names, and
                                            // matched keys join cValue; when this succeeds the
                                            // value is later converted and stored into the county
                                            // property instead of the city one.
                                            cvaDic = cva.GetKeyNameDictionary();
                                            foreach (string countyName in valueNames)
                                            {
                                                if (cvaDic.ContainsValue(countyName))
                                                {
                                                    cValue += cvaDic.First(a => a.Value == countyName).Key + ",";
                                                }
                                                else //模糊处理 手机商品类别里面有很多项但没有添加“手机”选项,故而
                                                {
                                                    if (cityKey != countyPropertyName)
                                                    {
                                                        // On a miss pro goes back to the city property, so
                                                        // the final conversion targets the city column
                                                        // again.
                                                        pro = type.GetProperty(cityKey);
                                                    }
                                                    errorValueNames += countyName + ",";
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // When the county property has no ConvertValue, only a
                                            // length check runs and the piece is neither converted
                                            // nor listed as an error.
                                            if (oldType.IsGenericType ? Nullable.GetUnderlyingType(oldType).Name == "String" : oldType.Name == "String")
                                            {
                                                int maxLength = AttrTool.GetStringLengthFromAttribute(null, pro, type);
                                                if (maxLength > 0 && value.Length > maxLength)
                                                {
                                                    error += string.Format(C.R("工作薄{0}的{1}列值字符长度不能超过{2}个"), worksheet.Name, name, maxLength);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Pieces outside the city fallback that match neither
                                        // names nor keys are collected for the error message.
                                        errorValueNames += itemNames + ",";
                                    }
                                }
                            }

                            errorValueNames = errorValueNames.TrimEnd(',');
                            cValue = cValue.TrimEnd(',');
                            // Only when every piece matched is the cell text replaced by the
                            // joined keys, e.g. "A，B" becomes "1,2".
                            if (string.IsNullOrEmpty(errorValueNames))
                            {
                                value = cValue;
                            }
                            else
                            {
                                // With ten or fewer allowed values the message lists all of them;
                                // with more it names only the rejected pieces. On error the raw
                                // text is still passed to conversion below, which can add a type
                                // error as well.
                                if (!string.IsNullOrEmpty(value) && cvaDic.Count <= 10)
                                {
                                    error += string.Format(C.R("工作薄{0}的{1}列值{2}不合法,只能填写{3}。如果允许输入多个值,请使用英文逗号分隔"), worksheet.Name, name, value, string.Join(",", cvaDic.Values));
                                }
                                else
                                {
                                    error += string.Format(C.R("工作薄{0}的{1}列值不合法,{1}中没有{2}。如果允许输入多个值,请使用英文逗号分隔"), worksheet.Name, name, errorValueNames);
                                }
                            }

                        }
                        else
                        {
                            // For properties without ConvertValue whose type, unwrapped from
                            // Nullable<T>, is String, the length limit comes from AttrTool.
                            if (pro.PropertyType.IsGenericType ? Nullable.GetUnderlyingType(pro.PropertyType).Name == "String" : pro.PropertyType.Name == "String")
                            {
                                int maxLength = AttrTool.GetStringLengthFromAttribute(null, pro, type);
                                if (maxLength > 0 && value.Length > maxLength)
                                {
                                    error += string.Format(C.R("工作薄{0}的{1}列值字符长度不能超过{2}个"), worksheet.Name, name, maxLength);
                                }
                            }
                        }


                        // On a conversion error the property keeps its default and the message
                        // joins this row's error text.
                        object propValue = ConvertToPropValue(pro, value, showTimeZone, worksheet.Name, name, out string errorStr);
                        if (string.IsNullOrEmpty(errorStr))
                        {
                            pro.SetValue(obj, propValue, null);
                        }
                        else
                        {
                            error += errorStr;
                        } //错误机制集中统一。
                    }
                }

                if (error != string.Empty)
                {
                    // The error key is computed from the partly filled object, so rows sharing a
                    // key merge their messages into one entry.
                    var key = GetPrimaryKeyByModels(obj, type);
                    //中断.
                    if (errors.ContainsKey(key))
                    {
                        // The same message text is not appended twice under one key.
                        if (!errors[key].Contains(error)) //进行重复排查。
                            errors[key] += error;
                    }
                    else
                        errors.Add(key, error);
                }
                // With pk empty the test compares "" with "", so every row is added, rows with
                // errors included; otherwise only rows whose key equals pk are added.
                if ((pk != "" ? GetPrimaryKeyByModels(obj, type) : "") == pk)
                {
                    list.Add(obj);
                }
            }
            #endregion
        }


        /// <summary>
        /// 转换属性值
        /// </summary>
        /// <param name="property">属性信息</param>
        /// <param name="cellValue">单元格值</param> 
        /// <param name="showTimeZone">传入的时区</param>
        /// <param name="worksheetName">工作表名称</param>
        /// <param name="cellName">单元格名称</param>
        /// <param name="errorMsg">错误描述</param>
        /// <returns></returns>

        [NonAction()]
        private object ConvertToPropValue(PropertyInfo property, string cellValue, string showTimeZone,  string worksheetName, string cellName, out string errorMsg)
        {

            
            string error = string.Empty;
            // A type conversion error returns at once, so the time zone step runs only on
            // successfully converted values.
            object propertyValue = ConvertToSpecificType(property, cellValue, worksheetName, cellName, out error);
            if (!string.IsNullOrEmpty(error))
            {
                errorMsg = error;
                return propertyValue;
            }

            propertyValue = ConvertToLocalDateTime(propertyValue, showTimeZone, worksheetName, cellName, out error);
            errorMsg = error;
            return propertyValue;
        }

        /// <summary>
        /// 把用户原始数据转成对应的属性值
        /// </summary>
        /// <param name="property"></param>
        /// <param name="cellValue"></param>
        /// <param name="worksheetName"></param>
        /// <param name="cellName"></param>
        /// <param name="errorMsg"></param>
        /// <returns></returns>
        [NonAction()]
        private object ConvertToSpecificType(PropertyInfo property, string cellValue, string worksheetName, string cellName, out string errorMsg)
        {

            errorMsg = string.Empty;
            object obj = null;
            // Nullable<T> properties are converted to T, e.g. int? to Int32, and the boxed result
            // is stored into the nullable property.
            Type type = property.PropertyType.IsGenericType ? Nullable.GetUnderlyingType(property.PropertyType) : property.PropertyType;
            try
            {
                // Convert.ChangeType parses with the current culture, so date formats and decimal
                // separators depend on the thread's culture; Boolean accepts only true or false
                // text, in any case.
                obj = Convert.ChangeType(cellValue, type);
            }
            catch (Exception)
            {
                string typeMsg = ""; 
                // The message is chosen by target type name; obj stays null, and types such as
                // enums, which ChangeType cannot parse from a string, get the generic message.
                switch (type.Name)
                {
                    case "DateTime":
                        typeMsg = C.R("必须为日期格式，如：") + "2015-01-01. ";
                        break;
                    case "Boolean":
                        typeMsg = C.R("必须为true或false");
                        break;
                    case "Int32":
                    case "Double":
                    case "Decimal":
                    case "Int64":
                        typeMsg = C.R("必须为数字或带有小数点数字");
                        break;
                    default:
                        typeMsg = C.R("不正确");
                        break;
                }

                errorMsg = string.Format(C.R("工作薄{0}的{1}列值类型{2}"), worksheetName, cellName, typeMsg);
            }
            return obj;
        }

         

        /// <summary>
        /// Moves a DateTime entered in the user's display time zone to the server's local time;
        /// other values pass through unchanged.
        /// </summary>
        [NonAction()]
        private object ConvertToLocalDateTime(object originData, string sourceTimeZone, string worksheetName, string cellName, out string errorMsg)
        {
            errorMsg = string.Empty;
            if (originData == null)
            {
                return originData;
            }

            // A boxed Nullable<DateTime> that has a value boxes as a plain DateTime, so both
            // checks accept the same values.
            if (!(originData is DateTime?) && !(originData is DateTime))
            {
                return originData;
            }

            // Without a user time zone the date is kept as entered.
            if (string.IsNullOrEmpty(sourceTimeZone))
            {
                return originData;
            }

            DateTime dateTime = originData is DateTime ? (DateTime)originData : ((DateTime?)originData).Value;


            try
            {
                // A parsed date without an offset has an unspecified kind and is read as
                // source-zone time, e.g. 08:00 at UTC+8 becomes 00:00 on a UTC server.
                DateTime destDateTime = TimeZoneInfo.ConvertTime(dateTime/*原始时间*/,
                    Framework.Core.StandardLib.Utility.TimeZoneHelper.FindSystemTimeZoneByAnyId(sourceTimeZone)/*传入时间所在的时区*/,
                    TimeZoneInfo.Local/*服务器所在的时区*/);
                return destDateTime;
            }
            catch (Exception ex)
            {
                // Failures such as an unknown zone id or a time that does not exist in the source
                // zone are logged and reported for this cell.
                LogEx.LogError(ex);
                errorMsg = string.Format(Quantum.FrameWorkCore.WebUI.C.R("工作薄{0}的{1}列时区转换失败"), worksheetName, cellName);
            }

            // After a failure the unconverted date is returned together with the error message,
            // and the caller does not store it.
            return dateTime;
        }
        
        #endregion

       
    }
}
