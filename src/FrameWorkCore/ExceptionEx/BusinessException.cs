using System;

namespace Quantum.FrameWorkCore.ExceptionEx
{
    /// <summary>
    /// 业务异常: 消息直接给用户看
    /// </summary>
    public class BusinessException : Exception
    {
        public BusinessException(string message) : base(message)
        {
        }

        /// <summary>
        /// 消息编码
        /// </summary>
        public string MesssageCode { get; set; }
    }

    /// <summary>
    /// 未登录: a token failure that carries the sign-in address
    /// </summary>
    public class NotLoginException : TokenException
    {
        public NotLoginException(string message) : base(message, UserSession.UserContextEx.SSologinUrl)
        {
        }
    }

    /// <summary>
    /// 令牌无效, 带登录地址
    /// </summary>
    public class TokenException : BusinessException
    {
        public TokenException(string message, string loginUrl) : base(message)
        {
            LoginUrl = loginUrl;
        }

        public string LoginUrl { get; }
    }

    /// <summary>
    /// ApiResult.resultCode 的取值
    /// </summary>
    public enum ResultCodeEnum
    {
        AuthFail = 1,
        ArgError = 2,
        BusinessError = 3,
        SysError = 4
    }

    /// <summary>
    /// 标记不做输入校验的Action
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public class DisableValidateInputAttribute : Attribute
    {
    }
}
