/*
 * Wraps an IConfiguration and serves string values from its "AppSetting" section, caching each
 * key's lookup so later reads skip the configuration. SysId returns the id passed to the
 * constructor, and falls back to the "sysid" setting only when the stored id is empty.
 */
using System.Collections.Concurrent;
using Quantum.Framework.Core.StandardLib;
using Microsoft.Extensions.Configuration;
using Quantum.FrameWorkCore.WebUI;

namespace Quantum.FrameWorkCore
{
    public class AppSetting
    {
        private IConfiguration _configuration;
        private ConcurrentDictionary<string, string> keyValuePairs = new ConcurrentDictionary<string, string>();
        private string _sysid = string.Empty;
        internal AppSetting(string sysid, IConfiguration configuration)
        {
            if (string.IsNullOrEmpty(sysid))
            {
                throw new System.ArgumentException("“sysid”" + C.R("不能为null或空。"), "sysid");
            }
            _sysid = sysid;
            _configuration = configuration ?? throw new System.ArgumentNullException(nameof(configuration));
        }
        public string this[string key]
        {
            get
            {
                // GetOrAdd passes the configuration as a factory argument, so no closure is
                // created. A key missing from the section caches null. Cached values do not follow
                // later configuration changes, and the factory may run more than once when threads
                // first read the same key together.
                return keyValuePairs.GetOrAdd(key, (innerKey, config) => config.GetSection("AppSetting").GetSection(innerKey).Value, _configuration);
            }
        }
        public string SysId
        {
            get
            {
                if (!string.IsNullOrEmpty(_sysid))
                {
                    return _sysid;
                }
                return this["sysid"];
            }
        }
    }
}
