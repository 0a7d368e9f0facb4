/*
 * Template-driven button job. Excute asks the subclass for a custom template stream for the button
 * and falls back to the standard template when that is null. It then passes whichever stream it
 * got, together with the selected objects, to ExcuteDetail.
 */
using Microsoft.AspNetCore.Http;
using Quantum.Framework.Core.StandardLib.Utility;
using System.Collections.Generic;
using System.IO;

namespace Quantum.FrameWorkCore.WebUI.UDF {
    /// <summary>
    /// 基于DLL的自定义按鈕功能调用
    /// 功能说明：
    /// 1.支持自定义模板调用；
    /// 2.支持默认模板调用。
    /// </summary>
    public abstract class CommonUdfButtonJobDLL: IUdfButtonJob {
        /// <summary>
        /// 0206 增加HttpContext
        /// </summary>
        public HttpContext HttpContext { get; set; }

        public abstract string ExcuteDetail(Stream stream, List<string> listObject, string buttonId);

        /// <summary>
        /// 获取自定义模板
        /// 如果存在，在调用ExcuteDetail方法的时候调用这个模板流
        /// 如果不存在，返回NULL值
        /// </summary>
        /// <param name="buttonId"></param>
        /// <returns></returns>
        public abstract Stream GetCustomTemplate(string buttonId);

        /// <summary>
        /// 获取默认模板
        /// 如果存在，在调用ExcuteDetail方法的时候调用这个模板流
        /// 如果不存在，返回NULL值
        /// 注意：如果存在自定义模板，该方法可以直接返回NULL值；
        /// 否则，需要有一个默认模板，并返回默认模板流
        /// </summary>
        /// <param name="buttonId"></param>
        /// <returns></returns>
        public abstract Stream GetStatandTemplate(string buttonId);

        public string Excute(List<string> listObject, string buttonId) {
            Stream mTemplateStream = GetCustomTemplate(buttonId);
            // If both template methods return null, ExcuteDetail receives a null stream and must
            // handle that case itself.
            if (mTemplateStream == null) {
                mTemplateStream = GetStatandTemplate(buttonId);
            }
            // Excute never disposes the template stream, so disposing it is left to ExcuteDetail
            // or the subclass that created it.
            return ExcuteDetail(mTemplateStream, listObject, buttonId);
        }
    }
}
