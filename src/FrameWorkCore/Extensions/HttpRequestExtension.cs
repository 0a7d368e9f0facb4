/*
 * Extension methods on ASP.NET Core requests and responses. They clear all headers, set or replace
 * one header, and write an encoding's BodyName into Content-Encoding or Header-Encoding. They also
 * pick a language code for the request and test the request path against a static-file extension
 * pattern. The language is taken from the Lang cookie first, then from the current culture when an
 * Accept-Language header is present, and otherwise from GetUserLanguages.
 */
using Quantum.Framework.Core.StandardLib.CommonModels;
using Quantum.Framework.Core.StandardLib.Reflection;
using Quantum.Framework.Core.StandardLib.WebUI.AttributeTool;
using Quantum.Framework.Extensions;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;
using Quantum.FrameWorkCore.BaseClass;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;

namespace Quantum.FrameWorkCore.Extensions {
    /// <summary>
    /// HttpContext 拓展方法
    /// </summary>
    public static class HttpRequestExtension {
        /// <summary>
        /// The pattern is anchored at the end and matched case-sensitively, so "/site.css" matches,
        /// while "/app.jsx" and "/LOGO.PNG" do not.
        /// </summary>
        private const string STATIC_FILE_NAME_SUFFIX = @"\.jpg$|\.js$|\.png$|\.woff2$|\.css$|\.ico$|\.map$";
        public static void ClearHeaders(this HttpRequest httpRequest) {
            if (httpRequest != null) {
                httpRequest.Headers?.Clear();
            }
        }
        public static void ClearHeaders(this HttpResponse httpResponse) {
            if (httpResponse != null) {
                httpResponse.Headers?.Clear();
            }
        }

        public static void AppendHeader(this HttpRequest httpRequest, string name, string value) {
            if (string.IsNullOrEmpty(name)) {
                throw new Exception("name not allow Null or Empty");
            }
            // If the header already exists, the indexer replaces all of its values with the single
            // new one; otherwise the value is appended as a new header.
            if (httpRequest?.Headers?.ContainsKey(name) == true) {
                httpRequest.Headers[name] = value;
            }
            else {
                httpRequest.Headers.Append(name, value);
            }
        }

        public static void AppendHeader(this HttpResponse httpResponse, string name, string value) {
            if (string.IsNullOrEmpty(name)) {
                throw new Exception("name not allow Null or Empty");
            }
            if (httpResponse?.Headers?.ContainsKey(name) == true) {
                httpResponse.Headers[name] = value;
            }
            else {
                httpResponse.Headers.Append(name, value);
            }
        }

        public static void SetContentEncoding(this HttpResponse httpResponse, Encoding encoding) {
            string name = "Content-Encoding";
            if (httpResponse?.Headers?.ContainsKey(name) == true) {
                // BodyName is the lower-case web name, e.g. "utf-8" for Encoding.UTF8.
                httpResponse.Headers[name] = encoding.BodyName;
            }
            else {
                httpResponse.Headers.Append(name, encoding.BodyName);
            }
        }

        public static void SetHeaderEncoding(this HttpResponse httpResponse, Encoding encoding) {
            string name = "Header-Encoding";
            if (httpResponse?.Headers?.ContainsKey(name) == true) {
                httpResponse.Headers[name] = encoding.BodyName;
            }
            else {
                httpResponse.Headers.Append(name, encoding.BodyName);
            }
        }

        /// <summary>
        /// 获取请求对应语言
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static string GetRequestLanguages(this HttpRequest request) {
            // The cookie wins over every header, so a client that sets Lang always gets that
            // language or the zh-cn fallback.
            var mLang = request.Cookies["Lang"];
            if (!string.IsNullOrWhiteSpace(mLang)) {
                // "zh" is normalised before validation, so it is checked and returned as "zh-cn".
                if (string.Equals(mLang, "zh", StringComparison.OrdinalIgnoreCase)) {
                    mLang = "zh-cn";
                }
                try {
                    // The language list comes from a converter resolved by type name. If both the
                    // type and the service resolve, the cookie value must be one of the
                    // converter's dictionary keys, or zh-cn is used instead. Any failure during
                    // the lookup is swallowed and the cookie value is kept as given.
                    var mConvertValueResolveType = TypeHelper.GetType("SCM.Contract.ConvertValue.Cloud.IResourceConvert");
                    if (mConvertValueResolveType != null) {
                        var service = ConvertValueRegister.ResolveConvertValue(mConvertValueResolveType) as Quantum.FrameWorkCore.WebUI.AttributeTool.IConvertValue;
                        if (service != null) {
                            var mLanguageKeys = service.GetConvertDictionary(null).Select(x => x.Key).ToList();
                            if (mLanguageKeys == null || !mLanguageKeys.Contains(mLang)) {
                                mLang = "zh-cn";
                            }
                        }
                    }
                }
                catch (Exception) {
                    //Ignore
                }

                return mLang;
            }

            var mAcceptLanguages = "zh-cn";
            // Only the header's presence is checked, and its value is never parsed. The result is
            // the current thread culture name in lower case (e.g. "en-US" gives "en-us"), so it
            // depends on whatever set that culture earlier.
            if (!string.IsNullOrWhiteSpace(request.Headers[HeaderNames.AcceptLanguage].ToString())) {
                mAcceptLanguages = System.Threading.Thread.CurrentThread.CurrentCulture.Name.ToLower();
                if (mAcceptLanguages == "my" || mAcceptLanguages == "my-mm") {
                    return "mm";
                }

                return mAcceptLanguages;
            }

            // This is reached only with no Lang cookie and an empty Accept-Language header. "zh"
            // and "zh-cn" map to zh-cn, "zh-tw" and "zh-hk" map to zh-hk, and any other value maps
            // to en-us. A null result leaves the zh-cn default.
            string mUserLang = request.GetUserLanguages();
            if (mUserLang != null) {
                //chs中文
                switch (mUserLang.ToLower()) {
                    case "zh":
                    case "zh-cn":
                        mAcceptLanguages = "zh-cn";
                        break;
                    case "zh-tw":
                    case "zh-hk":
                        mAcceptLanguages = "zh-hk";
                        break;
                    default:
                        mAcceptLanguages = "en-us";
                        break;
                }
            }

            return mAcceptLanguages;
        }

        /// <summary>
        /// 判断是否是静态资源
        /// </summary>
        /// <param name="httpRequest"></param>
        /// <param name="staticFileExtensionPattern">静态资源扩展名正则</param>
        /// <returns></returns>
        public static bool IsStaticResource(this HttpRequest httpRequest, string staticFileExtensionPattern = STATIC_FILE_NAME_SUFFIX) {
            if (httpRequest == null) {
                throw new ArgumentNullException(nameof(httpRequest));
            }
            // Only the path is tested, so a query string such as "?v=2" after "/site.css" does not
            // affect the match.
            return Regex.IsMatch(httpRequest.Path.Value, staticFileExtensionPattern);
        }
    }
}
