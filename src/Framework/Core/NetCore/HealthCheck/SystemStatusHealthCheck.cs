/*
 * Health check that reports Healthy with the service start time and the framework configuration
 * XML passed through SaltEncrypt.SaltEncryptString, unless building that text throws.
 */
using System.ComponentModel;
using System.Text;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.Encrypt;
using Quantum.FrameWorkCore.ExceptionEx;
using Quantum.FrameWorkCore.HealthCheck;

namespace Quantum.Framework.Core.NetCore.HealthCheck;

[Description("系统状态检查")]
public class SystemStatusHealthCheck : BaseHealthCheck
{
    public override async Task<HealthCheckResult> CheckHealthForDeviceAsync(HealthCheckContext context,
        CancellationToken cancellationToken = new CancellationToken())
    {
        // Lets the method stay async; the work below is synchronous.
        await Task.CompletedTask;
        try
        {
            var stringBuilder = new StringBuilder();
            stringBuilder.AppendLine("系统启动时间：" + QuantumFrameWorkCoreConfig.SystemUpDate);
            stringBuilder.AppendLine("Conifg配置请查看health-txt,需要解密");
            // The encrypted config appears both in the description and in Data, so the HTML writer
            // also shows it as a table row.
            IReadOnlyDictionary<string, object> keyValuePairs = new Dictionary<string, object>
            {
                { "Quantum.FrameworkCore.config", SaltEncrypt.SaltEncryptString(QuantumFrameWorkCoreConfig.GetConfigXml().InnerXml) }
            };
            stringBuilder.AppendLine(keyValuePairs["Quantum.FrameworkCore.config"].ToString());
            return HealthCheckResult.Healthy(stringBuilder.ToString(), keyValuePairs);
        }
        catch (Exception ex)
        {
            // Failures become Unhealthy with the shortened message that ExceptionTool builds from
            // the exception.
            return HealthCheckResult.Unhealthy(ExceptionTool.GetSimpleErrorMsgByEFException(ex), null);
        }
    }
}
