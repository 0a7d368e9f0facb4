/*
 * Resolves site-relative paths against the web root of the hosting environment. It also declares
 * the internal shapes that a configuration root is read into: a Config holding a type and a path,
 * and a list of database entries.
 */
using Microsoft.AspNetCore.Hosting;
using System;
using System.Collections.Generic;
using System.IO;

namespace Quantum.FrameWorkCore.BaseClass {
    public class BaseHelper {
        private IWebHostEnvironment _env;
        public BaseHelper(IWebHostEnvironment env) {
            _env = env;
        }

        public string MapPath(string path) {
            if (string.IsNullOrEmpty(path)) {
                return _env.WebRootPath;
            }
            // Every "~/" is removed, and then the path is split on both slash kinds with empty
            // parts dropped, so "~/img//a.png" becomes Path.Combine(WebRootPath, "img", "a.png").
            path = path.Replace("~/", "");
            string[] pathParts = path.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries);
             return Path.Combine(_env.WebRootPath, Path.Combine(pathParts));

        }
    }

    internal class ConfigRoot {

       public Config Conf { get; set; }

        public List<Quantum.Framework.Core.StandardLib.CommonModels.DbInfo> DbInfos { get; set; }
    }
    
    internal class Config {
        public ConfigType ConfigType { get; set; }        
        public string ConfigPath { get; set; }
    }


}
