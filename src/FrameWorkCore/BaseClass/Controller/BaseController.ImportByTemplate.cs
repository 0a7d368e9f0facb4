/*
 * Imports rows from an uploaded Excel workbook into typed entities using a template definition,
 * checks and fills them, stores them in the shared ImportContext, then redirects to a follow-up
 * action. SaveImportDataByTemplate reads the master sheet and drops rows with duplicate keys. It
 * then fills any child-list properties from their own sheets and attaches each group of child rows
 * to the master row with the same key. The redirect target and its query string come from a
 * "Controller/Action?query" string. The later helpers read the stored data and errors back from
 * ImportContext, or keep template IDs and key-field maps in the session.
 */
namespace Quantum.FrameWorkCore.BaseClass.Controller
{
    using Microsoft.AspNetCore.Mvc;
    using Microsoft.AspNetCore.Routing;
    using Quantum.Framework.Core.NetCore.BaseClass;
    using Quantum.FrameWorkCore;
    using Quantum.FrameWorkCore.ApplicationDomain;
    using Quantum.FrameWorkCore.BaseClass.Service;
    using Quantum.FrameWorkCore.Cache;
    using Quantum.FrameWorkCore.CommonModels;
    using Quantum.FrameWorkCore.ExceptionEx;
    using Quantum.FrameWorkCore.Log;
    using Quantum.FrameWorkCore.Reflection;
    using Quantum.FrameWorkCore.UserSession;
    using Quantum.FrameWorkCore.WebUI;
    using Quantum.FrameWorkCore.WebUI.AttributeTool;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    public partial class BaseController : Controller
    {
        /// <summary>
        /// Returns a redirect once the import data is stored in ImportContext. Any failure ends in
        /// a BusinessException, so the redirect happens only on success.
        /// </summary>
        public ActionResult SaveImportDataByTemplate(IEnumerable<Microsoft.AspNetCore.Http.IFormFile> files, string guid, string businessAction, string typeName, TemplateSet templateSet)
        {
            try
            {
                // If the name does not resolve, type is null, and the later reflection calls fail
                // into the general catch below.
                Type type = Type.GetType(typeName);
                if (files == null || !files.Any())
                {
                    throw new BusinessException(C.R("导入的数据为空"));
                }
                // Only the first uploaded file is read; any others are ignored.
                Aspose.Cells.Workbook workbook = new Aspose.Cells.Workbook(files.ToList()[0].OpenReadStream());
                // Checks every worksheet, not just the ones the template uses. A sheet whose
                // MaxDataRow is above 1000 rejects the whole file.
                if (workbook.Worksheets.Cast<Aspose.Cells.Worksheet>().Any(worksheet => worksheet.Cells.MaxDataRow > 1000))
                {
                    throw new BusinessException(string.Format(C.R("导入的数据不能超过{0}条记录,请修改配置"), 1000));
                }
                Dictionary<string, string> dicpk = new Dictionary<string, string>();
                Dictionary<string, string> dicKeyfield = new Dictionary<string, string>();
                List<object> entityList = new List<object>();
                Dictionary<string, string> dicError = new Dictionary<string, string>();
                Dictionary<string, string> dicPropertyName = new Dictionary<string, string>();
                List<TemplateSetDetail> templateSetDetailList = templateSet.TemplateSetDetailList.Where(s => s.SYS_MODULE_VALUE != templateSet.SYS_MODULE_VALUE).ToList();
                for (int i = 0; i < templateSet.TemplateSetDetailList.Count; i++)
                {
                    // A column is a key field only if it is flagged "Y" and belongs to the master
                    // module; ContainsKey skips repeated field names.
                    if (((templateSet.TemplateSetDetailList[i].IS_KEY_FIELD == "Y") && (templateSet.SYS_MODULE_VALUE == templateSet.TemplateSetDetailList[i].SYS_MODULE_VALUE)) && !dicKeyfield.ContainsKey(templateSet.TemplateSetDetailList[i].FIELD_NAME))
                    {
                        dicKeyfield.Add(templateSet.TemplateSetDetailList[i].FIELD_NAME, templateSet.TemplateSetDetailList[i].FIELD_NAME);
                    }
                }
                var masterFields = (from s in templateSet.TemplateSetDetailList
                             where s.SYS_MODULE_VALUE == templateSet.SYS_MODULE_VALUE
                             select new { s.GUID, s.FIELD_NAME }).ToList();
                // Maps each master field name to its resource name. Dictionary.Add throws on a
                // repeated FIELD_NAME here, and the general catch wraps that error.
                for (int i = 0; i < masterFields.Count; i++)
                {
                    dicPropertyName.Add(masterFields[i].FIELD_NAME, CacheResources.GetResourceName(masterFields[i].FIELD_NAME, true));
                }
                // The import needs at least one primary key or key field, because rows are
                // deduplicated and children matched on that key.
                if ((dicpk.Count <= 0) && (dicKeyfield.Count <= 0))
                {
                    throw new BusinessException(C.R("导入模板有误,请设置主键或关键字段"));
                }
                PropertyInfo[] listPropertyInfo = ReflectionTool.GetPropertyInfosFromCache(type);
                // The sheet name comes from the first detail row's IMPORT_SHEET_NAME. When that is
                // empty, it falls back to the resource name of the entity type's full name.
                string sheetName = string.IsNullOrEmpty(templateSet.TemplateSetDetailList[0].IMPORT_SHEET_NAME) ? CacheResources.GetResourceName(type.FullName, true) : templateSet.TemplateSetDetailList[0].IMPORT_SHEET_NAME;
                Aspose.Cells.Worksheet worksheet = workbook.Worksheets[sheetName];
                if (worksheet == null)
                {
                    throw new BusinessException(string.Format(C.R("选中Excel文件中，不存在{0}工作簿,请检查导入文件模板是否正确"), sheetName));
                }
                List<object> tempList = new List<object>();
                // Hands the master sheet, the column map and the key dictionaries to
                // SetDataByWorkSheetTemplate. Its entries in tempList are deduplicated below.
                SetDataByWorkSheetTemplate(tempList, dicError, type, worksheet, dicPropertyName, "", type, dicPropertyName, dicKeyfield, dicpk, templateSet);
                List<string> keyList = new List<string>();
                if (tempList.Count > 0)
                {
                    // The first row with a given key wins, and later rows with the same key are
                    // dropped without an error. A row whose key list comes back empty uses "" as
                    // its key, so only one such row is kept.
                    for (int i = 0; i < tempList.Count; i++)
                    {
                        if (dicpk.Count > 0)
                        {
                            List<string> pkList = this.GetPrimaryKeyListBySetting(tempList[i], type, "STRING", dicpk);
                            string primaryKey = pkList.Count > 0 ? pkList[0] : "";
                            if (!keyList.Contains(primaryKey))
                            {
                                entityList.Add(tempList[i]);
                                keyList.Add(primaryKey);
                                continue;
                            }
                        }
                        else
                        {
                            List<string> keyFieldList = this.GetKeyListBySetting(tempList[i], type, "STRING", dicKeyfield);
                            string key = keyFieldList.Count > 0 ? keyFieldList[0] : "";
                            if (!keyList.Contains(key))
                            {
                                entityList.Add(tempList[i]);
                                keyList.Add(key);
                            }
                        }
                    }
                    // Checks only the detail rows whose module value, before the first comma,
                    // equals the entity type's FullName.
                    this.CheckImportDataByTemplate(entityList, templateSet.TemplateSetDetailList.Where(s => s.SYS_MODULE_VALUE.Split(',')[0] == type.FullName).ToList(), type);
                }
                // Child processing needs more than one child detail row.
                if (templateSetDetailList.Count > 1)
                {
                    foreach (PropertyInfo pi in (from s in type.GetProperties()
                                                 where s.PropertyType.IsGenericType
                                                 select s).ToList())
                    {
                        // Takes the element type name from the closed generic name. For example,
                        // "System.Collections.Generic.List`1[[Ns.Line, Asm, ...]]" is cut at the
                        // first comma to "System.Collections.Generic.List`1[[Ns.Line", and the
                        // text after "[[" is "Ns.Line".
                        string childFullName = pi.PropertyType.FullName.Split(',')[0].Split(new string[] { "[[" }, StringSplitOptions.None)[1];
                        templateSetDetailList = (from s in templateSet.TemplateSetDetailList
                                                 where s.SYS_MODULE_VALUE != templateSet.SYS_MODULE_VALUE
                                                 where s.SYS_MODULE_VALUE.Split(',')[0] == childFullName
                                                 select s).ToList();
                        if (templateSetDetailList.Count == 0) continue;
                        // The child type and sheet come from the first matching detail row.
                        // SYS_MODULE_VALUE is passed whole to Type.GetType, while elsewhere only
                        // the part before the first comma is compared.
                        Type child_type = Type.GetType(templateSetDetailList[0].SYS_MODULE_VALUE);
                        Aspose.Cells.Worksheet child_worksheet = workbook.Worksheets[templateSetDetailList[0].IMPORT_SHEET_NAME];
                        PropertyInfo[] list_child_PropertyInfo = ReflectionTool.GetPropertyInfosFromCache(child_type);
                        Dictionary<string, string> dicChildPropertyName = new Dictionary<string, string>();
                        templateSetDetailList = (from s in templateSetDetailList
                                                 where s.SYS_MODULE_VALUE.Split(',')[0] == child_type.FullName
                                                 select s).ToList();
                        for (int j = 0; j < templateSetDetailList.Count; j++)
                        {
                            if (!dicChildPropertyName.ContainsKey(templateSetDetailList[j].FIELD_NAME))
                            {
                                dicChildPropertyName.Add(templateSetDetailList[j].FIELD_NAME, CacheResources.GetResourceName(templateSetDetailList[j].FIELD_NAME, true));
                            }
                        }
                        // Each master key must be either a child template column or a property of
                        // the child type. Otherwise the child rows could not be linked to a master
                        // row, and the import is rejected.
                        bool blKey = true;
                        foreach (KeyValuePair<string, string> dicPrimaryKeyItem in dicpk)
                        {
                            if (!dicChildPropertyName.ContainsKey(dicPrimaryKeyItem.Key) && (list_child_PropertyInfo.FirstOrDefault(f => f.Name == dicPrimaryKeyItem.Key) == null))
                            {
                                dicChildPropertyName.Add(dicPrimaryKeyItem.Key, dicPrimaryKeyItem.Value);
                                blKey = false;
                            }
                        }
                        foreach (KeyValuePair<string, string> dicKeyItem in dicKeyfield)
                        {
                            if (!dicChildPropertyName.ContainsKey(dicKeyItem.Key) && (list_child_PropertyInfo.FirstOrDefault(f => f.Name == dicKeyItem.Key) == null))
                            {
                                dicChildPropertyName.Add(dicKeyItem.Key, dicKeyItem.Value);
                                blKey = false;
                            }
                        }
                        if (!blKey)
                        {
                            throw new BusinessException(C.R("导入模板有误,明细无法匹配到主键或关键字段"));
                        }
                        if (pi.PropertyType.IsGenericType)
                        {
                            Type listType = typeof(List<>);
                            Type[] typeArgs = new Type[] { child_type };
                            Type child_listType = listType.MakeGenericType(typeArgs);
                            IList child_List = Activator.CreateInstance(child_listType) as IList;
                            // A missing child sheet is skipped without an error. The sheet is read
                            // only when MaxDataRow is above 0, that is, when it has rows past the
                            // first.
                            if ((child_worksheet != null) && ((child_List != null) && (child_worksheet.Cells.MaxDataRow > 0)))
                            {
                                this.SetDataByWorkSheetTemplate(child_List, dicError, child_type, child_worksheet, dicChildPropertyName, "", type, dicChildPropertyName, dicKeyfield, dicpk, templateSet);
                                this.CheckImportDataByTemplate(child_List, templateSetDetailList, child_type);
                                child_type.GetProperties().First(a => ReflectionTool.GetCustomAttributeEx<PrimaryKeyAttribute>(a, "PrimaryKeyAttribute") != null);
                                // Groups child rows by the same key used for the master rows. Each
                                // key gets its own typed List of the child type, so it can be
                                // assigned directly to the master's list property.
                                Dictionary<string, IList> dicChildPKList = new Dictionary<string, IList>();
                                foreach (object childModel in child_List)
                                {
                                    if (dicpk.Count > 0)
                                    {
                                        string primaryKey = this.GetPrimaryKeyListBySetting(childModel, child_type, "STRING", dicpk)[0];
                                        if (!dicChildPKList.ContainsKey(primaryKey))
                                        {
                                            IList keyChildModels = Activator.CreateInstance(child_listType) as IList;
                                            keyChildModels.Add(childModel);
                                            dicChildPKList.Add(primaryKey, keyChildModels);
                                        }
                                        else
                                        {
                                            dicChildPKList[primaryKey].Add(childModel);
                                        }
                                    }
                                    else
                                    {
                                        string key = this.GetKeyListBySetting(childModel, child_type, "STRING", dicKeyfield)[0];
                                        if (!dicChildPKList.ContainsKey(key))
                                        {
                                            IList keyChildModels = Activator.CreateInstance(child_listType) as IList;
                                            keyChildModels.Add(childModel);
                                            dicChildPKList.Add(key, keyChildModels);
                                        }
                                        else
                                        {
                                            dicChildPKList[key].Add(childModel);
                                        }
                                    }
                                }
                                // Gives each master entity the child group with its key, then
                                // removes that group. Whatever is left afterwards has no master
                                // row.
                                foreach (object entity in entityList)
                                {
                                    if (dicpk.Count > 0)
                                    {
                                        string key = this.GetPrimaryKeyListBySetting(entity, type, "STRING", dicpk)[0];
                                        if (dicChildPKList.ContainsKey(key))
                                        {
                                            pi.SetValue(entity, dicChildPKList[key]);
                                            dicChildPKList.Remove(key);
                                        }
                                    }
                                    else
                                    {
                                        string key = this.GetKeyListBySetting(entity, type, "STRING", dicKeyfield)[0];
                                        if (dicChildPKList.ContainsKey(key))
                                        {
                                            pi.SetValue(entity, dicChildPKList[key]);
                                            dicChildPKList.Remove(key);
                                        }
                                    }
                                }
                                // Leftover child keys are orphans and fail the import. The joined
                                // key text is cut to 50 characters plus "...", so a 60-character
                                // list shows only its first 50.
                                if (dicChildPKList.Count > 0)
                                {
                                    string lstChildPK = string.Join(",", dicChildPKList.Keys.ToList());
                                    if (lstChildPK.Length > 50)
                                    {
                                        lstChildPK = lstChildPK.Substring(0, 50) + "...";
                                    }
                                    throw new BusinessException(string.Format("{0}[{1}][{2}]{3}", C.R("Sheet"), templateSetDetailList[0].IMPORT_SHEET_NAME, lstChildPK, C.R("无对应主数据,请删除此数据")));
                                }
                            }
                        }
                    }
                }
                // Every imported master entity is marked active with "Y", trying both the
                // IS_ACTIVE and the IsActive property names.
                foreach (object obj in entityList)
                {
                    BaseService.CheckAndSetPropertyValue(obj, "IS_ACTIVE", "Y", true);
                    BaseService.CheckAndSetPropertyValue(obj, "IsActive", "Y", true);
                }
                this.SaveImportDataToSession(entityList, dicError, typeName);
            }
            catch (BusinessException bizEx)
            {
                // Business errors pass through unchanged. Any other exception is logged and
                // rewrapped with the original message, so callers only ever see BusinessException.
                throw bizEx;
            }
            catch (Exception exp)
            {
                LogEx.LogError(exp);
                throw new BusinessException(C.R("导入错误,读取文件信息失败:") + exp.Message);
            }
            string action = "";
            // ProgressGuid is added first, so a query parameter of the same name cannot replace
            // it.
            RouteValueDictionary routeValues = new RouteValueDictionary { { "ProgressGuid", guid } };
            if (businessAction.Contains("?"))
            {
                action = businessAction.Split('?')[0];
                string query = businessAction.Split('?')[1];
                if (!string.IsNullOrEmpty(query))
                {
                    // Splits on both '&' and '=' and reads the parts as name/value pairs. For
                    // example, "mode=a&x=1" gives ["mode","a","x","1"], which adds mode=a and x=1.
                    // An odd count, such as "a=1&b", ignores the whole query. Only the text
                    // between the first and second '?' is used.
                    string[] array = query.Split('&', '=');
                    if (array.Length % 2 == 0)
                    {
                        for (int i = 0; i < array.Length / 2; i++)
                        {
                            if (!routeValues.ContainsKey(array[i * 2]))
                            {
                                routeValues.Add(array[i * 2], array[i * 2 + 1]);
                            }
                        }
                    }
                }
            }
            else
            {
                action = businessAction;
            }
            return this.InternalRedirectToAction(action, routeValues);
        }
        /// <summary>
        /// "Order/Import" redirects to action Import on controller Order. Any other shape, with no
        /// slash or more than one, is passed whole as an action on the current controller.
        /// </summary>
        private ActionResult InternalRedirectToAction(string action, RouteValueDictionary route)
        {
            string[] param = action.Split("/");
            if (param.Length == 2)
            {
                string actionName = param[1];
                string controller = param[0];
                return base.RedirectToAction(actionName, controller, route);
            }
            return base.RedirectToAction(action, route);
        }
        /// <summary>
        /// Overwrites the data, the error map and the type name in ImportContext.Instance.
        /// GetImportData, GetErrorData and CheckImportDataNotNull read these values back.
        /// </summary>
        private void SaveImportDataToSession(object models, Dictionary<string, string> errors, string typeName)
        {
            ImportContext importContext = ImportContext.Instance;
            importContext.ImportData = models;
            importContext.ErrorData = errors;
            importContext.ImportDataTypeName = typeName;

        }
        /// <summary>
        /// Returns null when no user is logged in or nothing is cached under the key. Otherwise it
        /// returns the settings for importType, ordered by ImportTypeSeqNo and then ImportSeqNo.
        /// </summary>
        public List<QtImportSetting> GetImportSetting(string importType)
        {
            List<QtImportSetting> retList = null;
            if (UserContext.IsLogin())
            {
                DTO_LOGIN_USER_INFO lUser = UserContext.GetLoginUser();
                DTO_WMS_WAREHOUSE_INFO wh = SessionEx.NewInstanceEachCall.GetSession<DTO_WMS_WAREHOUSE_INFO>("WmsWareHouses");
                // A warehouse stored in the session takes priority over the login user's WHID.
                var whid = wh != null ? wh.WH_GID : lUser.WHID;
                // The cache key is TTID and the warehouse ID joined with the literal
                // "QtImportSetting", so each tenant and warehouse pair has its own settings list.
                string settingKey = lUser.TTID + whid + "QtImportSetting";
                List<QtImportSetting> cachedSettings = CacheManager.GetCache().Get<List<QtImportSetting>>(settingKey);
                if (cachedSettings != null)
                {
                    retList = cachedSettings.Where(s => s.ImportType == importType).OrderBy(s => s.ImportTypeSeqNo).ThenBy(s => s.ImportSeqNo).ToList();
                }
            }
            return retList;
        }
        #region private Method

        private void CheckImportDataBySetting(IList models, List<QtImportSetting> qtImportSettingList, Type type)
        {
            // Matches settings by ImportSubType against the type's short Name, not its FullName.
            List<QtImportSetting> qtImportSetting = qtImportSettingList.Where(s => s.ImportSubType == type.Name).OrderBy(s => s.ImportTypeSeqNo).ThenBy(s => s.ImportSeqNo).ToList(); ;
            {
                if (qtImportSetting != null && qtImportSetting.Count > 0)
                {
                    foreach (object item in models)
                    {
                        for (int i = 0; i < qtImportSetting.Count; i++)
                        {
                            // First() throws if the model type has no property named
                            // ImportFieldID, and that stops the check.
                            IEnumerable<PropertyInfo> currentModelsPropertyInfoList = type.GetProperties().Where(pi => pi.Name == qtImportSetting[i].ImportFieldID);
                            object v = currentModelsPropertyInfoList.First().GetValue(item, null);
                            // A null or empty value takes the setting's default when one exists.
                            // With no default, a value marked must-input throws. The default is
                            // assigned as a string, so the property must accept a string.
                            if (v == null || String.IsNullOrEmpty(v.ToString()))
                            {
                                if (String.IsNullOrEmpty(qtImportSetting[i].ImportDefaultValue))
                                {
                                    if (qtImportSetting[i].IsImportMust == "Y")
                                    {
                                        throw new BusinessException(string.Format(C.R("导入模板列:{0}值不能为空(模板定义必输)"), qtImportSetting[i].ImportFieldName));
                                    }
                                }
                                else
                                {
                                    currentModelsPropertyInfoList.First().SetValue(item, qtImportSetting[i].ImportDefaultValue);
                                }
                            }

                        }
                    }
                }
            }
        }
        /// <summary>
        /// Same rules as CheckImportDataBySetting, but driven by the template rows. Properties are
        /// matched by FIELD_NAME, defaults come from IMPORT_DEFAULT_VALUE, and IS_MUST_INPUT == "Y"
        /// makes a field mandatory. A null or empty row list does nothing.
        /// </summary>
        private void CheckImportDataByTemplate(IList models, List<TemplateSetDetail> templateSetDetailList, Type type)
        {
            if (templateSetDetailList != null && templateSetDetailList.Count > 0)
            {
                foreach (object item in models)
                {
                    for (int i = 0; i < templateSetDetailList.Count; i++)
                    {
                        IEnumerable<PropertyInfo> currentModelsPropertyInfoList = type.GetProperties().Where(pi => pi.Name == templateSetDetailList[i].FIELD_NAME);
                        object v = currentModelsPropertyInfoList.First().GetValue(item, null);
                        if (v == null || String.IsNullOrEmpty(v.ToString()))
                        {
                            if (String.IsNullOrEmpty(templateSetDetailList[i].IMPORT_DEFAULT_VALUE))
                            {
                                if (templateSetDetailList[i].IS_MUST_INPUT == "Y")
                                {
                                    throw new BusinessException(string.Format(C.R("导入模板列:{0}值不能为空(模板定义必输)"), templateSetDetailList[i].FIELD_NAME));
                                }
                            }
                            else
                            {
                                currentModelsPropertyInfoList.First().SetValue(item, templateSetDetailList[i].IMPORT_DEFAULT_VALUE);
                            }
                        }

                    }
                }
            }
        }
        /// <summary>
        /// Returns normally when ImportContext holds data and throws a BusinessException when it is
        /// null. Call it before GetImportData, which does not check for null itself.
        /// </summary>
        public void CheckImportDataNotNull()
        {
            if (ImportContext.Instance.ImportData != null)
            {
                return;
            }
            throw new BusinessException(C.R("没有获取到有效数据"));
        }
        /// <summary>
        /// Reads the stored data as JSON text and deserializes it into a List of the stored type
        /// name. When that type is not T, each item is cast to T and throws if the types are
        /// incompatible. Blank text returns null.
        /// </summary>
        public List<T> GetImportData<T>()
        {
            string importJson = ImportContext.Instance.ImportData.ToString();
            if (!String.IsNullOrWhiteSpace(importJson))
            {
                Type importType = Type.GetType(GetTypeName());
                Type listType = typeof(List<>);
                Type constructedListType = listType.MakeGenericType(importType);
                object items = JsonEx.JsonConvert.IgnoreDataContractDeserialize(importJson, constructedListType);
                if (importType == typeof(T))
                {
                    return items as List<T>;
                }
                else
                {
                    List<T> list = new List<T>();
                    foreach (object item in items as IList)
                    {
                        list.Add((T)item);
                    }
                    return list;
                }
            }
            return null;
        }
        private string GetTypeName()
        {
            return ImportContext.Instance.ImportDataTypeName;
        }

        /// <summary>
        /// Returns "" instead of null when no template ID is in the session.
        /// </summary>
        public string GetImportTemplateID()
        {
            string importTemplateID = SessionEx.NewInstanceEachCall.GetSession<string>("ImportTemplateID");
            if (importTemplateID == null)
                return "";
            else
                return importTemplateID;
        }
        public void SetImportTemplateID(string templateID)
        {
            SessionEx.NewInstanceEachCall.SetSession<string>("ImportTemplateID", templateID);
        }
        public Dictionary<string, string> WMSdicKeyfield
        {
            get
            {
                return SessionEx.NewInstanceEachCall.GetSession<Dictionary<string, string>>("WMSdicKeyfield");
            }
            // Null or empty maps are ignored, so the previous session value stays in place.
            set
            {
                if (value != null && value.Count > 0)
                {
                    SessionEx.NewInstanceEachCall.SetSession<Dictionary<string, string>>("WMSdicKeyfield", value);
                }
            }
        }
        public Dictionary<string, string> WMSdicPrimaryfield
        {
            get
            {
                return SessionEx.NewInstanceEachCall.GetSession<Dictionary<string, string>>("WMSdicPrimaryfield");
            }
            // Only null is ignored here, so an empty map replaces the stored one.
            set
            {
                if (value != null)
                {
                    SessionEx.NewInstanceEachCall.SetSession<Dictionary<string, string>>("WMSdicPrimaryfield", value);
                }
            }
        }
        public Dictionary<string, string> GetErrorData()
        {
            return ImportContext.Instance.ErrorData;
        }
        /// <summary>
        /// Joins the values of every [PrimaryKey] property with commas; for example "SO1" and "2"
        /// give "SO1,2". A null object or a type with no primary key returns "". An empty key value
        /// throws.
        /// </summary>
        public string GetPrimaryKeyByModels(object obj, Type type)
        {
            List<String> retList = new List<string>();
            if (obj != null)
            {
                if (type.GetProperties().Any(a => ReflectionTool.GetCustomAttributeEx<PrimaryKeyAttribute>(a, "PrimaryKeyAttribute") != null))
                {
                    foreach (PropertyInfo pkProperty in type.GetProperties().Where(a => ReflectionTool.GetCustomAttributeEx<PrimaryKeyAttribute>(a, "PrimaryKeyAttribute") != null))
                    {
                        if (pkProperty.GetValue(obj) == null || pkProperty.GetValue(obj).ToString() == "")
                        {
                            throw new BusinessException(C.R("工作簿中存在主键为空的行，请检查"));
                        }
                        retList.Add(pkProperty.GetValue(obj).ToString());
                    }
                }
            }
            return string.Join(",", retList);
        }
        #endregion
    }

}
