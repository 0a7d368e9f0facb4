using Microsoft.AspNetCore.Http;
using System.Collections.Generic;

namespace Quantum.FrameWorkCore.WebUI.UDF
{
    /// <summary>
    /// 自定义按钮功能
    /// </summary>
    public interface IUdfButtonJob
    {
        /// <summary>
        /// 当前请求
        /// </summary>
        HttpContext HttpContext { get; set; }

        /// <summary>
        /// 执行按钮功能
        /// </summary>
        /// <param name="listObject">选中的数据</param>
        /// <param name="buttonId">按钮ID</param>
        /// <returns></returns>
        string Excute(List<string> listObject, string buttonId);
    }
}
