using System.Collections.Generic;
using Quantum.FrameWorkCore.CommonModels;

namespace Quantum.Framework.Core.StandardLib.ActionPermissonCheck
{
    /// <summary>
    /// Action权限检查: the menu/button permissions each action of a system requires.
    /// </summary>
    public interface IActionPermissonCheck
    {
        List<PermissionMapDTO> GetPermissionMap(PermissionCheckRequest request);
    }

    public class PermissionCheckRequest
    {
        public string SysId { get; set; }
    }
}
