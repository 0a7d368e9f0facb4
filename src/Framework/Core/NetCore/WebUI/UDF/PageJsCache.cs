/*
 * Reads this system's page scripts from the shared cache, under a key built from the host
 * configuration's SysId. Being an ISingleton, DependencyRegister registers it by its own type as
 * one shared instance. GetAllPageJsCache builds its key through GetPageJsKey on each call, so both
 * methods always agree on the key.
 */
using Quantum.Framework.Infrastructure;
using Quantum.FrameWorkCore.Cache;
using System.Collections.Generic;

namespace Quantum.Framework.Core.NetCore.WebUI.UDF
{
    /// <summary>
    /// 页面脚本配置: 共享缓存中按系统保存 "controller/action" -> 脚本
    /// </summary>
    public class PageJsCache : Quantum.Framework.DependencyManagements.ISingleton
    {
        private readonly IQuantumAppHostConfig _appHostConfig;

        public PageJsCache(IQuantumAppHostConfig appHostConfig)
        {
            _appHostConfig = appHostConfig;
        }

        /// <summary>
        /// 本系统页面脚本的缓存键, 如 "TMS_PageJsCache"
        /// </summary>
        public string GetPageJsKey()
        {
            return _appHostConfig.SysId + "_PageJsCache";
        }

        /// <summary>
        /// 本系统的全部页面脚本; 缓存中没有时为空
        /// </summary>
        public Dictionary<string, string> GetAllPageJsCache()
        {
            // When the cache holds nothing under the key, a new empty dictionary is returned and
            // is not stored back, so entries added to it never reach the cache.
            return CacheManager.GetCache().Get<Dictionary<string, string>>(GetPageJsKey()) ?? new Dictionary<string, string>();
        }
    }
}
