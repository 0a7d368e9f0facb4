using Quantum.FrameWorkCore.UserSession;
using System;
using System.Collections.Generic;

namespace Quantum.FrameWorkCore.Cache
{
    /// <summary>
    /// 用户的表格按钮顺序
    /// </summary>
    public static class MenuButtonSet
    {
        /// <summary>
        /// 保存按钮顺序：缓存 TTID + "_" + UserID + "_MenuButtonSet" 的哈希，字段为 sysID + "_" + gridId
        /// </summary>
        /// <param name="sysID">系统ID</param>
        /// <param name="gridId">表格ID</param>
        /// <param name="buttonSorts">按钮顺序</param>
        public static void SetMenuButtonCache(string sysID, string gridId, List<MenuButtonSort> buttonSorts)
        {
            var user = UserContext.GetLoginUser();
            CacheManager.GetCache().SetHash(user.TTID + "_" + user.UserID + "_MenuButtonSet",
                new Dictionary<string, List<MenuButtonSort>> { { sysID + "_" + gridId, buttonSorts } },
                DateTime.Now.Add(CacheManager.LongTimeSpan));
        }
    }
}
