namespace Quantum.FrameWorkCore.WebUI.GridBtnAuthorization
{
    /// <summary>
    /// 表格导入任务的参数: 进度按 TaskEx&lt;QtGridImportParameter&gt; 记录
    /// </summary>
    public class QtGridImportParameter
    {
        /// <summary>
        /// 导入数据的类型名
        /// </summary>
        public string TypeName { get; set; }
    }
}
