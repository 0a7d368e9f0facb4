/*
 * Reads the action permission map from configuration and keeps only the entries of the system
 * named in the request. The section is bound again on each call, so current configuration values
 * are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Quantum.FrameWorkCore.CommonModels;

namespace Quantum.Framework.Core.StandardLib.ActionPermissonCheck
{
    /// <summary>
    /// 从配置文件映射的权限: the "ActionPermissionMap" list of the configuration (entries of
    /// PermissionMapDTO), those of the requested system.
    /// </summary>
    public class ConfigActionPermissonCheck : IActionPermissonCheck
    {
        public const string SectionName = "ActionPermissionMap";

        private readonly IConfiguration _configuration;

        public ConfigActionPermissonCheck(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        public List<PermissionMapDTO> GetPermissionMap(PermissionCheckRequest request)
        {
            // A missing or empty section binds to null, which becomes an empty list, so the result
            // is then empty rather than null.
            var all = _configuration.GetSection(SectionName).Get<List<PermissionMapDTO>>() ?? new List<PermissionMapDTO>();
            // Matching ignores case, so a request for "tms" returns entries with SYSID "TMS"; when
            // both SysId values are null, string.Equals treats them as equal.
            return all.Where(m => string.Equals(m.SYSID, request.SysId, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }
}
