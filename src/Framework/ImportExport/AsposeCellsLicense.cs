/*
 * Sets the Aspose.Cells license from a file when the program starts. The signature matches
 * ConfigureStartupInitService, which the build options hook it to.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Quantum.Framework.WebApp.Hosting;
using System;

namespace Quantum.Framework.ImportExport
{
    /// <summary>
    /// 启动时设置 Aspose.Cells 的许可; 设置不成功时记下日志, 程序照常运行(未授权)
    /// </summary>
    public static class AsposeCellsLicense
    {
        public const string LicenseFileName = "Aspose.Cells.lic";

        public static void SetLicense(IServiceProvider serviceProvider, QuantumApplicationBuildContext context)
        {
            // When no ILoggerFactory is registered the logger is null, and both messages are
            // skipped.
            var logger = serviceProvider.GetService<ILoggerFactory>()?.CreateLogger(typeof(AsposeCellsLicense));
            try
            {
                new Aspose.Cells.License().SetLicense(LicenseFileName);
                logger?.LogInformation("Aspose.Cells license set");
            }
            catch (Exception ex)
            {
                // Any exception is caught, so a missing or invalid license never stops startup;
                // only the message is logged.
                logger?.LogWarning("Aspose.Cells license not set, running unlicensed: {Message}", ex.Message);
            }
        }
    }
}
