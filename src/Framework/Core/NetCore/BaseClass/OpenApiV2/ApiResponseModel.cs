using Quantum.FrameWorkCore.Log;

namespace Quantum.Framework.Core.NetCore.BaseClass.OpenApiV2
{
    /// <summary>
    /// 开放接口统一返回模型(flag, requestId, errorCode, errorMessage, data)
    /// </summary>
    public class ApiResponseModel<T>
    {
        public ApiResponseModel(T data)
        {
            this.data = data;
            flag = true;
            requestId = LogEx.GetTransactionId();
        }

        /// <summary>
        /// 响应标识
        /// </summary>
        public bool flag { get; set; }

        /// <summary>
        /// 请求id
        /// </summary>
        public string requestId { get; set; }

        /// <summary>
        /// 错误代码
        /// </summary>
        public string errorCode { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string errorMessage { get; set; }

        /// <summary>
        /// 数据
        /// </summary>
        public T data { get; set; }
    }
}
