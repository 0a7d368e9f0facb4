/*
 * Turns one uploaded spreadsheet into a list of typed objects using the stored import settings for
 * the target type, stores them in the session and then redirects to a follow-up action. If the
 * type has no settings, the work goes to SaveImportDataByResource. Otherwise the settings are
 * narrowed to one template, picked by matching the header row. Key dictionaries are built from the
 * field flags, and master rows are read from one sheet and reduced to one row per key. Detail
 * sheets are then attached to masters with the same key. dicIndex is passed through every sheet
 * read and on to SaveImportDataToSession.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.CommonModels;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Aspose.Cells;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;

namespace Quantum.FrameWorkCore.BaseClass.Controller
{
    public partial class BaseController : Microsoft.AspNetCore.Mvc.Controller
    {
		/// <summary>
        ///新的方式导入数据
        /// </summary>
        /// <param name="files"></param>
        /// <param name="guid"></param>
        /// <param name="businessAction"></param>
        /// <param name="typeName"></param>
        /// <returns></returns>
        public ActionResult SaveImportDataBySetting(IEnumerable<IFormFile> files, string guid, string businessAction, string typeName)
        {
            // Any BusinessException raised inside passes out unchanged; any other failure,
            // including spreadsheet load errors, is logged and rewrapped as a BusinessException
            // below.
            try
            {
                // typeName must be resolvable by Type.GetType. Its short Name selects the
                // settings, and its full string is also the template for building detail type
                // names later.
                Type type = Type.GetType(typeName);
                // 获取导入设置，为空时按资源方式导入
                List<QtImportSetting> listImportSetting = GetImportSetting(type.Name);
                // A null or empty settings list means the type has no configured template, so the
                // resource-based import handles the request and its result is returned as is.
                if (listImportSetting == null || listImportSetting.Count == 0)
                {
                    return SaveImportDataByResource(files, guid, businessAction, typeName);
                }
                // The empty-file check comes after the fallback, so the resource-based path does
                // its own handling of empty uploads.
                if (files == null || !files.Any())
                {
                    throw new BusinessException(C.R("导入的数据为空"));
                }
                // Only rows whose ImportOperation is "Import" take part from here on. Every later
                // [0] access reads from this filtered list.
                listImportSetting = listImportSetting.Where(q => q.ImportOperation == "Import").ToList();
                // The limit is written back onto the first setting object, so a value of 0 or less
                // becomes 1000 for the rest of this request.
                listImportSetting[0].ImportMaxCount = listImportSetting[0].ImportMaxCount <=0 ? 1000 : listImportSetting[0].ImportMaxCount;
                // The first setting's limit governs every sheet in the workbook.
                int maxCount = listImportSetting[0].ImportMaxCount;
                Workbook workbook;
                // Only the first uploaded file is read. A file name containing ".csv" anywhere, in
                // any letter case, is loaded as CSV, and any other name is left to the workbook's
                // own format detection.
                if (files.ToList()[0].FileName.ToLower().Contains(".csv"))
                {
                    workbook = new Workbook(files.ToList()[0].OpenReadStream(), new LoadOptions(LoadFormat.Csv));
                }
                else
                {
                    workbook = new Workbook(files.ToList()[0].OpenReadStream());
                }
                //对每个sheet做个验证 如果超过了maxcount.如果超过直接提示不允许导入对应行数据
                if (workbook.Worksheets.Cast<Worksheet>().Any(worksheet => worksheet.Cells.MaxDataRow > maxCount))
                {
                    // MaxDataRow is the zero-based index of the last row with data. With the
                    // header on row 0 it equals the data row count. With a limit of 1000, a header
                    // plus 1000 rows passes, and 1001 data rows on any sheet fail.
                    throw new BusinessException(string.Format(C.R("导入的数据不能超过{0}条记录,请修改配置"), maxCount));
                }
                #region 根据表头匹配导入设置
                // Distinct template IDs keep their first-seen order. That order decides which
                // template wins a tie below.
                List<string> listImportTemplateIDs = listImportSetting.Select(q => q.ImportTemplateID).Distinct().ToList();
                // With a single template there is nothing to choose, so the header matching is
                // skipped and the settings list stays as it is.
                if (listImportTemplateIDs.Count > 1)
                {
                    // 存储符合条件的模板ID列表
                    List<string> templateIDs = new List<string>();

                    // 存储Excel表头的列表
                    List<string> listExcelHeard = new List<string>();

                    // 获取当前工作簿的名称
                    string currentWorksheetName = workbook.Worksheets[0].Name;

                    // 检查是否选择了多工作簿(Sheet)来解析
                    bool isMultiSheet = workbook.Worksheets.Count != 1;

                    // 遍历所有工作簿
                    for (int c = 0; c < workbook.Worksheets.Count; c++)
                    {
                        // 获取当前工作簿的单元格集合
                        Cells cells = workbook.Worksheets[c].Cells;

                        // 获取数据最大列的索引
                        int maxColumn = cells.MaxDataColumn;

                        // 遍历数据最大列索引以内的所有单元格
                        for (int m = 0; m <= maxColumn; m++)
                        {
                            // 获取第一行单元格的字符串值，并清除首尾空格
                            string str = cells[0, m].StringValue.Trim();

                            // 如果单元格值为空，则跳出当前列的循环
                            if (string.IsNullOrEmpty(str))
                            {
                                // Reading a sheet's header stops at its first blank cell, so any
                                // columns to the right of a gap are never matched.
                                break;
                            }

                            // 将单元格值加入到Excel表头列表中
                            listExcelHeard.Add((m + 1) + str);
                        }
                    }

                    // 创建序号，用于判断excel第几列对应导入模板的第几个字段，是用于匹配导入模板
                    foreach (var g in listImportSetting.GroupBy(q => q.ImportTemplateID))
                    {
                        // 初始化字段对应的序号
                        int orderID = 1;
                        // Each template's imported fields are numbered in ImportSeqNo order,
                        // starting at 1, to form the same "position + name" strings as the header.
                        // For example, fields OrderNo (seq 10) and Qty (seq 20) give "1OrderNo"
                        // and "2Qty".
                        List<string> listExcelFiledName = listImportSetting.FindAll(q => q.ImportTemplateID == g.Key && q.IsImport == "Y").OrderBy(q => q.ImportSeqNo).Select(
                                src => orderID++ + src.ImportFieldName).ToList();

                        // 检查是否所有字段都匹配
                        if (listExcelHeard.Except(listExcelFiledName).ToList().Count == 0)
                        {
                            // A template matches when every header string appears in its list. The
                            // template may define extra fields. Header "1OrderNo","2Qty" matches a
                            // template yielding "1OrderNo","2Qty","3Remark". Header strings from
                            // every sheet are pooled, and each sheet's numbering restarts at 1.
                            templateIDs.Add(g.Key);
                        }
                    }

                    // 处理匹配结果
                    if (templateIDs.Count == 0)
                    {
                        // No template covering all header columns means the file cannot be mapped,
                        // so the import stops here.
                        throw new BusinessException(C.R("Excel中的列和模板不匹配，请检查!"));
                    }

                    // 如果找到多个匹配的模板
                    if (templateIDs.Count > 1)
                    {

                        // The tie-break depends on how many sheets the workbook has, not on the
                        // IsMultSheet setting read later.
                        if (!isMultiSheet)
                        {
                            // 只有一个工作簿时，使用sheet名字配置
                            List<string> sheetTemplateIDs = listImportSetting.Where(q => templateIDs.Contains(q.ImportTemplateID) && q.ImportSheetName == currentWorksheetName).Select(src => src.ImportTemplateID).ToList();

                            // With one sheet, a matched template whose settings name that sheet is
                            // preferred. Otherwise the first matched template in setting order is
                            // used.
                            listImportSetting = listImportSetting.Where(q => q.ImportTemplateID == (sheetTemplateIDs.Count > 0 ? sheetTemplateIDs[0] : templateIDs[0])).ToList();
                        }
                        else
                        {
                            // 多个工作簿时，使用首个匹配的模板
                            listImportSetting = listImportSetting.Where(q => q.ImportTemplateID == templateIDs[0]).ToList();
                        }

                    }
                    else if (templateIDs.Count == 1)
                    {
                        // From here listImportSetting holds only the chosen template's rows, so
                        // [0] below refers to that template.
                        listImportSetting = listImportSetting.Where(q => q.ImportTemplateID == templateIDs[0]).ToList();
                    }

                }

                // The chosen template ID is handed to SetImportTemplateID before any data sheet is
                // read.
                SetImportTemplateID(listImportSetting[0].ImportTemplateID);

                // The first setting row's IsMultSheet decides, case-insensitively, whether detail
                // sheets are read through the keyed-dictionary reader further down.
                bool multSheetFlag = "Y".Equals(listImportSetting[0].IsMultSheet,
                    StringComparison.OrdinalIgnoreCase);
                #endregion
                #region 导入设置为模板
                // 同一个导入模板多个不同的Sheet时并且是关联种类，这种情况，后面根据同一个组合键关联匹配数据
                Dictionary<string, string> dicPrimaryKey = new Dictionary<string, string>(); //qt_sys_import_fieldinfo中IS_IMPORT_PRIMARY_FIELD设置为主键
                // Fields flagged as primary or key on any sub type are collected by field ID. When
                // an ID repeats, the first row seen supplies the name. Master and detail rows are
                // later joined on these values.
                Dictionary<string, string> dicKey = new Dictionary<string, string>(); //qt_sys_import_fieldinfo中IS_IMPORT_PRIMARY_FIELD或IS_IMPORT_KEY_FIELD设置为关键字段
                // Master objects after duplicate removal. These are the objects detail data is
                // attached to and that end up in the session.
                List<object> masterData = new List<object>();
                // Filled by each sheet reader and finally passed to SaveImportDataToSession
                // together with masterData.
                Dictionary<string, string> dicIndex = new Dictionary<string, string>();
                Dictionary<string, string> dicImportField = new Dictionary<string, string>(); // 保留导入设置的字段
                // Records which sub types already have an entry, so each imported sub type gets
                // exactly one multi-sheet entry.
                List<string> listAssImportSubType = new List<string>(); //多工作簿的导入类型
                // Holds one entry per distinct imported sub type, in first-seen order, carrying
                // the sheet name of its first row. Entry 0 is treated as the master and skipped by
                // the detail loop.
                List<QtImportSetting> listMultipartImportsetting = new List<QtImportSetting>(); // 多工作簿导入设置
                for (int i = 0; i < listImportSetting.Count; i++)
                {
                    // Only rows with IsImport "Y" create a sheet entry. A sub type whose rows are
                    // all non-imported gets none.
                    if (!listAssImportSubType.Contains(listImportSetting[i].ImportSubType) && listImportSetting[i].IsImport == "Y")
                    {
                        QtImportSetting temQtImportSetting = new QtImportSetting();
                        temQtImportSetting.ImportSubType = listImportSetting[i].ImportSubType;
                        temQtImportSetting.ImportSheetName = listImportSetting[i].ImportSheetName;
                        listMultipartImportsetting.Add(temQtImportSetting);
                        listAssImportSubType.Add(temQtImportSetting.ImportSubType);

                    }
                    // A primary field counts only on rows where ImportType equals ImportSubType,
                    // and each field ID is added once.
                    if (listImportSetting[i].IsImportPrimaryField == "Y" && !dicPrimaryKey.ContainsKey(listImportSetting[i].ImportFieldID))
                    {
                        if (listImportSetting[i].ImportType == listImportSetting[i].ImportSubType)
                        {
                            dicPrimaryKey.Add(listImportSetting[i].ImportFieldID, listImportSetting[i].ImportFieldName);
                        }
                    }
                    // Key fields are collected across all sub types, whether flagged primary or
                    // key.
                    if (listImportSetting[i].IsImportPrimaryField == "Y" || listImportSetting[i].IsImportKeyField == "Y")
                    {
                        if (!dicKey.ContainsKey(listImportSetting[i].ImportFieldID))
                        {
                            dicKey.Add(listImportSetting[i].ImportFieldID, listImportSetting[i].ImportFieldName);
                        }
                    }
                    // Only fields belonging to the target type itself are read from the master
                    // sheet.
                    if (!dicImportField.ContainsKey(listImportSetting[i].ImportFieldID) && listImportSetting[i].ImportSubType == type.Name)
                    {
                        dicImportField.Add(listImportSetting[i].ImportFieldID, listImportSetting[i].ImportFieldName);
                    }

                }

                // Without any primary or key field, rows could not be de-duplicated or joined to
                // details, so the template is rejected.
                if (dicPrimaryKey.Count <= 0 && dicKey.Count <= 0)
                {
                    throw new BusinessException(C.R("导入模板有误,请设置主键或关键字段"));
                }
                //把dicKey 赋值给WMS全局变量
                WMSdicKeyfield = dicKey;
                // Both dictionaries are also stored on the controller's WMS fields before any
                // sheet is read.
                WMSdicPrimaryfield = dicPrimaryKey;
                ReflectionTool.GetPropertyInfosFromCache(type);
                // An empty sheet name on the first setting falls back to the type's resource name,
                // looked up by full type name.
                string sheetName =
                    string.IsNullOrEmpty(listImportSetting[0].ImportSheetName) ? CacheResources.GetResourceName(type.FullName, true) : listImportSetting[0].ImportSheetName;
                // A name not present in the workbook gives null, which is reported below with the
                // sheet name.
                Worksheet workSheet = workbook.Worksheets[sheetName];
                if (workSheet == null)
                {
                    throw new BusinessException(string.Format(
                        C.R("选中Excel文件中，不存在{0}工作簿,请检查导入文件模板是否正确"),
                        sheetName));
                }

                // 创建一个列表，用来存储读取的数据，即数组里面根据设置关联进来的对象。
                List<object> listWokrofSheetData = new List<object>();

                // 设置导入设置中需要造型的字段对应的headfield
                SetDataByWorkSheetSetting(listWokrofSheetData, dicIndex, type, workSheet, dicImportField, "", type, dicImportField, dicKey, dicPrimaryKey);

                // 先根据对象从列数据中去掉重复行，是考虑到矩阵式数据转置后，对象会有重复
                // 创建一个列表，用于存储重复行
                List<string> keySeg = new List<string>();

                // Duplicates are removed by the first value of the row's key list, keeping the
                // first row seen. Rows keyed A, A, B leave the first A row and the B row in
                // masterData. Primary fields take precedence when any exist.
                if (listWokrofSheetData.Count > 0)
                {    // 遍历数据列表，检查并去除重复行
                    for (int i = 0; i < listWokrofSheetData.Count; i++)
                    {
                        if (dicPrimaryKey.Count > 0)
                        {
                            // 获取当前行的主键列表
                            List<string> listPrimaryKey = GetPrimaryKeyListBySetting(listWokrofSheetData[i], type, "STRING", dicPrimaryKey);
                            // An empty key list maps to "", so all such rows collapse into one
                            // master row.
                            string primaryKey = listPrimaryKey.Count > 0 ? listPrimaryKey[0] : "";
                            // 比较当前行主键值和之前行主键值，不重复则添加到数组
                            if (!keySeg.Contains(primaryKey))
                            {
                                masterData.Add(listWokrofSheetData[i]);
                                keySeg.Add(primaryKey);
                            }
                        }
                        else
                        {
                            // Used only when no primary field is configured. The key comes from
                            // the fields in dicKey.
                            List<string> listKey = GetKeyListBySetting(listWokrofSheetData[i], type, "STRING", dicKey);
                            string key = listKey.Count > 0 ? listKey[0] : "";
                            if (!keySeg.Contains(key))
                            {
                                masterData.Add(listWokrofSheetData[i]);
                                keySeg.Add(key);
                            }
                        }
                    }
                    //校验单据
                    CheckImportDataBySetting(masterData, listImportSetting, type);
                }
                // More than one entry means at least one detail sub type besides the master.
                if (listMultipartImportsetting.Count > 1)
                {
                    // 先获取主表的属性
                    PropertyInfo[] infos = type.GetProperties();

                    // 主子表模式 先都搞到datatable然后与主表关联
                    //不管是什么设置的导入模板，都是需要构造成这样的json:{"headinfo":{key1:value1,key2:value2....},
                    //// "bodyinfo":{"details":[{key1:value1,key2:"value2"},{key1:value1,key2:"value2"}]}}

                    List<string> listKeyOrderInfo = GetKeyListByTypeOrder(type, dicKey);
                    // A property receives detail data when its type's full name contains a detail
                    // sub type's name. This covers a generic List of that type as well as a direct
                    // reference to it.
                    foreach (var property in infos)
                    {
                        for (int i = 1; i < listMultipartImportsetting.Count; i++)
                        {
                            //进入此分支代码，代表有明细信息需要导入
                            if (property.PropertyType.FullName.Contains(listMultipartImportsetting[i].ImportSubType))
                            {


                                // 拿出类型
                                Type subTable = Type.GetType(typeName.Replace(type.Name, listMultipartImportsetting[i].ImportSubType));
                                // The detail sheet may be absent. Both branches below skip reading
                                // when it is null or has no data row under the header.
                                Worksheet subTableWorkSheet = workbook.Worksheets[listMultipartImportsetting[i].ImportSheetName];
                                // 明细的props
                                List<PropertyInfo> subTableProps = ReflectionTool.GetPropertyInfosFromCache(subTable).ToList();
                                // 拿到导入的字段ID和FIELD名称，通过FIELDNAME在明细里找对应的属性字段
                                Dictionary<string, string> dicSubTableImportField = new Dictionary<string, string>();

                                // Only the fields belonging to this detail type are taken into its
                                // field map.
                                for (int a = 0; a < listImportSetting.Count; a++)
                                {
                                    if (!dicSubTableImportField.ContainsKey(listImportSetting[a].ImportFieldID) && listImportSetting[a].ImportSubType == subTable.Name)
                                    {
                                        dicSubTableImportField.Add(listImportSetting[a].ImportFieldID, listImportSetting[a].ImportFieldName);
                                    }
                                }
                                //添加明细需要的主键和关键字段
                                bool noKeyMatched = !dicKey.Keys.Any(dicSubTableImportField.ContainsKey);
                                foreach (KeyValuePair<string, string> dicPrimaryKeyItem in dicPrimaryKey)
                                {
                                    // 检查dicPrimaryKeyItem的键是否不在子表设置中，并且在子表属性集合中找到匹配的属性名
                                    if (!dicSubTableImportField.ContainsKey(dicPrimaryKeyItem.Key) && subTableProps.FirstOrDefault(f => f.Name == dicPrimaryKeyItem.Key) != null)
                                    {
                                        // 将dicPrimaryKeyItem添加到子表设置中，并设置一个标志变量为false
                                        dicSubTableImportField.Add(dicPrimaryKeyItem.Key, dicPrimaryKeyItem.Value);
                                        // A master primary field is copied into the detail field
                                        // map only when the detail type has a property with that
                                        // exact name, so detail rows carry the value used for
                                        // joining.
                                        noKeyMatched = false;
                                    }
                                }

                                // 遍历所有关键字项
                                foreach (KeyValuePair<string, string> dicKeyItem in dicKey)
                                {
                                    // 检查dicKeyItem的键是否不在子表设置中，并且在子表属性集合中找到匹配的属性名
                                    if (!dicSubTableImportField.ContainsKey(dicKeyItem.Key) && subTableProps.FirstOrDefault(f => f.Name == dicKeyItem.Key) != null)
                                    {
                                        // 将dicKeyItem添加到子表设置中，并设置一个标志变量为false
                                        dicSubTableImportField.Add(dicKeyItem.Key, dicKeyItem.Value);
                                        noKeyMatched = false;
                                    }
                                }
                                // 如果没有找到匹配的主键或关键字项，抛出异常
                                if (noKeyMatched)
                                {
                                    // Detail rows that carry no shared key could never be attached
                                    // to a master, so the import stops.
                                    throw new BusinessException(C.R("导入模板有误,明细无法匹配到主键或关键字段"));
                                }

                                // 判断属性类型是否为集合类
                                if (property.PropertyType.IsGenericType)
                                {
                                    Type listType = typeof(List<>);
                                    Type[] listTypeArguments = { subTable };
                                    Type listInstanceType = listType.MakeGenericType(listTypeArguments);

                                    // A List of the detail type is created by reflection, so it
                                    // can hold the rows and be assigned to the property.
                                    IList listInstance = Activator.CreateInstance(listInstanceType) as IList;
                                    if (subTableWorkSheet != null && listInstance != null && subTableWorkSheet.Cells.MaxDataRow > 0)
                                    {
                                        Dictionary<string, IList> itemListSheetDic = new Dictionary<string, IList>();
                                        // When multi-sheet mode is off and key fields exist, the
                                        // reader returns detail rows already grouped into lists.
                                        // The grouping uses listKeyOrderInfo, the key order
                                        // derived from the master type. Those grouping keys are
                                        // matched against master keys below.
                                        if (!multSheetFlag && dicKey.Any())
                                        {
                                            SetDataByWorkSheetSettingReturnDic(itemListSheetDic, dicIndex, subTable, subTableWorkSheet, dicSubTableImportField, "",
                                                type, dicImportField, dicKey, dicPrimaryKey, listKeyOrderInfo);
                                            if (itemListSheetDic.Any())
                                            {
                                                foreach (var item in itemListSheetDic.Values)
                                                {
                                                    if (item != null)
                                                    {
                                                        // Add each element in the list to the listInstance
                                                        foreach (var valueItem in item)
                                                        {
                                                            listInstance.Add(valueItem);
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Otherwise all detail rows go into one flat list and
                                            // are grouped here afterwards.
                                            SetDataByWorkSheetSetting(listInstance, dicIndex, subTable, subTableWorkSheet, dicSubTableImportField, "",
                                                type, dicImportField, dicKey, dicPrimaryKey);
                                        }
                                        //校验单据建议所有的导入数据都
                                        CheckImportDataBySetting(listInstance, listImportSetting, subTable);
                                        // 获取子表主键   
                                        subTable.GetProperties().FirstOrDefault(a =>
                                            ReflectionTool.GetCustomAttributeEx<PrimaryKeyAttribute>(a, "PrimaryKeyAttribute") != null);
                                        // 新建一个字典对象itemSheetDic
                                        Dictionary<string, IList> itemSheetDic = new Dictionary<string, IList>();

                                        // 检查multSheetFlag是否为false并且dicKey队列中存在元素
                                        if (!multSheetFlag && dicKey.Any())
                                        {
                                            // 遍历itemListSheetDic中的每个元素
                                            foreach (var item in itemListSheetDic)
                                            {
                                                // 将item的键值对添加到itemSheetDic对象中
                                                itemSheetDic.Add(item.Key, item.Value);
                                            }
                                        }
                                        else
                                        {
                                            // 遍历listInstance中的每个元素
                                            foreach (var item in listInstance)
                                            {
                                                // Detail rows are grouped by the first value of
                                                // their key list. Rows keyed A, A, B give {A: [row1,
                                                // row2], B: [row3]}. Each group is a new List of the
                                                // detail type.
                                                if (dicPrimaryKey.Count > 0)
                                                {
                                                    // 获取当前行的主键列表
                                                    List<string> listPrimaryKey = GetPrimaryKeyListBySetting(item, subTable, "STRING", dicPrimaryKey);
                                                    string primaryKey = listPrimaryKey[0];
                                                    // 将item按照主键添加到itemSheetDic中
                                                    if (!itemSheetDic.ContainsKey(primaryKey))
                                                    {
                                                        IList itemSheetValueList = Activator.CreateInstance(listInstanceType) as IList;
                                                        itemSheetValueList.Add(item);
                                                        itemSheetDic.Add(primaryKey, itemSheetValueList);
                                                    }
                                                    else
                                                    {
                                                        itemSheetDic[primaryKey].Add(item);
                                                    }
                                                }
                                                else
                                                {
                                                    // 获取当前行的关键字
                                                    List<string> listKey = GetKeyListBySetting(item, subTable, "STRING", dicKey);
                                                    string key = listKey[0];
                                                    // 将item按照关键字添加到itemSheetDic中
                                                    if (!itemSheetDic.ContainsKey(key))
                                                    {
                                                        IList itemSheetValueList = Activator.CreateInstance(listInstanceType) as IList;
                                                        itemSheetValueList.Add(item);
                                                        itemSheetDic.Add(key, itemSheetValueList);
                                                    }
                                                    else
                                                    {
                                                        itemSheetDic[key].Add(item);
                                                    }
                                                }
                                            }
                                        }


                                        // 遍历主表数据
                                        foreach (var item in masterData)
                                        {
                                            // 根据设置获取当前行的主键或关键字
                                            if (dicPrimaryKey.Count > 0)
                                            {
                                                // A master's key is built the same way as the detail
                                                // keys, so equal key strings join them.
                                                string primaryKey = GetPrimaryKeyListBySetting(item, type, "STRING", dicPrimaryKey)[0];

                                                // 如果子表包含当前行的主键，则将子表数据分配给当前节点的属性，并从字典中移除
                                                if (itemSheetDic.ContainsKey(primaryKey))
                                                {
                                                    property.SetValue(item, itemSheetDic[primaryKey]);
                                                    // Removing the group once it is assigned leaves only
                                                    // unmatched groups in the dictionary. Master keys
                                                    // are unique after duplicate removal, so each group
                                                    // is assigned at most once.
                                                    itemSheetDic.Remove(primaryKey);
                                                }
                                            }
                                            else
                                            {
                                                string key = GetKeyListBySetting(item, type, "STRING", dicKey)[0];

                                                // 如果子表包含当前行的关键字，则将子表数据分配给当前节点的属性，并从字典中移除
                                                if (itemSheetDic.ContainsKey(key))
                                                {
                                                    property.SetValue(item, itemSheetDic[key]);
                                                    itemSheetDic.Remove(key);
                                                }
                                            }
                                        }

                                        // 如果字典中还有剩余的数据，说明无法匹配到主表对应数据，返回错误
                                        if (itemSheetDic.Count > 0)
                                        {
                                            // Leftover groups belong to no master row. Their keys
                                            // are listed in the error, joined by commas.
                                            string unmatchedKeys = string.Join(",", itemSheetDic.Keys);

                                            if (unmatchedKeys.Length > 50)
                                            {
                                                // The key list is cut to its first 50 characters
                                                // plus "..." to keep the message short.
                                                unmatchedKeys = unmatchedKeys.Substring(0, 50) + "...";
                                            }

                                            throw new BusinessException(
                                                $"{C.R("Sheet")}[{listMultipartImportsetting[i].ImportSheetName}][{unmatchedKeys}]{C.R("无对应主数据,请删除此数据")}");
                                        }
                                    }
                                }
                                else
                                {
                                    // For a single-object property, only the first detail row per
                                    // key is kept. It is assigned to the master with the same key.
                                    Dictionary<string, object> itemKeyValueDic = new Dictionary<string, object>();
                                    // 获取工作簿里的数据，按主键或关键字去重后赋值给主表
                                    List<object> listItemObjTem = new List<object>();
                                    List<object> listItemObj = new List<object>();
                                    if (listItemObj != null && subTableWorkSheet != null && subTableWorkSheet.Cells.MaxDataRow > 0)
                                    {
                                        // The whole detail sheet is read into listItemObj before
                                        // duplicates are removed.
                                        SetDataByWorkSheetSetting(listItemObj, dicIndex, subTable, subTableWorkSheet, dicSubTableImportField, "",
                                            type, dicImportField, dicKey, dicPrimaryKey);
                                        if (listItemObj.Count > 0)
                                        {
                                            for (int l = 0; l < listItemObj.Count; l++)
                                            {
                                                if (dicPrimaryKey.Count > 0)
                                                {
                                                    //获取一行数据的主键列表
                                                    List<string> listPrimaryKey = GetPrimaryKeyListBySetting(listItemObj[l],
                                                        subTable, "STRING", dicPrimaryKey);
                                                    string primaryKey = listPrimaryKey[0];
                                                    // 比较当前行主键值 和之前行主键值 不重复则添加到数组
                                                    if (!itemKeyValueDic.ContainsKey(primaryKey))
                                                    {
                                                        listItemObjTem.Add(listItemObj[l]);
                                                        itemKeyValueDic.Add(primaryKey, listItemObj[l]);
                                                    }
                                                }
                                                else
                                                {
                                                    List<string> listKey = GetKeyListBySetting(listItemObj[l],
                                                        subTable, "STRING", dicKey);
                                                    string key = listKey[0];
                                                    if (!itemKeyValueDic.ContainsKey(key))
                                                    {
                                                        listItemObjTem.Add(listItemObj[l]);
                                                        itemKeyValueDic.Add(key, listItemObj[l]);
                                                    }
                                                }
                                            }
                                            //校验单据
                                            CheckImportDataBySetting(listItemObjTem, listImportSetting, subTable);
                                            // Detail rows whose key matches no master are left
                                            // unassigned here, and no error is raised, unlike the
                                            // collection branch.
                                            foreach (var item in masterData)
                                            {
                                                if (dicPrimaryKey.Count > 0)
                                                {

                                                    string primaryKey = GetPrimaryKeyListBySetting(item, type, "STRING", dicPrimaryKey)[0];
                                                    if (itemKeyValueDic.ContainsKey(primaryKey))
                                                    {
                                                        property.SetValue(item, itemKeyValueDic[primaryKey]);
                                                    }
                                                }
                                                else
                                                {
                                                    string key = GetKeyListBySetting(item, type, "STRING", dicKey)[0];
                                                    if (itemKeyValueDic.ContainsKey(key))
                                                    {
                                                        property.SetValue(item, itemKeyValueDic[key]);
                                                    }
                                                }
                                            }

                                        }
                                    }
                                }
                            }
                        }
                    }
                }


                // 这里还是做一次校验
                foreach (object obj in masterData)
                {
                    // Every master object goes through CheckAndSetPropertyValue with "Y" for both
                    // the IS_ACTIVE and IsActive property names.
                    BaseService.CheckAndSetPropertyValue(obj, "IS_ACTIVE", "Y", true);
                    BaseService.CheckAndSetPropertyValue(obj, "IsActive", "Y", true);
                }
                //存到session
                SaveImportDataToSession(masterData, dicIndex, typeName);
            }
            #endregion            
            catch (BusinessException ex)
            {
                // Business errors keep their message for the user. Only unexpected failures are
                // logged and prefixed.
                throw ex;
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
                throw new BusinessException(C.R("导入错误,读取文件信息失败:") + ex.Message);
            }
            string action = "";
            // ProgressGuid is always present and is added first, so a query parameter of the same
            // name cannot replace it.
            RouteValueDictionary route = new RouteValueDictionary()
            {
                { "ProgressGuid", guid },
            };
            if (businessAction.Contains("?"))// ?useless=none&useless1=zzz 截取请求参数
            {
                // The part before the first "?" is the action name. Only the text between the
                // first and second "?" is parsed as parameters.
                action = businessAction.Split('?')[0];
                string other = businessAction.Split('?')[1];
                if (!string.IsNullOrEmpty(other))
                {
                    // Splitting on both "&" and "=" gives a flat name/value sequence. "mode=a&x=b"
                    // gives [mode, a, x, b], which adds mode=a and x=b.
                    string[] result = other.Split('&', '=');
                    // An odd count, such as "flag&x=b" giving three parts, cannot be paired
                    // safely, so no parameters are added at all.
                    if (result.Length % 2 == 0)
                    {
                        for (int i = 0; i < result.Length / 2; i++)
                        {
                            // For duplicate names, the first occurrence is kept.
                            if (!route.ContainsKey(result[i * 2]))
                            {
                                route.Add(result[i * 2], result[i * 2 + 1]);
                            }
                        }
                    }
                }
            }
            else
            {
                action = businessAction;
            }
            // For type names in this namespace, the type name is passed as "id" unless the query
            // string already supplied one.
            if (typeName.Contains("SCM.WMS7.DTO") && !route.ContainsKey("id"))
            {
                route.Add("id", typeName);
            }
            // The redirect carries the progress GUID and the parsed parameters to
            // InternalRedirectToAction.
            return InternalRedirectToAction(action, route);
        }
    }
}
