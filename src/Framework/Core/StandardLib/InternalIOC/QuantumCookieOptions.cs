using System;

namespace Quantum.Framework.Core.StandardLib.InternalIOC
{
    /// <summary>
    /// 提供 cookie 的若干属性，方便扩展
    /// </summary>
    public class QuantumCookieOptions
    {
        /// <summary>
        /// cookie 的 domain 值
        /// </summary>
        public string Domain { get; set; }

        /// <summary>
        /// gets or sets a value indicating that cookie is only for https
        /// </summary>
        public bool Secure { get; set; }

        /// <summary>
        /// gets or sets a value indicating that cookie is for http only
        /// </summary>
        public bool HttpOnly { get; set; }

        /// <summary>
        /// gets or sets the path the cookie should apply to. Default if not provided is /
        /// </summary>
        public string Path { get; set; } = "/";
        /// <summary>
        /// 获取或设置 cookie 过期时间，默认值表示跟随会话
        /// </summary>
        public TimeSpan? TimeOut { get; set; } = null;
    }
}
