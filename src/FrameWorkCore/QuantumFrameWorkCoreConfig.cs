/*
 * Reads the framework's XML config once, on first use, from the application base directory. A
 * missing file gives an empty XmlDocument, so every query finds nothing. Lazy in its default mode
 * makes the load thread-safe, and an exception thrown while loading is kept and thrown again on
 * later calls. SystemUpDate is the process start time in local time, read once when the class is
 * first used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml;

namespace Quantum.FrameWorkCore
{
    /// <summary>
    /// 框架配置文件 Quantum.FrameworkCore.config (程序目录下的XML); 文件不存在时为空配置
    /// </summary>
    public static class QuantumFrameWorkCoreConfig
    {
        public const string ConfigFileName = "Quantum.FrameworkCore.config";

        private static readonly Lazy<XmlDocument> _configXml = new Lazy<XmlDocument>(LoadConfigXml);

        /// <summary>
        /// 系统启动时间
        /// </summary>
        public static string SystemUpDate { get; } = Process.GetCurrentProcess().StartTime.ToString("yyyy-MM-dd HH:mm:ss");

        public static XmlDocument GetConfigXml()
        {
            return _configXml.Value;
        }

        /// <summary>
        /// 不加 X-Frame-Options 的路径: &lt;SameOriginIgnore Path="/x" /&gt; 节点
        /// </summary>
        public static IEnumerable<string> GetSameOriginIgnoreWhiteList()
        {
            // "//" finds SameOriginIgnore elements at any depth; elements with no Path, or a blank
            // one, are skipped.
            var nodes = GetConfigXml().SelectNodes("//SameOriginIgnore");
            if (nodes == null)
            {
                return Enumerable.Empty<string>();
            }
            return nodes.Cast<XmlNode>()
                .Select(x => x.Attributes?["Path"]?.Value)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToList();
        }

        private static XmlDocument LoadConfigXml()
        {
            var document = new XmlDocument();
            // AppContext.BaseDirectory is the application's folder, not the current working
            // directory.
            var file = Path.Combine(AppContext.BaseDirectory, ConfigFileName);
            if (File.Exists(file))
            {
                document.Load(file);
            }
            return document;
        }
    }

    /// <summary>
    /// 配置的来源
    /// </summary>
    public enum ConfigType
    {
        File,
        ConfigCenter
    }
}
