/*
 * Serializable carrier for a selected administrative region: province, city, county and street ids
 * plus the requested level. Only the five members marked DataMember take part in data-contract
 * serialization, so Url and DefaultValueByID are left out of it.
 */
using System;

namespace Quantum.FrameWorkCore.WebUI
{
    /// <summary>
    /// 行政区域最终选择结果
    /// </summary>
    [Serializable]
    [System.Runtime.Serialization.DataContract]
    public class AddressParameter
    {
        [System.Runtime.Serialization.DataMember]
        public string CityByID { get; set; }
    [System.Runtime.Serialization.DataMember]
        public string ProvinceByID { get; set; }
    [System.Runtime.Serialization.DataMember]
        public string CountyByID { get; set; }
    [System.Runtime.Serialization.DataMember]
        public string StreetByID { get; set; }
    [System.Runtime.Serialization.DataMember]
        public string RequestLevel { get; set; }

        /// <summary>
        /// 请求地址
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// 默认值[格式：p3d_province:b2e_city:c9f_county:45a_street]
        /// </summary>
        public string DefaultValueByID { get; set; }
    }
}
