/*
 * Implements IStandardTool as a set of mostly independent helpers: settings and
 * database-connection lookups over ServerSetting, cached import settings keyed by the login
 * session, reflection-based extraction of key values from a row object, date-type checks on data
 * columns, and lookups against a naming service and a config service taken from the root service
 * provider. No instance state is kept. The only shared state is the static lock that guards
 * one-time registration of the config-change listener. The config-center methods block on their
 * asynchronous calls and return null or false when no such service is registered.
 */
using Microsoft.Extensions.DependencyInjection;

using Quantum.Framework.Core.ConfigAndServiceCenterByNacos;
using Quantum.Framework.Core.IConfigAndServicesCenter;
using Quantum.Framework.Core.StandardLib;
using Quantum.Framework.Core.StandardLib.CommonModels;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.FrameWorkCore;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Quantum.Framework.Core.NetCore.InternalIOCImpl
{
    public class StandardTool : IStandardTool
    {

        /// <summary>
        /// Key under which the system id is read; GetAppSetting compares it ignoring case, so sysid
        /// or SYSID also trigger the property fallback.
        /// </summary>
        private const string SYSID = "SysId";

        public string GetAppSetting(string name)
        {
            var rt = ServerSetting.AppSettings[name];
            // When the indexer gives null or empty for SysId, the dedicated SysId property is used
            // instead; any other name returns whatever the indexer gave, empty included.
            if (string.IsNullOrEmpty(rt) && name.Equals(SYSID, StringComparison.CurrentCultureIgnoreCase))
            {
                rt = ServerSetting.AppSettings.SysId;
            }
            return rt;
        }
        public string this[string name] => this.GetAppSetting(name);
        /// <summary>
        /// Same value as GetAppSetting("SysId"), so it also gets the property fallback when the
        /// indexer has no entry.
        /// </summary>
        public string GetCurrentSysId()
        {
            return GetAppSetting(SYSID);
        }

        public DbInfo GetDbInfoByName(string name, bool isThrowExceptionOnNull = true)
        {
            var rt = ServerSetting.GlobalDbInfos[name];
            // A missing entry throws only when the flag is true (the default); passing false lets
            // callers test the result for null themselves.
            if (rt == null && isThrowExceptionOnNull)
            {
                throw new Exception($"appsettings中[{name}]的数据库连接配置未找到, 请检查appsettings的数据库配置");
            }

            return rt;
        }

        /// <summary>
        /// Returns null, not an empty list, when no user is logged in or the cache holds nothing
        /// under the key; otherwise it returns a filtered and sorted list.
        /// </summary>
        public List<Quantum.FrameWorkCore.CommonModels.QtImportSetting> GetImportSetting(string importType)
        {
            List<Quantum.FrameWorkCore.CommonModels.QtImportSetting> rt = null;
            if(Quantum.FrameWorkCore.UserSession.UserContext.IsLogin())
            {
                var loginUser = Quantum.FrameWorkCore.UserSession.UserContext.GetLoginUser();
                var warehouse = Quantum.FrameWorkCore.Cache.SessionEx.NewInstanceEachCall.GetSession<Quantum.FrameWorkCore.CommonModels.DTO_WMS_WAREHOUSE_INFO>("WmsWareHouses");
                // The key is built from the login user's TTID, then the session warehouse's WH_GID
                // (or the user's WHID when no warehouse is in session), then the text
                // QtImportSetting, so each tenant and warehouse pair reads its own cached list.
                var key = loginUser.TTID + (warehouse != null ? warehouse.WH_GID : loginUser.WHID) + "QtImportSetting";
                var list = Quantum.FrameWorkCore.Cache.CacheManager.GetCache().Get<List<Quantum.FrameWorkCore.CommonModels.QtImportSetting>>(key);
                if (list != null)
                {
                    // Keeps entries whose ImportType equals the argument exactly, ordered by
                    // ImportTypeSeqNo and then ImportSeqNo; no match gives an empty list rather
                    // than null.
                    return list.Where(s => s.ImportType == importType).OrderBy(s => s.ImportTypeSeqNo).ThenBy(s => s.ImportSeqNo).ToList<FrameWorkCore.CommonModels.QtImportSetting>();
                }
            }
            return rt;
        }

        public string GetImportTemplateID()
        {
            var cache = Quantum.FrameWorkCore.Cache.CacheManager.GetCache();
            var rt = Quantum.FrameWorkCore.Cache.SessionEx.NewInstanceEachCall.GetSession<string>("ImportTemplateID");
            // A missing session value becomes an empty string, so callers never receive null.
            if (rt == null) { return ""; }
            return rt;
        }

        /// <summary>
        /// objecttype LIST, in any case, returns one entry per value; any other value returns a
        /// single comma-joined string in a one-item list. With dicKeyfield given, only non-empty
        /// properties named in its keys count; without it, every property is taken, a null value as
        /// an empty one. A non-null obj that yields nothing throws BusinessException, and a null
        /// obj returns an empty list or [""].
        /// </summary>
        public List<string> GetKeyListBySetting(object obj, Type type, string objecttype, Dictionary<string, string> dicKeyfield)
        {
            List<string> rtlistInfo = new List<string>();
            string rtstrInfo = "";
            var arrPropertyInfos = type.GetProperties();
            if (obj != null && arrPropertyInfos != null)
            {
                foreach (var item in arrPropertyInfos)
                {
                    object objvalue = item.GetValue(obj);


                    // A non-empty dictionary acts only as a filter on property names: just its
                    // keys are checked and its values are ignored.
                    if (dicKeyfield != null && dicKeyfield.Count > 0)
                    {
                        if (objvalue != null && objvalue.ToString() != "" && dicKeyfield.ContainsKey(item.Name))
                        {

                            if (objecttype.ToUpper() == "LIST")
                            {
                                rtlistInfo.Add(objvalue.ToString());
                            }
                            else
                            {
                                rtstrInfo += objvalue.ToString() + ",";
                            }
                        }

                    }
                    else
                    {
                        if (objecttype.ToUpper() == "LIST")
                        {
                            // Convert.ToString turns a null property value into an empty string,
                            // so this branch adds one entry for every public property.
                            rtlistInfo.Add(Convert.ToString(objvalue));
                        }
                        else
                        {
                            rtstrInfo += Convert.ToString(objvalue) + ",";
                        }
                    }
                }
                // Reached only for a non-null obj. With a filter it means no listed property had a
                // value; without one it means the type has no public properties.
                if (rtlistInfo.Count == 0 && string.IsNullOrEmpty(rtstrInfo))
                {
                    throw new FrameWorkCore.ExceptionEx.BusinessException(FrameWorkCore.WebUI.C.R($"工作簿中存在关键字段为空的行，请检查!"));
                }
            }
            // Drops the trailing comma from the joined form, e.g. "A,B," becomes "A,B".
            if (rtstrInfo.Length > 1)
            {
                rtstrInfo = rtstrInfo.Substring(0, rtstrInfo.Length - 1);
            }

            if (objecttype.ToUpper() == "LIST")
            {
                return rtlistInfo;
            }
            else
            {
                return new List<string>() { rtstrInfo };
            }
        }

        /// <summary>
        /// Same shape as GetKeyListBySetting, but it reads only properties carrying
        /// PrimaryKeyAttribute and always skips null or empty values, with or without the
        /// dictionary.
        /// </summary>
        public List<string> GetPrimaryKeyListBySetting(object obj, Type type, string objecttype, Dictionary<string, string> dicPrimaryfield)
        {
            List<string> rtlistInfo = new List<string>();
            string rtstrInfo = "";
            if (obj != null)
            {


                // A type with no PrimaryKeyAttribute property skips both the loop and the empty
                // check, so it returns an empty list or [""] without throwing.
                if (type.GetProperties().Any(a => Quantum.FrameWorkCore.Reflection.ReflectionTool.GetCustomAttributeEx<Quantum.FrameWorkCore.WebUI.AttributeTool.PrimaryKeyAttribute>(a, "PrimaryKeyAttribute") != null))
                {
                    foreach (PropertyInfo item in type.GetProperties().Where(a => Quantum.FrameWorkCore.Reflection.ReflectionTool.GetCustomAttributeEx<Quantum.FrameWorkCore.WebUI.AttributeTool.PrimaryKeyAttribute>(a, "PrimaryKeyAttribute") != null))
                    {
                        object objvalue = item.GetValue(obj, null);


                        if (dicPrimaryfield != null && dicPrimaryfield.Count > 0)
                        {
                            if (objvalue != null && objvalue.ToString() != "" && dicPrimaryfield.ContainsKey(item.Name))
                            {

                                if (objecttype.ToUpper() == "LIST")
                                {
                                    rtlistInfo.Add(objvalue.ToString());
                                }
                                else
                                {
                                    rtstrInfo += objvalue.ToString() + ",";
                                }
                            }

                        }
                        else
                        {
                            if (objvalue != null && objvalue.ToString() != "")
                            {

                                if (objecttype.ToUpper() == "LIST")
                                {
                                    rtlistInfo.Add(objvalue.ToString());
                                }
                                else
                                {
                                    rtstrInfo += objvalue.ToString() + ",";
                                }
                            }


                        }
                    }
                    // Throws when every primary-key property was null, empty or left out by the
                    // dictionary.
                    if (rtlistInfo.Count == 0 && string.IsNullOrEmpty(rtstrInfo))
                    {
                        throw new FrameWorkCore.ExceptionEx.BusinessException(FrameWorkCore.WebUI.C.R($"工作簿中存在主键为空的行,请检查"));
                    }
                }


            }
            if (rtstrInfo.Length > 1)
            {
                rtstrInfo = rtstrInfo.Substring(0, rtstrInfo.Length - 1);
            }

            if (objecttype.ToUpper() == "LIST")
            {
                return rtlistInfo;
            }
            else
            {
                return new List<string>() { rtstrInfo };
            }
        }

        /// <summary>
        /// Counts plain and nullable DateTime, MySqlConnector's MySqlDateTime and Oracle's
        /// OracleDate as date columns; any other column type returns false.
        /// </summary>
        public bool IsDateTimeColumnType(System.Data.DataColumn column)
        {
            return column.DataType == typeof(DateTime) || column.DataType == typeof(DateTime?)
                || column.DataType == typeof(MySqlConnector.MySqlDateTime) || column.DataType == typeof(MySqlConnector.MySqlDateTime?)
                || column.DataType == typeof(Oracle.ManagedDataAccess.Types.OracleDate) || column.DataType == typeof(Oracle.ManagedDataAccess.Types.OracleDate?);
        }

        public FrameWorkCore.WCFEx.ToApi.Client.RemotingApi.RemotingConfigView GetApisUrlFromConfigCenter(string serverNamespace)
        {
            //qn1.0只针对SCM服务做微服务处理
            var serviceProvider = QuantumContexts.Context.RootServiceProvider;
            var qtNamingService = serviceProvider?.GetService<Quantum.Framework.Core.IConfigAndServicesCenter.IQtNamingServiceCenter>();
            // Only namespaces starting with SCM. are resolved through the naming service, using
            // the text up to the second dot, e.g. SCM.Warehouse.Orders gives SCM.Warehouse.Apis
            // (a namespace with no second dot is taken whole).
            // Anything else, or no registered service, returns null.
            if (qtNamingService != null && serverNamespace.StartsWith("SCM."))
            {
                //获取到服务的名称，如SCM.Warehouse
                var serviceName = (serverNamespace.IndexOf(".", 4) is var dot and > 0 ? serverNamespace.Substring(0, dot) : serverNamespace) + ".Apis";

                // Blocks until the asynchronous lookup finishes; a null instance falls through to
                // the null return.
                var healthyInstance = qtNamingService.GetOneHealthyInstance(serviceName).Result;


                if (healthyInstance != null)
                {
                    return new FrameWorkCore.WCFEx.ToApi.Client.RemotingApi.RemotingConfigView()
                    {
                        ApiUrl = $"http://{healthyInstance.Ip}:{healthyInstance.Port}/{serviceName}/WcfApi",
                        UseApi = true,
                    };
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true only when the config service exists and returned non-empty text.
        /// configString stays empty when no service is registered; otherwise it holds whatever Get
        /// returned.
        /// </summary>
        public bool ReadQtConfigFromConfigCenter(string dataId, string groupName, out string configString)
        {
            configString = "";
            bool rlt = false;
            var serviceProvider = QuantumContexts.Context.RootServiceProvider;
            var configServers = serviceProvider?.GetService<Quantum.Framework.Core.IConfigAndServicesCenter.IQtConfigServersCenter>();
            if (configServers != null)
            {
                configString = configServers.Get(dataId, groupName).GetAwaiter().GetResult();
                rlt = !string.IsNullOrEmpty(configString);

                // The listener is added only after a successful read, and only while
                // QuantumConfigChangeLisener reports it is not listening. The check is repeated
                // under the lock so that a thread that passed the first check sees the state left
                // by the thread that entered before it.
                if (rlt&&!QuantumConfigChangeLisener.IsLisened())
                {
                    lock (lockRegConfigListener)
                    {
                        if (!QuantumConfigChangeLisener.IsLisened())
                        {
                            FrameWorkCore.Log.LogEx.LogConsoleInfo("监听QuantumConfig配置");
                            configServers.AddListener(dataId, groupName, new QuantumConfigChangeLisener());
                        }
                    }
                }


            }
            return rlt;
        }

        /// <summary>
        /// Static, so it serializes listener registration across all StandardTool instances.
        /// </summary>
        static readonly object lockRegConfigListener = new object();
    }
}
