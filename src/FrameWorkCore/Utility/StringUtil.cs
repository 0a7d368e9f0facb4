/*
 * Checks text against an email, mobile-number or time-period format. GetCharacterType picks the
 * rule from a DTOEditAttribute, where an explicit CharacterType comes before the boolean flags.
 * GetValidateMessage returns a localized message when the text does not match, and an empty string
 * when it matches or is empty.
 */
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using System.Text.RegularExpressions;

namespace Quantum.FrameWorkCore.Utility
{
    /// <summary>
    /// 字符格式规则
    /// </summary>
    public enum CharacterType
    {
        None = 0,
        Email = 1,
        Mobile = 2,
        Period = 3
    }

    /// <summary>
    /// 按字符格式规则校验文本
    /// </summary>
    public static class StringUtil
    {
        private static readonly Regex EmailRegex = new Regex(@"^[\w.+-]+@[\w-]+(\.[\w-]+)+$");
        /// <summary>
        /// Eleven digits: a 1, then 3 to 9, then nine more; e.g. 13812345678 matches and
        /// 12812345678 does not.
        /// </summary>
        private static readonly Regex MobileRegex = new Regex(@"^1[3-9]\d{9}$");
        /// <summary>
        /// One or more HH:mm-HH:mm ranges joined by commas, with hours 0 to 23 and an optional
        /// leading zero, e.g. 8:00-12:00,13:00-17:00; it does not check that a range's start comes
        /// before its end.
        /// </summary>
        private static readonly Regex PeriodRegex = new Regex(@"^([01]?\d|2[0-3]):[0-5]\d-([01]?\d|2[0-3]):[0-5]\d(,([01]?\d|2[0-3]):[0-5]\d-([01]?\d|2[0-3]):[0-5]\d)*$");

        /// <summary>
        /// 字段要用的规则: 特性里指定的, 否则按 ValidateIsEmail / ValidateIsMobile / ValidateIsPeriod
        /// </summary>
        public static CharacterType GetCharacterType(DTOEditAttribute attribute)
        {
            if (attribute == null)
            {
                return CharacterType.None;
            }
            if (attribute.CharacterType != CharacterType.None)
            {
                return attribute.CharacterType;
            }
            // The flags are tried in the order Email, Mobile, Period, so when several are set the
            // first one wins.
            if (attribute.ValidateIsEmail)
            {
                return CharacterType.Email;
            }
            if (attribute.ValidateIsMobile)
            {
                return CharacterType.Mobile;
            }
            return attribute.ValidateIsPeriod ? CharacterType.Period : CharacterType.None;
        }

        /// <summary>
        /// 不合规则时返回说明, 合规则(或空值)时返回空串
        /// </summary>
        public static string GetValidateMessage(CharacterType characterType, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            switch (characterType)
            {
                case CharacterType.Email:
                    return EmailRegex.IsMatch(value) ? string.Empty : C.R("邮箱格式错误");
                case CharacterType.Mobile:
                    return MobileRegex.IsMatch(value) ? string.Empty : C.R("请输入合法的手机号");
                case CharacterType.Period:
                    return PeriodRegex.IsMatch(value) ? string.Empty : C.R("必须为:8:00-12:00,13:00-17:00格式时间段");
                // None, and any other value, always passes.
                default:
                    return string.Empty;
            }
        }
    }
}
