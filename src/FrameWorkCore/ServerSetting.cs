/*
 * Static holder for process-wide settings. Initlize builds AppSetting, DbInfos and
 * ConfigurationExtension from one IConfiguration and system id, and the public members read those
 * instances. Until Initlize runs, the accessors return null. LoadConfigFile resolves the JSON
 * settings file path in the application base directory, choosing the file by environment.
 */
using Quantum.FrameWorkCore.BaseClass;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Json;
using System;
using System.IO;

namespace Quantum.FrameWorkCore
{
    public class ServerSetting
    {
        internal const string configFileName = "appsettings.json";
        internal const string _ConfigFileNameTemplate = "appsettings.{0}.json";
        static AppSetting appSetting;
        static DbInfos dbInfos;
        static ConfigurationExtension configEx;

        /// <summary>
        /// Must run before any accessor or GetConfigSession is used. A repeated call replaces all
        /// three instances.
        /// </summary>
        internal static void Initlize(IConfiguration config, string sysId)
        {
            configEx = new ConfigurationExtension(config);
            appSetting = new AppSetting(sysId, config);
            dbInfos = new DbInfos(config);
        }

        internal static string LoadConfigFile()
        {
            string configFile = configFileName;
            string env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
            string baseDirectory = AppContext.BaseDirectory;
            // With ASPNETCORE_ENVIRONMENT set to " Staging ", the value is trimmed and the file
            // becomes appsettings.Staging.json. Without it, appsettings.json is used. A missing
            // environment file throws rather than falling back to appsettings.json.
            if (!string.IsNullOrWhiteSpace(env))
            {
                env = env.Trim();
                configFile = string.Format(_ConfigFileNameTemplate, env);
            }
            string cfgFile = Path.Combine(baseDirectory, configFile);
            if (!File.Exists(cfgFile))
            {
                throw new Exception("配置文件" + configFile + "不存在");
            }
            return cfgFile;
        }

        /// <summary>
        /// 应用配置信息
        /// </summary>
        public static AppSetting AppSettings
        {
            get
            {
                return appSetting;
            }
        }

        /// <summary>
        /// 全局数据库链接信息
        /// </summary>
        public static DbInfos GlobalDbInfos
        {
            get
            {
                return dbInfos;
            }
        }

        /// <summary>
        /// 通过键获取配置文件中的部分配置信息，并转换为true class
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sessionKey"></param>
        /// <returns></returns>
        public static T GetConfigSession<T>(string sessionKey) where T : class, new()
        {
           // Before Initlize has run, configEx is null and this call throws a
           // NullReferenceException.
           return configEx.GetConfigSession<T>(sessionKey);
        }
    }
}
