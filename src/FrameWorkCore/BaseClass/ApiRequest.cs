using Microsoft.AspNetCore.Http;
using System;
using System.IO;

namespace Quantum.FrameWorkCore.BaseClass
{
    /// <summary>
    /// Envelope for API calls: the payload in Data plus access and refresh tokens.
    /// </summary>
    public class ApiRequest<T>
    {
        public T Data { get; set; }
        public string Access_Token { get; set; }
        public string Refer_Token { get; set; }

        public ApiRequest() { }
        /// <summary>
        /// Tries a JSON body first and falls back to the form fields of a form request when the body
        /// is empty or does not deserialize. The body must be seekable. The position is reset afterwards so later
        /// readers still see the whole body.
        /// </summary>
        public ApiRequest(HttpContext context) {
            Stream mStreamBody = context.Request.Body;
            mStreamBody.Position = 0L;
            string mResquestBody = new StreamReader(mStreamBody).ReadToEnd();
            mStreamBody.Position = 0L;

            ApiRequest<T> mQuantumApiRequest = null;
            if (!string.IsNullOrEmpty(mResquestBody)) {
                try {
                    mQuantumApiRequest = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<ApiRequest<T>>(mResquestBody);
                }
                catch (Exception ) {
                }
                if (mQuantumApiRequest != null) {
                    Access_Token = mQuantumApiRequest.Access_Token;
                    Refer_Token = mQuantumApiRequest.Refer_Token;
                    Data = mQuantumApiRequest.Data;
                }
            }
            if ((string.IsNullOrEmpty(mResquestBody) || mQuantumApiRequest == null) && context.Request.HasFormContentType) {
                Access_Token = context.Request.Form["Access_Token"];
                Refer_Token = context.Request.Form["Refer_Token"];
                string DataString = context.Request.Form["Data"];
                if (!string.IsNullOrEmpty(DataString)) {
                    try {
                        // Data in a form is a JSON string. When it fails to parse, Data keeps its
                        // default.
                        Data = Quantum.FrameWorkCore.JsonEx.JsonConvert.DeserializeObject<T>(DataString);
                    }
                    catch {

                    }

                }
            }
        }
    }
}
