using System;

namespace Quantum.FrameWorkCore.CommonModels
{
    /// <summary>
    /// 用户的菜单权限
    /// </summary>
    [Serializable]
    public class MenuRole
    {
        public string SysID { get; set; }
        public string MenuID { get; set; }
    }

    /// <summary>
    /// 用户的按钮权限; IsUdfButton is "Y" for a user-defined button
    /// </summary>
    [Serializable]
    public class ButtonRole
    {
        public string SysID { get; set; }
        public string MenuID { get; set; }
        public string Name { get; set; }
        public string IsUdfButton { get; set; }
    }

    /// <summary>
    /// 一个Action所需的权限: menu and/or function (button) of a system, for a controller, action and HTTP method (or ANY)
    /// </summary>
    [Serializable]
    public class PermissionMapDTO
    {
        public string SYSID { get; set; }
        public string CONTROLLERNAME { get; set; }
        public string ACTIONNAME { get; set; }
        public string HTTPMETHOD { get; set; }
        public string MENUID { get; set; }
        public string FUNCTIONID { get; set; }
    }
}
