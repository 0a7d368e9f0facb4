/*
 * Turns rule rows into a Dynamic LINQ where text. Rows lacking a field or operator, or whose field
 * is missing from the filter type, are dropped. The rest are ordered by SortId when any is set and
 * joined by each row's Logic, and runs of adjacent rows sharing a Group are wrapped in
 * parentheses. Each value is first mapped from display names to keys through
 * ConvertValueAttribute, then BuildOne writes the condition for its operator.
 */
using Quantum.FrameWorkCore.WebUI;
using Quantum.FrameWorkCore.WebUI.AttributeTool;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Quantum.FrameWorkCore.EFEx
{
    /// <summary>
    /// 把规则设置（RuleSetValue）拼成 Dynamic LINQ 的条件表达式
    /// </summary>
    public static class QtRuleSetBuilder
    {
        /// <summary>
        /// 按规则生成条件，如：(NAME=="a" and QTY>="2") Or CODE.Contains("x")
        /// </summary>
        /// <param name="ruleSetValues">规则</param>
        /// <param name="convertValueType">值按该类型属性上的 ConvertValueAttribute 由名称转换为键</param>
        /// <param name="filterModelType">只保留该类型上存在的字段</param>
        /// <returns></returns>
        public static StringBuilder BuildSqlWhereByRule(List<RuleSetValue> ruleSetValues, Type convertValueType = null, Type filterModelType = null)
        {
            StringBuilder sb = new StringBuilder();
            // A null list yields an empty builder rather than an exception.
            if (ruleSetValues == null)
            {
                return sb;
            }
            var rules = ruleSetValues.Where(x => !string.IsNullOrWhiteSpace(x.FiledValue) && !string.IsNullOrWhiteSpace(x.Op)
                                                 && (filterModelType == null || filterModelType.GetProperty(x.FiledValue) != null)).ToList();
            // When every SortId is zero the input order is kept; OrderBy is stable, so rows with
            // equal SortId also keep their relative order.
            if (rules.Sum(x => x.SortId) > 0)
            {
                rules = rules.OrderBy(x => x.SortId).ToList();
            }

            for (int i = 0; i < rules.Count; i++)
            {
                var rule = rules[i];
                string group = rule.Group?.Trim();
                bool hasGroup = !string.IsNullOrEmpty(group);
                // Groups are found only from neighbouring rows: groups g,g,none,g give (c1 and c2)
                // and c3 and (c4), so a group name interrupted by another row opens a second
                // parenthesis.
                bool groupStart = hasGroup && (i == 0 || rules[i - 1].Group?.Trim() != group);
                bool groupEnd = hasGroup && (i == rules.Count - 1 || rules[i + 1].Group?.Trim() != group);

                if (i > 0)
                {
                    // The first row's Logic is never used; any Logic other than Or in any case,
                    // null included, joins with and. The joiner comes before the opening
                    // parenthesis, so a group's first row decides how the group joins what
                    // precedes it.
                    sb.Append("Or".Equals(rule.Logic?.Trim(), StringComparison.OrdinalIgnoreCase) ? " Or " : " and ");
                }
                if (groupStart)
                {
                    sb.Append('(');
                }
                sb.Append(BuildOne(rule.FiledValue.Trim(), rule.Op.Trim(), ConvertValue(rule, convertValueType)));
                if (groupEnd)
                {
                    sb.Append(')');
                }
            }
            return sb;
        }

        private static string ConvertValue(RuleSetValue rule, Type convertValueType)
        {
            // The attribute is looked up by the trimmed field name; with no attribute or an empty
            // value the raw value passes through.
            var attr = convertValueType?.GetProperty(rule.FiledValue.Trim())?.GetCustomAttribute<ConvertValueAttribute>();
            if (attr == null || string.IsNullOrEmpty(rule.Val))
            {
                return rule.Val;
            }
            var dic = attr.GetKeyNameDictionary();
            // Each comma-separated name becomes the first key whose name matches exactly and
            // untrimmed; unmatched parts stay as written, e.g. "Open,X" with key 1 named Open
            // gives "1,X".
            return string.Join(",", rule.Val.Split(',').Select(v => dic.FirstOrDefault(x => x.Value == v).Key ?? v));
        }

        private static string BuildOne(string field, string op, string val)
        {
            switch (op)
            {
                case "⊂":
                    return field + ".Contains(" + Quote(val) + ")";
                case "⊄":
                    return "!" + field + ".Contains(" + Quote(val) + ")";
                case "bw":
                    return field + ".StartsWith(" + Quote(val) + ")";
                case "ew":
                    return field + ".EndsWith(" + Quote(val) + ")";
                case "==":
                    // Only == and != go through Literal, so they alone can compare with null;
                    // every other operator quotes its value.
                    return field + "==" + Literal(val);
                case "<>":
                case "!=":
                    return field + "!=" + Literal(val);
                case "≥":
                case ">=":
                    // Comparisons quote the value, e.g. QTY with >= and 2 gives QTY>="2".
                    return field + ">=" + Quote(val);
                case "≤":
                case "<=":
                    return field + "<=" + Quote(val);
                case ">":
                case "<":
                    return field + op + Quote(val);
                case "sdiff":
                    // sdiff and ediff need a whole number of days, otherwise Days throws
                    // FormatException; e.g. sdiff 7 on CDATE gives
                    // CDATE<=DateTime.Now.AddDays(-7).
                    return field + "<=DateTime.Now.AddDays(-" + Days(val) + ")";
                case "ediff":
                    return field + ">=DateTime.Now.AddDays(" + Days(val) + ")";
                case "in":
                    // in, ni and mc split the value on commas and trim each part; in and mc join
                    // with Or, ni with and, all inside parentheses so they stay one term, e.g.
                    // CODE in "a, b" gives (CODE=="a" Or CODE=="b").
                    return "(" + string.Join(" Or ", Split(val).Select(v => field + "==" + Quote(v))) + ")";
                case "ni":
                    return "(" + string.Join(" and ", Split(val).Select(v => field + "!=" + Quote(v))) + ")";
                case "mc":
                    return "(" + string.Join(" Or ", Split(val).Select(v => field + ".Contains(" + Quote(v) + ")")) + ")";
                default:
                    // An unknown operator throws, so one bad row fails the whole expression.
                    throw new NotSupportedException("不支持的操作符:" + op);
            }
        }

        private static IEnumerable<string> Split(string val)
        {
            return (val ?? "").Split(',').Select(x => x.Trim());
        }

        private static int Days(string val)
        {
            return int.Parse((val ?? "").Trim());
        }

        /// <summary>
        /// 值 NULL 写成 null，其余加引号
        /// </summary>
        private static string Literal(string val)
        {
            return "null".Equals(val?.Trim(), StringComparison.OrdinalIgnoreCase) ? "null" : Quote(val);
        }

        private static string Quote(string val)
        {
            // Backslashes are escaped before quotes so the backslashes added for quotes are not
            // doubled; a null value becomes an empty quoted string.
            return "\"" + (val ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
