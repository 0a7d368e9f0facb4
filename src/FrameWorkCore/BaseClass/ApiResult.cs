/*
 * Common WebApi reply: a success flag, a numeric result code, a message with its code, and any
 * payload.
 */
namespace Quantum.FrameWorkCore.BaseClass
{
    /// <summary>
    /// WebApi的统一返回结构
    /// </summary>
    public class ApiResult
    {
        public bool flag { get; set; }

        public int resultCode { get; set; }

        public string msg { get; set; }

        public string msgCode { get; set; }

        public object data { get; set; }
    }
}
