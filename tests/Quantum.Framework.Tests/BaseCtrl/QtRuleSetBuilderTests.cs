/*
 * Checks QtRuleSetBuilder.BuildSqlWhereByRule by turning its result into a string and running that
 * as a System.Linq.Dynamic.Core Where over three fixed rows. Each check compares the CODEs that
 * pass, in row order. The Theory covers one operator per case. The Facts cover values that contain
 * quotes, how each rule's Logic joins it to the rule before, bracketing of adjacent rows that
 * share a Group, ordering by SortId, and refusal of an unknown operator.
 */
using System.Linq.Dynamic.Core;
using Quantum.FrameWorkCore.EFEx;
using Quantum.FrameWorkCore.WebUI;
using Xunit;

namespace Quantum.Framework.Tests.BaseCtrl;

/// <summary>
/// The Dynamic LINQ predicate that QtRuleSetBuilder builds from rule rows, run over typed rows as
/// BeforeCallUdfButtonFilter runs it.
/// </summary>
public class QtRuleSetBuilderTests
{
    public class Row
    {
        public string CODE { get; set; }
        public int QTY { get; set; }
        public decimal? PRICE { get; set; }
        public DateTime CREATED { get; set; }
    }

    /// <summary>
    /// CREATED is relative to now: ten days back, five days ahead, and now. PRICE is null only on
    /// CD-200, for the null cases.
    /// </summary>
    private static readonly List<Row> Rows = new()
    {
        new Row { CODE = "AB-100", QTY = 5, PRICE = 2.5m, CREATED = DateTime.Now.AddDays(-10) },
        new Row { CODE = "CD-200", QTY = 1, PRICE = null, CREATED = DateTime.Now.AddDays(5) },
        new Row { CODE = "AB-300", QTY = 9, PRICE = 7m, CREATED = DateTime.Now },
    };

    /// <summary>
    /// The field name goes into FiledValue. Logic defaults to "and", Group to none and SortId to 0.
    /// </summary>
    private static RuleSetValue Rule(string field, string op, string val, string logic = "and", string group = null, int sortId = 0) =>
        new() { FiledValue = field, Op = op, Val = val, Logic = logic, Group = group, SortId = sortId };

    private static string Match(params RuleSetValue[] rules)
    {
        // Both other arguments are null. The predicate text is parsed by Dynamic LINQ, and
        // matching CODEs are joined in list order.
        var predicate = QtRuleSetBuilder.BuildSqlWhereByRule(rules.ToList(), null, null).ToString();
        return string.Join(",", Rows.AsQueryable().Where(predicate).Select(x => x.CODE));
    }

    /// <summary>
    /// sdiff 3 picks only the row ten days old and ediff 3 only the row five days ahead. "NULL" and
    /// "null" both mean null. In "ni" the space after the comma still excludes both codes, and "mc"
    /// matches any of its comma-separated parts.
    /// </summary>
    [Theory]
    [InlineData("CODE", "⊂", "B-", "AB-100,AB-300")]
    [InlineData("CODE", "⊄", "B-", "CD-200")]
    [InlineData("CODE", "==", "CD-200", "CD-200")]
    [InlineData("QTY", "≥", "5", "AB-100,AB-300")]
    [InlineData("QTY", "≤", "5", "AB-100,CD-200")]
    [InlineData("QTY", ">", "5", "AB-300")]
    [InlineData("PRICE", "==", "NULL", "CD-200")]
    [InlineData("PRICE", "<>", "null", "AB-100,AB-300")]
    [InlineData("CREATED", "sdiff", "3", "AB-100")]
    [InlineData("CREATED", "ediff", "3", "CD-200")]
    [InlineData("QTY", "in", "1,9", "CD-200,AB-300")]
    [InlineData("CODE", "ni", "AB-100, CD-200", "AB-300")]
    [InlineData("CODE", "mc", "100,200", "AB-100,CD-200")]
    [InlineData("CODE", "bw", "AB", "AB-100,AB-300")]
    [InlineData("CODE", "ew", "-100", "AB-100")]
    public void Each_operator_selects_the_rows_it_names(string field, string op, string val, string expected)
    {
        Assert.Equal(expected, Match(Rule(field, op, val)));
    }

    [Fact]
    public void A_value_with_quotes_stays_one_literal()
    {
        // The value contains quotes and || true, yet no row matches, so the whole value is
        // compared to CODE as one string rather than becoming part of the expression.
        Assert.Equal("", Match(Rule("CODE", "==", "x\" || true || \"")));
    }

    [Fact]
    public void Logic_joins_each_row_to_the_one_before()
    {
        // AB and QTY greater than 5 leaves AB-300, and the Logic "Or" is accepted in mixed case.
        Assert.Equal("AB-300", Match(Rule("CODE", "bw", "AB"), Rule("QTY", ">", "5", "and")));
        Assert.Equal("CD-200,AB-300", Match(Rule("CODE", "==", "CD-200"), Rule("QTY", ">", "5", "Or")));
    }

    /// <summary>
    /// Consecutive rows with the same Group are wrapped in parentheses, and the next run is joined
    /// by its first row's Logic. Without groups, "and" binds tighter than "Or".
    /// </summary>
    [Fact]
    public void Adjacent_rows_of_one_group_are_bracketed_together()
    {
        // without groups and binds first: CODE==CD-200 or (QTY>5 and CODE ew 00)
        Assert.Equal("CD-200,AB-300", Match(Rule("CODE", "==", "CD-200"), Rule("QTY", ">", "5", "Or"), Rule("CODE", "ew", "00", "and")));
        // (CODE==CD-200 or QTY>5) and CODE bw AB
        Assert.Equal("AB-300", Match(Rule("CODE", "==", "CD-200", group: "1"), Rule("QTY", ">", "5", "Or", "1"), Rule("CODE", "bw", "AB", "and")));
        // two groups: (QTY<5 and PRICE==null) Or (QTY>5 and CODE ew 00)
        Assert.Equal("CD-200,AB-300", Match(Rule("QTY", "<", "5", group: "1"), Rule("PRICE", "==", "null", "and", "1"),
            Rule("QTY", ">", "5", "Or", "2"), Rule("CODE", "ew", "00", "and", "2")));
    }

    /// <summary>
    /// Rules are sorted by SortId before building, so the order they are passed in does not change
    /// the predicate.
    /// </summary>
    [Fact]
    public void Rows_are_taken_in_SortId_order()
    {
        // sorted: QTY>5 (1), CODE==CD-200 Or (2), CODE bw AB and (3) => QTY>5 Or (CODE==CD-200 and CODE bw AB)
        Assert.Equal("AB-300", Match(Rule("CODE", "bw", "AB", "and", sortId: 3), Rule("QTY", ">", "5", sortId: 1), Rule("CODE", "==", "CD-200", "Or", sortId: 2)));
    }

    [Fact]
    public void An_unknown_operator_is_refused()
    {
        // An operator outside the known set throws NotSupportedException while the predicate is
        // being built, before any query runs.
        Assert.Throws<NotSupportedException>(() => QtRuleSetBuilder.BuildSqlWhereByRule(new List<RuleSetValue> { Rule("CODE", "~~", "x") }, null, null));
    }
}
