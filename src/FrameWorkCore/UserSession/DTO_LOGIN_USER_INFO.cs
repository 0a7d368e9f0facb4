/*
 * Holds the signed-in user's data as it is kept in the shared cache. The role getters return a new
 * empty list when the stored list is null, so callers can enumerate without a null check.
 */
using System;
using System.Collections.Generic;
using Quantum.FrameWorkCore.CommonModels;

namespace Quantum.FrameWorkCore.UserSession
{
    /// <summary>
    /// 登录用户信息: the user the SCM sign-in service keeps in the shared cache under its SSID/token.
    /// </summary>
    [Serializable]
    public class DTO_LOGIN_USER_INFO
    {
        public string TTID { get; set; }
        public string UserID { get; set; }
        public string DomainName { get; set; }
        public string WHID { get; set; }
        public string SHOW_TIME_ZONE { get; set; }
        public string PASTE_SEARCH_SET { get; set; }
        public bool IsSys { get; set; }
        public List<MenuRole> MenuRoles { get; set; }
        public List<ButtonRole> ButtonRoles { get; set; }

        public List<MenuRole> GetListMenuRoles()
        {
            // The empty list is new on each call and is not stored, so adding to it does not
            // change MenuRoles.
            return MenuRoles ?? new List<MenuRole>();
        }

        public List<ButtonRole> GetListButtonRoles()
        {
            return ButtonRoles ?? new List<ButtonRole>();
        }
    }
}
