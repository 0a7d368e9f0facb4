/*
 * Turns a flat list of audit log rows into a nested view for display. It makes one entry per
 * distinct user, creation time, SQL flag and SQL text; each entry holds one header per table and
 * primary key, and each header holds one line per row. Rows flagged as SQL keep their statement in
 * NewValue with a blank old value and property name, while other rows carry their formatted old
 * and new values. Null or empty strings become empty strings throughout.
 */
using Quantum.FrameWorkCore.Audit.Model;
using Quantum.FrameWorkCore.CommonModels;
using System.Collections.Generic;
using System.Linq;

namespace Quantum.FrameWorkCore.WebUI
{
    /// <summary>
    /// 列出审计结果
    /// </summary>
    public class AuditWidgetResult
    {
        public AuditWidgetResult(List<GetAuditLogDto> logs)
        {
            // Flag is true even when logs is empty, in which case Details stays an empty list; a
            // null list makes Any() throw ArgumentNullException.
            Flag = true;
            Details = new List<AuditWidgetData>();
            // Grouping uses the raw CreatedDate, but the stored value is a string in the date
            // format from the cached format settings.
            string datetimeFormat = QtFormatSetting.GetQtFormatSettingByCache().DateFormatString;
            if (logs.Any())
            {
                // Example: three rows by one user at one time, all with IsSql 0 and the same Sql,
                // two for table A key 1 and one for table B key 2, give one AuditWidgetData with
                // two headers holding two and one content lines.
                var groupByUserAndDateList = logs.GroupBy(a => new { a.UserId, a.CreatedDate, a.IsSql, a.Sql });
                foreach (var userandDate in groupByUserAndDateList)
                {
                    AuditWidgetData data = new AuditWidgetData
                    {
                        UserId = userandDate.Key.UserId,
                        CreatedDate = userandDate.Key.CreatedDate.ToString(datetimeFormat),
                        IsSql = userandDate.Key.IsSql == 1, //一个用户，一个时间，只有一条sql语句有效。一个用户的一个请求中会触发修改表单与修改明细，这样会产生两条AuditSql记录，
                        Sql = userandDate.Key.Sql,
                        Lines = new List<AuditWidgetDataLineHeader>()
                    };
                    var groupByTablenameAndPriKey = userandDate.GroupBy(a => new { a.TableName, a.PrimaryKey });
                    foreach (var tablenameAndPriKey in groupByTablenameAndPriKey)
                    {
                        AuditWidgetDataLineHeader header = new AuditWidgetDataLineHeader
                        {
                            PrimaryKey = tablenameAndPriKey.Key.PrimaryKey,
                            TableName = ResourceEx.R(tablenameAndPriKey.Key.TableName)
                        };
                        foreach (var item in tablenameAndPriKey)
                        {
                            // IsSql is an integer in the log rows: 1 marks a SQL row, and any
                            // other value marks a property change.
                            if (item.IsSql == 1)
                            {
                                header.ListContent.Add(new AuditWidgetDataLineContent()
                                {
                                    NewValue = string.IsNullOrEmpty(item.Sql) ? "" : item.Sql,
                                    OldValue = "",
                                    PropertyName = ""
                                });
                            }
                            else
                            {
                                header.ListContent.Add(new AuditWidgetDataLineContent()
                                {
                                    NewValue = string.IsNullOrEmpty(item.NewValueFormatted) ? "" : item.NewValueFormatted,
                                    OldValue = string.IsNullOrEmpty(item.OldValueFormatted) ? "" : item.OldValueFormatted,
                                    PropertyName = ResourceEx.R(item.PropertyName) //resx
                                });
                            }
                        }
                        data.Lines.Add(header);
                    }
                    Details.Add(data);
                }
            }
        }
        /// <summary>
        /// Leaves Flag false and Details and Msg null.
        /// </summary>
        public AuditWidgetResult()
        {
        }

        /// <summary>
        /// 查询结果是否有效
        /// </summary>
        public bool Flag { get; set; }
        /// <summary>
        /// 查询失败原因
        /// </summary>
        public string Msg { get; set; }
        /// <summary>
        /// 修改明细
        /// </summary>
        public List<AuditWidgetData> Details { get; set; }
    }

    /// <summary>
    /// 某用户在某时修改了有几张单
    /// </summary>
    public class AuditWidgetData
    {
        /// <summary>
        /// 修改用户
        /// </summary>
        public string UserId { get; set; }
        /// <summary>
        /// 修改时间
        /// </summary>
        public string CreatedDate { get; set; }
        /// <summary>
        /// 是否为SQL审计记录
        /// </summary>
        public bool IsSql { get; set; }
        public string Sql { get; set; }
        /// <summary>
        /// 修改了几张单
        /// </summary>
        public List<AuditWidgetDataLineHeader> Lines { get; set; }
    }
    /// <summary>
    /// 修改了是哪一张单
    /// </summary>
    public class AuditWidgetDataLineHeader
    {
        /// <summary>
        /// ListContent starts as an empty list, so the grouping constructor can add lines to it
        /// directly.
        /// </summary>
        public AuditWidgetDataLineHeader()
        {
            ListContent = new List<AuditWidgetDataLineContent>();
        }
        /// <summary>
        /// 表单主键
        /// </summary>
        public string PrimaryKey { get; set; }
        /// <summary>
        /// 表名
        /// </summary>
        public string TableName { get; set; }
        /// <summary>
        /// 修改的内容
        /// </summary>
        public List<AuditWidgetDataLineContent> ListContent { get; set; }
    }
    /// <summary>
    /// 一单修改了的字段
    /// </summary>
    public class AuditWidgetDataLineContent
    {
        /// <summary>
        /// 字段名名
        /// </summary>
        public string PropertyName { get; set; }
        /// <summary>
        /// 旧值
        /// </summary>
        public string OldValue { get; set; }
        /// <summary>
        /// 新值
        /// </summary>
        public string NewValue { get; set; }
    }
}
