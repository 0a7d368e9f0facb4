/*
 * Caches the result of C.R for each key in IMemoryCache, so repeated lookups while the Swagger
 * document is built reuse the stored string. Each entry expires after 30 minutes without a read.
 */
using System;
using Microsoft.Extensions.Caching.Memory;
using Quantum.Framework.DependencyManagements;
using Quantum.FrameWorkCore.WebUI;

namespace Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2.SwaggerExtend
{
    public  class MemoryCacheResource: IScoped
    {
        private readonly IMemoryCache _memoryCache;

        public MemoryCacheResource(IMemoryCache memoryCache)
        {
            _memoryCache= memoryCache;
        }


        public string   R(string key)
        {
            // The prefix keeps these entries apart from other keys in the same cache.
            return   _memoryCache.GetOrCreate("scm:c:r:"+key, (entry) =>
            {
                entry.SlidingExpiration = TimeSpan.FromMinutes(30);               
                return   C.R(key);
            });
        }
    }
}
