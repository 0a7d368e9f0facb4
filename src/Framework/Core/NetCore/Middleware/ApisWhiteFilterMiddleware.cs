/*
 * Restricts API requests to client IPv4 addresses or CIDR ranges listed in the comma-separated
 * ApisWhiteList app setting. InvokeAsync lets a request through unchanged when the setting is
 * empty, or when the first or second path segment is one of a fixed set of framework endpoints.
 * Otherwise it parses the client IP from the request-scoped IRequestSession, and each whitelist
 * entry, into IPV4Address values, and passes the request on only if some entry contains the
 * client. Parse failures and denials end the request with a BusinessException instead of calling
 * the next delegate. IPV4Address stores an address and a bit mask as 32-bit integers, with the
 * first octet in the top byte.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Quantum.Framework.WebApp;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Quantum.Framework.Core.NetCore.Middleware
{
    /// <summary>
    /// webapi服务白名单过滤监控
    /// </summary>
    public class ApisWhiteFilterMiddleware
    {
        /// <summary>
        /// Next component of the pipeline; it is called only once a request is exempt or allowed.
        /// </summary>
        private readonly RequestDelegate _next;

        public ApisWhiteFilterMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        public async Task InvokeAsync(HttpContext context)
        {
            // 增加clientIp验证 ApisWhiteList 为空, 则不做验证
            var apisWhiteList = Quantum.Framework.Core.StandardLib.InternalIOC.StandardToolFactory.ToolInstanst.GetAppSetting("ApisWhiteList");
            // An empty or missing setting turns the filter off entirely, so no IP is parsed and no
            // session is resolved.
            if (apisWhiteList.IsNullOrEmpty())
            {
                await _next(context);
                return;
            }

            string requestPath = context.Request.Path.ToString();

            // 匹配要过滤的路径
            string allowAnonymousPathForFramework = @"^(fwdev|fw_diag|echo|version\.txt|health)$";

            // 匹配要过滤的url的第一层和第二层的路径.
            string[] requesetPathParts = requestPath.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Both lambdas test a whole segment, because the pattern is anchored with ^ and $. For
            // /api/health the second segment matches and the request passes, while /a/b/health and
            // /healthcheck do not. Only the first two segments are checked, and a root path with
            // no segments skips the exemption.
            if (requesetPathParts.Any())
            {
                Func<bool> isFirstPartMatched = () =>
                        Regex.IsMatch(requesetPathParts[0], allowAnonymousPathForFramework, RegexOptions.IgnoreCase | RegexOptions.Compiled);
                Func<bool> isSecondPartMatched = () =>
                         requesetPathParts.Length >= 2 && Regex.IsMatch(requesetPathParts[1], allowAnonymousPathForFramework, RegexOptions.IgnoreCase | RegexOptions.Compiled);

                if (isFirstPartMatched() || isSecondPartMatched())
                {
                    await _next(context);
                    return;
                }
            }
            var requestSession = context.RequestServices.GetRequiredService<IRequestSession>();
            var clientIpStr = requestSession.ClientIp;
            if (!IPV4Address.TryParse(requestSession.ClientIp, out IPV4Address clientIp))
            {
                throw new BusinessException($"无效的Ip:{requestSession.ClientIp},路径:{requestPath}");
            }


            bool hasPermission = false;
            var apisWhiteIPv4List = apisWhiteList?.Split(',');
            var whilteIPList = new List<IPV4Address>(apisWhiteIPv4List.Length);
            foreach (var ipStr in apisWhiteIPv4List)
            {
                if (!IPV4Address.TryParse(ipStr, out IPV4Address whiteIP))
                {
                    throw new BusinessException($"无效的白名单IP:{ipStr},路径:{requestPath}");
                }
                whilteIPList.Add(whiteIP);
            }
            if (whilteIPList.Any())
            {
                hasPermission = whilteIPList.Any(ip => ip.Contains(clientIp));
            }

            if (!hasPermission)
            {
                // The denial is logged before it is thrown, and the next delegate is not called.
                LogEx.LogInfo($"客户端Ip:{clientIpStr}不允许访问路径:{requestPath}");
                throw new BusinessException($"客户端Ip:{clientIpStr}不允许访问路径:{requestPath}");
            }
            await _next(context);
        }





        /// <summary>
        /// IP Address helper class.
        /// </summary>
        public struct IPV4Address
        {
            /// <summary>
            /// Network address with host bits cleared, octets packed most significant first.
            /// </summary>
            private uint _Value;
            /// <summary>
            /// Bit mask whose set bits mark the network part; all ones for a single address.
            /// </summary>
            private uint _Mask;

            /// <summary>
            /// IP Address value
            /// </summary>
            public uint Value
            {
                get
                {
                    return this._Value;
                }
                private set
                {
                    this._Value = value;
                }
            }

            /// <summary>
            /// Mask value
            /// </summary>
            public uint Mask
            {
                get
                {
                    return this._Mask;
                }
                private set
                {
                    this._Mask = value;
                }
            }

            /// <summary>
            /// Build a new IPAddress instance from a string
            /// </summary>
            /// <param name="address"></param>
            /// <returns></returns>
            public static IPV4Address FromString(string address)
            {
                return IPV4Address.FromString(address, 32);
            }

            /// <summary>
            /// Build a new IPAddress instance from a string
            /// </summary>
            /// <param name="address"></param>
            /// <param name="maskLength"></param>
            /// <returns></returns>
            public static IPV4Address FromString(string address, uint maskLength)
            {
                // Uses uint.Parse, so unlike TryParse it throws on a non-numeric octet, and throws
                // an index error when there are fewer than four parts; the constructor can still
                // throw for a bad mask length.
                string[] parts = address.Split('.');

                return new IPV4Address(
                    (uint.Parse(parts[0]) << 24) +
                    (uint.Parse(parts[1]) << 16) +
                    (uint.Parse(parts[2]) << 8) +
                    uint.Parse(parts[3]),
                    maskLength);
            }

            public static bool TryParse(string cidr, out IPV4Address outValue)
            {
                outValue = default(IPV4Address);
                var cidrParts = cidr.Split('/');
                if (cidrParts.Length == 1)
                {
                    return TryParse(cidr, 32, out outValue);
                }
                else
                {
                    return uint.TryParse(cidrParts[1], out uint maskLength) && TryParse(cidrParts[0], maskLength, out outValue);
                }
            }


            public static bool TryParse(string address, uint maskLength, out IPV4Address outValue)
            {
                outValue = default(IPV4Address);
                if (address.IsNullOrEmpty())
                {
                    return false;
                }
                string[] parts = address.Split('.');
                if (parts.Length != 4)
                {
                    return false;
                }
                uint[] octets = new uint[4];
                for (int index = 0; index < 4; index++)
                {
                    if (!uint.TryParse(parts[index], out octets[index]))
                    {
                        return false;
                    }
                }
                uint parsedAddress = (octets[0] << 24) +
                    (octets[1] << 16) +
                    (octets[2] << 8) +
                    octets[3];
                // The constructor's exceptions, for a mask length over 32 or an address outside
                // the mask, are turned into a false result, so callers only ever see true or
                // false.
                try
                {
                    outValue = new IPV4Address(parsedAddress, maskLength);
                    return true;
                }
                catch (ArgumentOutOfRangeException)
                {
                    return false;
                }
                catch (ArgumentException)
                {
                    return false;
                }
            }

            #region Constructors

            /// <summary>
            /// Initializes a new instance of the <see cref="IPV4Address"/> struct with a single IP address
            /// </summary>
            /// <param name="value">The IP address to store</param>
            public IPV4Address(uint value)
            {
                // Sets a fixed mask and, unlike the two-argument constructor, runs no range or
                // containment check.
                _Value = value;
                _Mask = 0x7FFFFFFF;
            }

            /// <summary>
            /// Initializes a new instance of the <see cref="IPV4Address"/> struct with a IP address and mask length
            /// </summary>
            /// <param name="value">The IP address to store</param>
            /// <param name="maskLength">The length of the mask</param>
            public IPV4Address(uint value, uint maskLength)
            {
                if (maskLength < 0 || maskLength > 32)
                {
                    throw new ArgumentOutOfRangeException("maskLength", "Must be 0 to 32");
                }
                _Value = value;

                // A mask length of 0 is handled apart because 1u << 32 shifts by zero in C#,
                // which would give an all-ones mask instead of zero.
                if (maskLength == 32)
                {   // Masks for 0 and 32 require special handling
                    _Mask = 0xFFFFFFFF;
                }
                else if (maskLength == 0)
                {
                    _Mask = 0;
                }
                else
                {
                    // Example: a length of 24 gives ~(0x100 - 1) = 0xFFFFFF00.
                    _Mask = ~((1u << (32 - (int)maskLength)) - 1);
                }

                if ((_Value & _Mask) != _Value)
                {
                    throw new ArgumentException("Address value must be contained in mask");
                }
            }

            #endregion Constructors

            #region Contains

            public bool Contains(IPV4Address address)
            {
                return ((this.Mask & address.Mask) == this.Mask) &&
                    ((address.Value & this.Mask) == this.Value);
            }

            #endregion Contains

            public override string ToString()
            {

                // Unpacks the value back into dotted form. A suffix is appended only when the mask
                // is not all ones, so single addresses print without /32.
                var ip = $"{_Value >> 24}.{(_Value >> 16) & 0xFF}.{(_Value >> 8) & 0xFF}.{_Value & 0xFF}";

                if (_Mask != 0xFFFFFFFF)
                {
                    var subnetMaskIp = $"{_Mask >> 24}.{(_Mask >> 16) & 0xFF}.{(_Mask >> 8) & 0xFF}.{_Mask & 0xFF}";
                    ip += $"/{this.GetMaskIntValue(subnetMaskIp)}";
                }
                return ip;
            }

            /// <summary>
            /// 将子网掩码从字符串形式的IPv4地址转化为整数形式【掩码由一串二进制的1和一串的连续二进制的0组成,一般是右补0】
            /// </summary>
            /// <param name="ipMask">ipMask 255.255.255.0</param>
            /// <returns>掩码中二进制1的个数</returns>
            public int GetMaskIntValue(string ipMask)
            {
                byte[] maskBytes = IPAddress.Parse(ipMask).GetAddressBytes();
                int onesCount = 0;
                foreach (var b in maskBytes)
                {
                    string bin = Convert.ToString(b, 2);// 转换为二进制字符串
                    int binOnes = 0;
                    foreach (char c in bin)
                    {
                        if (c == '1')
                        {
                            binOnes++;
                        }
                    }
                    onesCount += binOnes;
                }
                return onesCount;
            }

        }



    }
}
