/*
 * Builds the column list for a query grid from a query model type. The model's properties come
 * first, in the order JqGridParams.SortProInfo gives. The custom fields flagged to show in queries
 * follow, and every column is tagged with the grid type name.
 */
using Quantum.Framework.Core.StandardLib.Reflection;
using Quantum.Framework.Core.StandardLib.WebUI.QtGridStandard;
using Quantum.FrameWorkCore.Reflection;
using System.Collections.Generic;
using System.Linq;

namespace Quantum.FrameWorkCore.WebUI.UDF
{
    /// <summary>
    /// 查询表格的列描述
    /// </summary>
    public static class UdfDisplayForQuerySet
    {
        /// <summary>
        /// 查询模型的列：模型属性（按 JqGridParams.SortProInfo 排序）在前，查询中显示的自定义字段在后
        /// </summary>
        /// <param name="qdt">查询模型类型全名</param>
        /// <param name="tn">表格类型名</param>
        /// <returns></returns>
        public static List<UdfDisplayForQuery> GetModelDescribeInner(string qdt, string tn)
        {
            List<UdfDisplayForQuery> list = new List<UdfDisplayForQuery>();
            var t = TypeHelper.GetType(qdt);
            if (t == null)
            {
                // An unknown type name yields an empty list rather than null.
                return list;
            }

            foreach (var item in JqGridParams.SortProInfo(t.GetPropertyInfosFromCache()))
            {
                // SortID is taken from the count before adding, so numbering runs from 1 without
                // gaps across both loops. For example, three properties and two shown custom
                // fields give 1 to 5.
                list.Add(new UdfDisplayForQuery { PropName = item.Name, SortID = list.Count + 1, TypeName = tn });
            }

            foreach (var item in Base.GetUdfRecordSetLineForQuery(t).Where(x => x.IsShowInQuery == 1))
            {
                list.Add(new UdfDisplayForQuery { PropName = item.Name, SortID = list.Count + 1, TypeName = tn });
            }

            return list;
        }
    }
}
