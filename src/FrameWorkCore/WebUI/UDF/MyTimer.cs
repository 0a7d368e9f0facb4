using System.IO;
using System.Timers;

namespace Quantum.FrameWorkCore.WebUI.UDF
{
    /// <summary>
    /// 只触发一次的定时器，带要处理的文件路径
    /// </summary>
    public class MyTimer : System.Timers.Timer
    {
        /// <summary>
        /// 文件全路径
        /// </summary>
        public string filePath { get; set; }

        /// <summary>
        /// 构造
        /// </summary>
        /// <param name="interval">间隔（毫秒）</param>
        /// <param name="elapsed">到时执行</param>
        public MyTimer(double interval, ElapsedEventHandler elapsed) : base(interval)
        {
            AutoReset = false;
            Elapsed += elapsed;
        }

        /// <summary>
        /// 到时删除 filePath 指向的文件并释放定时器
        /// </summary>
        public static ElapsedEventHandler DeleteFileDelegate => (sender, e) =>
        {
            var timer = (MyTimer)sender;
            File.Delete(timer.filePath);
            timer.Dispose();
        };
    }
}
