using Quantum.FrameWorkCore.WebUI.AttributeTool;

namespace SCM.Contract.ConvertValue.Cloud
{
    /// <summary>
    /// 资源语言: the languages that the subsystem's texts are kept in
    /// </summary>
    public interface IResourceConvert
    {
    }

    public class ResourceConvert : IResourceConvert, IConvertValue
    {
        public Dictionary<string, Dictionary<string, string>> GetConvertDictionary(string parameter) => new()
        {
            ["zh-cn"] = new() { ["zh-cn"] = "简体中文", ["en-us"] = "英语" },
            ["en-us"] = new() { ["zh-cn"] = "Chinese", ["en-us"] = "English" }
        };
    }
}
