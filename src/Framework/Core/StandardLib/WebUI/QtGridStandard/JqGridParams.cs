using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;

namespace Quantum.Framework.Core.StandardLib.WebUI.QtGridStandard
{
    /// <summary>
    /// 表格参数
    /// </summary>
    public class JqGridParams
    {
        /// <summary>
        /// 列顺序：有 Display(Order) 的属性按 Order 排在前，其余保持声明顺序
        /// </summary>
        /// <param name="properties"></param>
        /// <returns></returns>
        public static PropertyInfo[] SortProInfo(PropertyInfo[] properties)
        {
            return properties.OrderBy(p => p.GetCustomAttribute<DisplayAttribute>()?.GetOrder() ?? int.MaxValue).ToArray();
        }
    }
}
