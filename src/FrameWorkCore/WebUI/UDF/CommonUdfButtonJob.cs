/*
 * Base implementation of a custom button job. Its Excute throws NotImplementedException until a
 * subclass overrides it, and it offers a helper that deletes a file after a delay.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Timers;

namespace Quantum.FrameWorkCore.WebUI.UDF {
    public class CommonUdfButtonJob: IUdfButtonJob {

        /// <summary>
        /// 0206 增加HttpContext
        /// </summary>
        public HttpContext HttpContext { get; set; }

        public virtual string Excute(List<string> listObject, string buttonId) {
            throw new NotImplementedException();
        }

        /// <summary>
        /// 异步延时删除文件
        /// </summary>
        /// <param name="delaySencods">删除文件延迟时间（秒）</param>
        /// <param name="fileFullPath">删除文件全路径</param>
        public void DeleteFileAsyn(double delaySencods, string fileFullPath) {
            // Seconds are converted to milliseconds (2.5 becomes 2500). The method returns
            // immediately, and the deletion runs later through MyTimer.DeleteFileDelegate.
            var timer = new MyTimer(delaySencods * 1000, MyTimer.DeleteFileDelegate) { filePath = fileFullPath };
            timer.Start();
        }
    }
}
