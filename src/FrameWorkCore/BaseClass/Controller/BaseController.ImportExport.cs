/*
 * Adds the spreadsheet import and export actions to the shared MVC base controller, using
 * Aspose.Cells workbooks held in memory streams. Templates are built in one of three ways: from
 * the model's properties, from a customised template set, or from stored import settings. Stored
 * settings can carry a template ID appended to the type name after a '|'. Exports resolve a save
 * format, file suffix and content type from the user's cached Excel preference, then return the
 * stream bytes as a file download. Imports parse the parent sheet and any child-collection sheets,
 * attach child rows to parents by primary key, save the result to the session and redirect to a
 * business action with the progress GUID.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Quantum.Framework;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.FrameWorkCore.BaseClass.Service;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.FileEx;
using Quantum.FrameWorkCore.FileEx.QuantumFile;
using Quantum.FrameWorkCore.Log;
using Quantum.FrameWorkCore.Reflection;
using Quantum.FrameWorkCore.UserSession;
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using Aspose.Cells;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Quantum.FrameWorkCore.CommonModels;
using System.Data;

namespace Quantum.FrameWorkCore.BaseClass.Controller
{
    public partial class BaseController : Microsoft.AspNetCore.Mvc.Controller
	{
        #region 导入导出相关


        /// <summary>
        /// 下载空白Excel模板(根据类的定义生成)
        /// </summary>
        /// <param name="typeName"></param>
        /// <returns></returns>
        public ActionResult DownloadImportTemplateFromResource(string typeName)
        {
            // Type.GetType returns null for a name it cannot resolve, so an unknown typeName fails
            // here with a NullReferenceException before any workbook is built.
            string fileName = CacheResources.GetResourceName(Type.GetType(typeName).FullName) + CacheResources.GetResourceName("导入模板") + ".xls";
          
            using (MemoryStream ms = new MemoryStream())
            {
                // OperExcel fills the stream with the blank template, and ToArray copies its bytes
                // so the FileContentResult stays valid after the using block disposes the stream.
                OperExcel.WriteImportExcelByType(Type.GetType(typeName), ms);
                return File(ms.ToArray(), "application/octet-stream", fileName); //FileContentResult
            }
        }

        /// <summary>
        /// 下载空白Excel模板(根据自行定制的模板生成)
        /// </summary>
        /// <param name="typeName"></param>
        /// <param name="templateSet"></param>
        /// <returns></returns>
        public ActionResult DownloadImportTemplateFromTemplate(string typeName, TemplateSet templateSet)
        {
            string fileName = CacheResources.GetResourceName(Type.GetType(typeName).FullName) + CacheResources.GetResourceName("导入模板") + ".xls";

            using (MemoryStream ms = new MemoryStream())
            {
                // Passes both the resolved Type and the raw typeName string along with the chosen
                // template set; the download name is built exactly as in the resource-based
                // variant.
                OperExcel.WriteImportExcelByTemplate(Type.GetType(typeName), typeName, ms, templateSet);
                return File(ms.ToArray(), "application/octet-stream", fileName); //FileContentResult
            }
        }
        public ActionResult DownloadImportTemplateFromSetting(string typeName)
        {
            string templateID = string.Empty;

            // typeName may arrive as "Namespace.Type|templateID", for example "Demo.Order|T01",
            // which splits into type "Demo.Order" and template "T01".
            if (typeName.Contains("|"))
            {
                string[] arry = typeName.Split('|');
                typeName = arry[0];
                templateID = arry[1];
            }

            Type type = Type.GetType(typeName);

            // Settings are looked up by the short class name (type.Name), not the full name.
            var settings = GetImportSetting(type.Name);

            if (settings == null || settings.Count == 0)
            {
                // With no stored settings, falls back to the property-driven template, passing the
                // type name with any '|' suffix already removed.
                return this.DownloadImportTemplateFromResource(typeName);
            }
            // Keeps only settings whose ImportTemplateID equals the extracted ID; if none match,
            // the request fails with a translated exception.
            settings = settings.Where(q => q.ImportTemplateID == templateID).ToList();
            if (settings == null || settings.Count == 0)
            {
                throw new Exception(C.R("模板不存在或未启用"));
            }
            // The first remaining setting supplies the download name, translated through C.R and
            // given an ".xls" extension; without one, the name is built from the type's resource
            // name plus the translated "import template" text.
            string fileName = settings[0].ImportFileName;
            if (!String.IsNullOrEmpty(fileName))
            {
                fileName = C.R(fileName);
                fileName += ".xls";
            }
            else
            {
                fileName = CacheResources.GetResourceName(type.FullName) + C.R("导入模板") + ".xls";
            }

            using (MemoryStream ms = new MemoryStream())
            {
                OperExcel.WriteImportExcelBySetting( Type.GetType(typeName), typeName,ms, settings);

                return this.File(ms.ToArray(), "application/octet-stream", fileName); //FileContentResult
            }
        }


        /// <summary>
        /// 下载出错文件
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="typeName"></param>
        /// <returns></returns>
        public ActionResult DownloadErrorImport(string fileName, string typeName)
        {
            Type type = Type.GetType(typeName);
            //生成文件名
            string systemFileName = CacheResources.GetResourceName(type.FullName) + C.R("导入") + "_" + C.R("出错数据") + ".xls";
            // The default error-file name is replaced by the first matching setting's
            // ImportFileName, narrowed to the current import template when GetImportTemplateID
            // returns a value.
            var settings = GetImportSetting(type.Name);
            if(!String.IsNullOrEmpty(GetImportTemplateID()))
            {
                settings = settings.Where(q => q.ImportTemplateID == GetImportTemplateID()).ToList();
            }

            if (settings != null&&settings.Count>0)
            {
                systemFileName = settings[0].ImportFileName + "_" + C.R("出错数据") + ".xls";
            }


            // fileName identifies the stored error file, and systemFileName is only the name the
            // browser saves it under.
            return DownloadByFileName(fileName, systemFileName);
        }

        /// <summary>
        /// 根据文件名下载文件
        /// </summary>
        /// <param name="srouceFileName"></param>
        /// <param name="downloadFileName"></param>
        /// <returns></returns>
        public ActionResult DownloadByFileName(string srouceFileName, string downloadFileName)
        {
            //根据文件名获取文件内容
            byte[] result = QuantumFtp.StaticDownLoadBytes(FtpInfo.GetDefault(), Path.GetFileName(srouceFileName));
            // Path.GetFileName drops any directory part, so "/upload/err_01.xls" becomes
            // "err_01.xls" before it is requested from the default FTP location.
            return File(result, "application/octet-stream", downloadFileName);     //FileContentResult
        }

        /// <summary>
        /// 导出多个Sheet页内容
        /// </summary>
        /// <param name="value"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        protected ActionResult ExportExcelWithAspose(Dictionary<Type, List<Object>> value, String fileName)
        {
            try
            {
               

                // Format, suffix and content type all come from getExcelFormat, and the extension
                // of the given name is replaced with that suffix, so "Orders.xls" becomes
                // "Orders.csv" when the user prefers CSV.
                var (saveFormat, suffix, contentType) = getExcelFormat();
                using (MemoryStream ms = ExportExcelWithAspose(value, saveFormat))
                {
                    return File(ms.ToArray(), contentType, Path.ChangeExtension(fileName, suffix));
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and rethrown with a translated prefix, which loses the
                // original exception type.
                LogEx.LogError(ex);
                throw new Exception(C.R("导出数据错误:") + ex.Message);
            }
        }

        /// <summary>
        /// 导出多个Sheet页内容
        /// </summary>
        /// <param name="value"></param>
        /// <param name="saveFormat"></param>
        /// <returns></returns>
        protected MemoryStream ExportExcelWithAspose(Dictionary<Type, List<Object>> value, SaveFormat saveFormat)
        {
            
       
            // The stream is returned open, so the caller owns it and must dispose it; only the
            // workbook is disposed here.
            MemoryStream ms = new MemoryStream();
            using (Workbook workbook = new Aspose.Cells.Workbook())
            {
                 
                //清空默认生成Sheet1的页
                workbook.Worksheets.Clear();

                // Each dictionary entry's type and object list is passed to OperExcel against the
                // same workbook before a single Save writes everything into the stream.
                foreach (var temp in value)
                {
                    OperExcel.WriteExportExcelByType(workbook, temp.Key, temp.Value, ms, null, saveFormat);
                }

                workbook.Save(ms, saveFormat);
                return ms;
            }
        }

        /// <summary>
        /// 导出文件(用于数据太大，反射失败)        
        /// </summary>
        /// <param name="list">返回数据</param>
        /// <param name="fileName">导出文件名</param>
        /// <param name="dt">追加的线性表</param>
        /// <returns></returns>
        protected ActionResult ExportExcelWithAspose<T>(List<T> list, string fileName, DataTable dt = null, string typeName = null)
        {
            try
            {
                // This format is used for the response content type and suffix, while the inner
                // overload may pick its own save format from the cached preference.
                var (saveFormat, suffix, contentType) = getExcelFormat();

       
                using (MemoryStream ms = ExportExcelWithAspose<T>(list, fileName, out String filedName, dt, typeName,saveFormat))
                {
                    // The inner overload reports the final name through filedName, and its
                    // extension is forced to the suffix from getExcelFormat.
                    return File(ms.ToArray(), contentType, Path.ChangeExtension(filedName, suffix));
                }

            }
            catch (Exception ex)
            {
                throw new Exception(C.R("导出数据错误:") + ex.Message);
            }
        }

        /// <summary>
        /// 导出文件(用于数据太大，反射失败)
        /// </summary>
        /// <param name="list"></param>
        /// <param name="fileName"></param>
        /// <param name="dt"></param>
        /// <returns></returns>
        protected MemoryStream ExportExcelWithAspose<T>(List<T> list, string fileName, out String filedName, DataTable dt = null, string typeName = null, SaveFormat saveFormat = SaveFormat.Xlsx)
        {
            string excelFormat = string.Empty;
            // The format preference is read through UserContext by tenant and user ID, and only
            // for a logged-in user.
            if (UserContext.IsLogin() == true)
            {
                DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();
                 
                excelFormat = ExcelFormatCache.GetExcelFormatCache(user.TTID, user.UserID);
            }
            if (!String.IsNullOrEmpty(excelFormat))
            {
                // "2003" selects Excel 97-2003 and "csv" (any case) keeps the saveFormat passed
                // in; any other non-empty value switches to Xlsx.
                if (excelFormat == "2003")
                    saveFormat = SaveFormat.Excel97To2003;
                else if (!excelFormat.Equals("csv", StringComparison.OrdinalIgnoreCase))
                    saveFormat = SaveFormat.Xlsx;
            }
            // Any non-empty preference other than "2003" yields ".xlsx", including "csv", and an
            // empty preference yields ".xls".
            string suffix = !String.IsNullOrEmpty(excelFormat) ? (excelFormat == "2003" ? ".xls" : ".xlsx") : ".xls";//若果在进入系统时没有加载Excel格式，那么采用默认的.xls格式
            filedName = string.Empty;
            MemoryStream ms = new MemoryStream();
            if (!String.IsNullOrEmpty(typeName))
            {
                //typeName 可以是type的全名，或者是 type的全名|模板ID
                String templateID = "";
                if (typeName.Contains("|"))
                {
                    string[] arry = typeName.Split('|');
                    typeName = arry[0];
                    templateID = arry[1];
                }
                // Settings are fetched with the type-name string after the '|' split, then
                // narrowed to those whose ImportOperation is "Export".
                var settings = GetImportSetting(typeName);
                settings = settings.Where(q => q.ImportOperation.Equals("Export")).ToList();
                if (settings.Count == 0)
                {
                    // With no export settings, the property-driven writer is used, and it may fill
                    // filedName through the ref parameter.
                    OperExcel.WriteExportExcelByType(list, ms, ref filedName, dt, saveFormat);
                }
                else
                {
                    if (!String.IsNullOrEmpty(templateID))
                    {
                        settings = settings.Where(q => q.ImportTemplateID == templateID).ToList();
                    }
                    // A missing or non-positive limit defaults to 1000 on the setting object
                    // itself; for example, a limit of 0 with 1500 rows raises the
                    // BusinessException below.
                    settings[0].ImportMaxCount = settings[0].ImportMaxCount <= 0 ? 1000 : settings[0].ImportMaxCount;
                    if (list.Count > settings[0].ImportMaxCount)
                    {
                        throw new BusinessException(string.Format(C.R("导出的数据不能超过{0}条记录,请检查配置"), settings[0].ImportMaxCount));
                    }
                    OperExcel.WriteExportExcelBySetting(list, ms, settings, dt, saveFormat);
                    //重新设置文件名
                    fileName = C.R(settings[0].ImportFileName) + suffix;
                }
            }
            else
            {
                OperExcel.WriteExportExcelByType(list, ms, ref filedName, dt, saveFormat);
            }

 
            // When no writer produced a name, fileName is used as is; otherwise fileName, not
            // filedName, has its extension changed to suffix.
            filedName = String.IsNullOrEmpty(filedName) ? fileName : Path.ChangeExtension(fileName, suffix);

            return ms;
        }

        protected (SaveFormat,String,String) getExcelFormat()
        {
            String excelFormat = string.Empty;


       


            // The preference is only read for an authenticated app user, so anonymous calls fall
            // through to the default.
            if (WorkContext.IsAppUserAuthenticated())
            {  

                excelFormat = ExcelFormatCache.GetExcelFormatCache(WorkContext.Tenant.Ttid, WorkContext.Identity.UserId);
            }

            if (excelFormat == null)
                excelFormat = string.Empty;

            // Keys are matched after lowercasing, so "CSV" resolves to the csv entry.
            excelFormat = excelFormat.ToLower();

            var formats = new Dictionary<String, dynamic>()
            {
                {"2003", new { SaveFormat=SaveFormat.Excel97To2003,Suffix=".xls", ContentType= "application/vnd.ms-excel" } },
                {"2007",  new { SaveFormat=SaveFormat.Xlsx,Suffix=".xlsx",  ContentType= "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet" } },
                {"csv",  new { SaveFormat=SaveFormat.CSV,Suffix=".csv", ContentType= "text/csv;charset=utf-8" } }

            };

            // Empty or unknown values default to "2007"; for example, a cached "xlsx" gives Xlsx,
            // ".xlsx" and the OpenXML content type.
            if (string.IsNullOrEmpty(excelFormat) || !formats.ContainsKey(excelFormat))
                excelFormat = "2007";

            var format = formats[excelFormat];

            return (format.SaveFormat,format.Suffix,format.ContentType);

        }
        #endregion


        /// <summary>
        /// 保存导入数据 从Excel到缓存，从缓存到文件，然后跳转到指定页面
        /// </summary>
        /// <param name="files">文件流</param>
        /// <param name="guid"></param>
        /// <param name="businessAction"></param>
        /// <param name="typeName"></param>
        /// <returns></returns>

        public ActionResult SaveImportData(IEnumerable<IFormFile> files, String guid, String businessAction,   String typeName)
        {
            // Any type name containing "SCM.WMS7.DTO" bypasses the template lookup and goes
            // straight to the setting-based import.
            if (typeName.Contains("SCM.WMS7.DTO"))
            {
                return this.SaveImportDataBySetting(files, guid, businessAction, typeName);
            }


            DTO_LOGIN_USER_INFO user = UserContext.GetLoginUser();//从COOKIL 里面获取登录信息


            // The template set is looked up by the configured SysID, the type name and the user's
            // domain, for the IMPORT operation.
            var templateSet = ImportAndExportCache.GetExportAndImportCache(StandardToolFactory.ToolInstanst.GetAppSetting("SysID"), typeName, user.DomainName, OperationType.IMPORT);

            // An absent template set, or one whose IS_ACTIVE is not "Y", falls back to parsing
            // driven by the model's properties.
            if (templateSet == null || templateSet.IS_ACTIVE != "Y")
            {
                return this.SaveImportDataByResource(files, guid, businessAction, typeName);
            }
            else
            {
                return this.SaveImportDataByTemplate(files, guid, businessAction, typeName, templateSet);
            }
        }

        /// <summary>
        /// 保存导入文件(根据模型自动生成解析模板)
        /// </summary>
        /// <param name="files">导入文件</param>
        /// <param name="guid">进度条ID</param>
        /// <param name="businessAction">导入成功回跳方法</param>
        /// <param name="typeName">模型类型(带命名空的类名称)</param>
        /// <returns></returns>
        public ActionResult SaveImportDataByResource(IEnumerable<IFormFile> files, String guid, String businessAction, String typeName)
        {

            List<Object> listObj = new List<object>();
            Dictionary<string, string> errors = new Dictionary<string, string>();
            try
            {
                Type type = Type.GetType(typeName);
                // Only the first uploaded file is read; further files are ignored.
                if (files == null || !files.Any())
                {
                    throw new BusinessException(C.R("导入的数据为空"));
                }

                // A ".csv" anywhere in the lowercased file name switches to CSV loading, and a
                // CSV's first worksheet is used in place of the named one.
                bool excelIsCSV = files.ToList()[0].FileName.ToLower().Contains(".csv");

                //获取数据集
                Workbook work;

                if (excelIsCSV)
                    work = new Workbook(files.ToList()[0].OpenReadStream(), new LoadOptions(LoadFormat.CSV));
                else
                    work = new Workbook(files.ToList()[0].OpenReadStream());

                // MaxDataRow is the zero-based index of the last row holding data, so any sheet
                // with more than a million rows aborts the import before parsing.
                if (work.Worksheets.Cast<Worksheet>().Any(worksheet => worksheet.Cells.MaxDataRow > 1000000))
                {
                    throw new BusinessException(string.Format(C.R("导入的数据不能超过{0}条记录"), 1000000));
                }
                var listPropertys = type.GetPropertyInfosFromCache();

                // dicResource maps the model's properties to their column resource names; the
                // type's full name is added mapped to the sheet name, which is why a column
                // sharing the sheet's name is rejected first.
                var dicResource = GetBloodAttributResource(listPropertys.ToList());
                string sheetName = CacheResources.GetResourceName(type.FullName);


                if (dicResource.ContainsValue(sheetName))
                {
                    throw new BusinessException(String.Format(C.R("列名{0}与sheet名称重复"),sheetName));
                }
                dicResource.Add(type.FullName, sheetName);


                Worksheet sheet;
                if (excelIsCSV)
                {
                    sheet = work.Worksheets[0];
                }
                else
                {
                    sheet = work.Worksheets[sheetName];
                }
                if (sheet == null)
                {
                    throw new BusinessException(String.Format(C.R("选中Excel文件中，不存在{0}工作簿,请检查导入文件模板是否正确！"), sheetName));
                }
                else
                {
                    SetDataByWorkSheet(listObj, errors, type, sheet, dicResource);
                }


                #region 处理外部主子表

                // Every generic property of the parent type is treated as a child collection whose
                // element type is its first generic argument.
                List<PropertyInfo> listChilds = type.GetProperties().Where(a => a.PropertyType.IsGenericType).ToList();
                // Distinct keeps ToDictionary from meeting the same child type twice when two
                // properties share an element type.
                var dicTypeTOSheet = listChilds.Select(propertyInfo => propertyInfo.PropertyType.GenericTypeArguments[0]).Distinct().ToDictionary(t => t, t => CacheResources.GetResourceName(t.FullName));

                //获取子表的数据，并与父表数据关联
                foreach (PropertyInfo childPropertyInfo in listChilds)
                {

                    //获取子表类型
                    Type childType = childPropertyInfo.PropertyType.GenericTypeArguments[0];
                    var listChildProperty = childType.GetPropertyInfosFromCache();

                    //获取子表的资源名
                    var childDicResource = GetBloodAttributResource(listChildProperty.ToList());


                    // A child sheet is located by the child type's resource name, and a missing
                    // sheet simply skips that child collection.
                    var sheetChild = work.Worksheets[dicTypeTOSheet[childType]];
                    if (sheetChild == null) continue;
                   
                   
                    //声明一个sheet的IList集合
                    Type generlistType = typeof(List<>);
                    Type[] arrayGenericType = new Type[] { childType };
                    Type genericListType = generlistType.MakeGenericType(arrayGenericType);
                    IList listChildModels = Activator.CreateInstance(genericListType) as IList;

                    // MaxDataRow of 0 or less means the sheet has at most a header row, so there
                    // are no child rows to read.
                    if (listChildModels == null || sheetChild.Cells.MaxDataRow <= 0) continue;
                    SetChildDataByWorkSheet(errors, childType, childDicResource, sheetChild, listChildModels);
                    
                    //获取子表的主键
                    var primarykeyProperty = childType.GetProperties().First(a => a.GetCustomAttributeEx<PrimaryKeyAttribute>("PrimaryKeyAttribute") != null);

                    //按照主键分组进行关联
                    var dicChildModels = new Dictionary<String, IList>();
                    // Child rows are grouped into typed lists keyed by their primary-key string,
                    // so rows "A", "A", "B" give two groups holding two rows and one row.
                    foreach (var childModels in listChildModels)
                    {
                        string primarykey = this.GetPrimaryKeyByModels(childModels, childType);
                        if (!dicChildModels.ContainsKey(primarykey))
                        {

                            Type keyListType = typeof(List<>);
                            Type[] keyListTypeArguments = new Type[] { childType };
                            Type keyListGenericType = keyListType.MakeGenericType(keyListTypeArguments);
                            IList keyChildModels = Activator.CreateInstance(keyListGenericType) as IList;
                            keyChildModels.Add(childModels);
                            dicChildModels.Add(primarykey, keyChildModels);
                        }
                        else
                        {
                            dicChildModels[primarykey].Add(childModels);
                        }
                    }

                    //将子表数据设置到主表
                    foreach (var model in listObj)
                    {
                        // Each parent takes the group with its key, and the group is removed, so a
                        // second parent with the same key receives nothing.
                        var primaryKey = GetPrimaryKeyByModels(model, type);
                        if (dicChildModels.ContainsKey(primaryKey))
                        {
                            childPropertyInfo.SetValue(model, dicChildModels[primaryKey]);
                            dicChildModels.Remove(primaryKey);
                        }
                    }

                    //如果dicChildModels 仍有值代表该数据存在错误数据，没有主数据
                    if (dicChildModels.Count > 0)
                    {
                        // Groups left over have no parent; their keys are joined and cut to 50
                        // characters plus "..." for the error message.
                        var childKeys = string.Join(",",dicChildModels.Keys);
                        if (childKeys.Length > 50)
                        {
                            childKeys = childKeys.Substring(0, 50) + "...";
                        }

                        throw new BusinessException($"{C.R("Sheet")}[{dicTypeTOSheet[childType]}][{childKeys}]{C.R("无对应主数据,请删除此数据")}");
                    }
                }
                #endregion

                foreach (var obj in listObj)
                {
                    // Every parsed parent row is marked active through both property spellings,
                    // "IS_ACTIVE" and "IsActive", via BaseService.
                    BaseService.CheckAndSetPropertyValue(obj, "IS_ACTIVE", "Y", true);
                    BaseService.CheckAndSetPropertyValue(obj, "IsActive", "Y", true);
                }

       

                // Parsed rows and per-row errors are stored in the session under the type name,
                // for the redirected action to pick up.
                SaveImportDataToSession(listObj, errors, typeName);


            }
            catch (BusinessException ex)
            {
                LogEx.LogError(ex);
                // Business errors are logged and rethrown unchanged, while any other failure is
                // wrapped with a translated read-failure message.
                throw;
            }
            catch (Exception ex)
            {
                LogEx.LogError(ex);
                throw new BusinessException( C.R("导入错误,读取文件信息失败:") + ex.Message);
            }
            String url = "";
            var routeValue = new RouteValueDictionary
            {
                { "ProgressGuid", guid }
            };

            // For example, "Import/Confirm?mode=1&x=2" redirects to "Import/Confirm" with mode=1
            // and x=2 added beside ProgressGuid; an odd number of '&'/'=' pieces adds no query
            // values at all.
            if (businessAction.Contains("?"))
            {
                url = businessAction.Split('?')[0];
                string param = businessAction.Split('?')[1];
                if (!string.IsNullOrEmpty(param))
                {
                    string[] arry = param.Split('&', '=');
                    if (arry.Length % 2 == 0)
                    {
                        for (int i = 0; i < arry.Length / 2; i++)
                        {
                            routeValue.Add(arry[2 * i], arry[2 * i + 1]);
                        }
                    }
                }
            }
            else
            {
                url = businessAction;

            }
            return InternalRedirectToAction(url, routeValue);

       

        }

        /// <summary>
        /// Wraps SetDataByWorkSheet for a child sheet, filling the untyped child list in place, and
        /// is kept out of MVC action routing.
        /// </summary>
        [NonAction]
        private void SetChildDataByWorkSheet(Dictionary<string, string> errors, Type childType, Dictionary<string, string> childDicResource, Worksheet sheetChild, IList childModels)
        {
            SetDataByWorkSheet(childModels, errors, childType, sheetChild, childDicResource);
        }
    };
}
