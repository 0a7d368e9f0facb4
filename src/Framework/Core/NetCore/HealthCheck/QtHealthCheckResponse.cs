/*
 * Renders an ASP.NET Core health report as one HTML page. Each report entry becomes a collapsible
 * fieldset whose legend is coloured by status. Its body shows the description and a table of the
 * entry's data. When that data holds nested HealthCheckResult values, as DatabaseHealthCheck
 * produces, the body instead gets one inner fieldset and table per nested result. All markup comes
 * from three templates filled in with string.Format.
 */
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Diagnostics.HealthChecks;

namespace Quantum.Framework.Core.NetCore.HealthCheck;

public class QtHealthCheckResponse
{
    /// <summary>
    /// Page shell with one placeholder for the body. The CSS and script braces are doubled because
    /// the template goes through string.Format, where single braces would throw FormatException.
    /// </summary>
    private static string HtmlDom = """

                                    <!DOCTYPE html>
                                    <html>
                                    <head>
                                        <meta charSet='utf-8'/>
                                        <style>
                                            .collapsible {{
                                                cursor: pointer;
                                            }}
                                    
                                            .content {{
                                                padding: 0 18px;
                                                max-height: 0px;
                                                overflow: hidden;
                                                transition: max-height 0.2s ease-out;
                                            }}
                                    
                                            .active {{
                                                max-height: max-content;
                                            }}
                                    
                                        </style>
                                        <script>
                                            function toggleCollapsible(_this) {{
                                                _this.nextElementSibling.classList.toggle('active');
                                            }}
                                        </script>
                                    </head>
                                    <body>
                                        <span style='color:red'>红色</span>内容必须处理！！<span style='color:darkorange'>黄色</span>不影响程序运行，但是会导致程序部分功能无法使用</br>
                                        点击头可以展开/折叠内容
                                        {0}
                                    </body>
                                    </html>
                                    
                                    """;

    /// <summary>
    /// Placeholder 0 is the legend and 1 is the body. The body div starts with class active, so
    /// everything begins expanded. Clicking the legend toggles active on its next sibling, the div,
    /// which switches max-height between 0 and max-content.
    /// </summary>
    private static string FieldsetDom = """

                                            <fieldset>
                                                <legend class='collapsible' onclick='toggleCollapsible(this);''>{0}</legend>
                                                <div class='content active'>
                                                    {1}
                                                </div>
                                            </fieldset>
                                        """;

    /// <summary>
    /// One two-column table row: key in the first cell, the value's ToString text in the second.
    /// </summary>
    private static string TrDom = "<tr><td>{0}</td><td>{1}</td></tr>";

    public static Task WriteResponse(HttpContext context, HealthReport healthReport)
    {
        // The content type is set before writing because headers cannot change once the body has
        // started.
        context.Response.ContentType = "text/html; charset=utf-8";
        var stringBuilder = new StringBuilder();
        foreach (var entry in healthReport.Entries)
        {
            var color = "black";
            // Unhealthy is red, Degraded dark orange and anything else black, matching the colour
            // key at the top of the page.
            switch (entry.Value.Status)
            {
                case HealthStatus.Unhealthy:
                    color = "red";
                    break;
                case HealthStatus.Degraded:
                    color = "darkorange";
                    break;
            }

            var status = $"<span style='color:{color}'>检查内容：{entry.Key}</span>";
            var entryBuilder = new StringBuilder();
            // Line breaks in the description become br tags so multi-line messages keep their
            // layout in HTML.
            entryBuilder.AppendLine($"检查结果：{entry.Value.Description!.Replace(Environment.NewLine, "<br/>")}");
            if (entry.Value.Data.Any())
            {
                var first = entry.Value.Data.First();
                // Only the first value decides the layout. If it is a HealthCheckResult, the data
                // is treated as nested results and any non-result values are skipped; otherwise
                // every pair goes into one flat table.
                if (first.Value is HealthCheckResult)
                {
                    foreach (var item in entry.Value.Data)
                        if (item.Value is HealthCheckResult healthCheckResult)
                        {
                            var resultColor = "black";
                            switch (healthCheckResult.Status)
                            {
                                case HealthStatus.Unhealthy:
                                    resultColor = "red";
                                    break;
                                case HealthStatus.Degraded:
                                    resultColor = "darkorange";
                                    break;
                            }

                            var tableBuilder = new StringBuilder();
                            // Example: an entry that is Degraded because one stored result is
                            // Unhealthy gets a dark-orange outer legend and a red inner legend for
                            // that result's key.
                            var frameStatus = $"<span style='color:{resultColor}'>{item.Key}</span>";
                            tableBuilder.AppendLine("<table border='1' cellspacing='0' cellpadding='0'>");
                            // The nested result's own Data becomes the rows, and an empty Data
                            // yields an empty table.
                            foreach (var keyValuePair in healthCheckResult.Data)
                                tableBuilder.AppendLine(string.Format(TrDom, keyValuePair.Key, keyValuePair.Value));
                            tableBuilder.AppendLine("</table>");
                            entryBuilder.AppendLine(string.Format(FieldsetDom, frameStatus, tableBuilder));
                        }
                }
                else
                {
                    var tableBuilder = new StringBuilder();
                    tableBuilder.AppendLine("<table border='1' cellspacing='0' cellpadding='0'>");
                    foreach (var (key, value) in entry.Value.Data)
                        tableBuilder.AppendLine(string.Format(TrDom, key, value));
                    tableBuilder.AppendLine("</table>");
                    entryBuilder.AppendLine(tableBuilder.ToString());
                }
            }

            // Builders passed as format arguments become text through ToString. Their contents are
            // not parsed as format strings, so braces in check data do not break formatting.
            stringBuilder.AppendLine(string.Format(FieldsetDom, status, entryBuilder));
        }

        var allContent = string.Format(HtmlDom, stringBuilder.ToString());
        // WriteAsync encodes the page as UTF-8, matching the charset in the content type.
        return context.Response.WriteAsync(allContent);
    }

}
