/*
 * Registers ASP.NET Core health checks at startup and supplies a check that probes internal
 * services over HTTP. ConfigureServices adds the health-check builder, a hosted database check
 * service, two scoped helpers and a named HTTP client. It then registers each BaseHealthCheck
 * subtype found by reflection, under its Description or its type name. QuantumServiceHealthCheck
 * gets its targets either from the Nacos naming service or from QuantumService nodes in the
 * framework config XML. It sends a GET with a one-second timeout to each target and collects one
 * QuantumServiceCheckResult per probe. The check is Unhealthy if any probe failed.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.ComponentModel;
using System.Reflection;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Xml;
using Quantum.FrameWorkCore.Encrypt;
using Quantum.Framework;
using Quantum.Framework.Core.ConfigAndServiceCenterByNacos;

namespace Quantum.FrameWorkCore.HealthCheck
{
    public class QuantumHealthCheckExtention:IQuantumCoreServiceRegister
    {
        public int Order => 999;

        public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment) {
            // The bootstrap logger from the build context is used because no service provider
            // exists yet while services are being registered.
            var mLogger = Quantum.Framework.Infrastructure.Singleton<Quantum.Framework.WebApp.Hosting.QuantumApplicationBuildContext>.Instance.BootstrapLogger;
            var mHealthCheckBuilder = services.AddHealthChecks();
            services.AddHostedService<Quantum.Framework.Core.NetCore.HealthCheck.DatabaseHealthCheckBackgroundService>();
            services.AddScoped<Quantum.Framework.Core.NetCore.HealthCheck.HealthCheckTaskService>();
            services.AddScoped<Quantum.Framework.Core.NetCore.HealthCheck.DbTestService>();
            // The service check probes the configured services through this named client.
            services.AddHttpClient("ScmInternal");
            try {

                // Two types with the same Description would produce duplicate registration names,
                // which the ASP.NET Core health check service rejects.
                var mBaseHealthChecks = Quantum.Framework.Core.StandardLib.Utility.ReflectionHelper.GetAssignableFrom<BaseHealthCheck>();
                foreach (var mHealthCheckType in mBaseHealthChecks) {
                    var mDescribeAttri = mHealthCheckType.GetCustomAttribute<DescriptionAttribute>();
                    var mCheckName = mDescribeAttri == null ? mHealthCheckType.Name : mDescribeAttri.Description;
                    // Each foreach iteration captures its own mHealthCheckType, so each factory
                    // builds its own type. GetServiceOrCreateInstance uses a container
                    // registration if there is one, and otherwise constructs the type with
                    // constructor arguments taken from the provider.
                    mHealthCheckBuilder.Add(new HealthCheckRegistration(mCheckName, (sp) => {
                        return Microsoft.Extensions.DependencyInjection.ActivatorUtilities.GetServiceOrCreateInstance(sp, mHealthCheckType) as IHealthCheck;
                    }, null, null));
                }
            }
            catch (Exception ex) {
                // A failure during the scan stops the remaining registrations, but it is only
                // logged and startup continues.
                mLogger.LogError(ex, "HealthCheck服务注册失败");
            }

        }
    }
    /// <summary>
    /// 检查内部接口服务是否连通
    /// </summary>
    [Description("内部接口服务检查")]
    public class QuantumServiceHealthCheck : BaseHealthCheck {
        public override async Task<HealthCheckResult> CheckHealthForDeviceAsync(HealthCheckContext context, CancellationToken cancellationToken = default) {
            List<QuantumServiceCheckResult> mCheckResult;
            if (NacosOptions.IsEnabled) {
                mCheckResult = await CheckServiceByNacos();
            }
            else {
                mCheckResult = await CheckServiceByQuantumFrameworkConfig();
            }

            // An empty result list, meaning no instances or no configured nodes, has no failures
            // and is reported Healthy.
            var mCheckFailedService = mCheckResult.Any(a => !a.IsSuccess);
            if (mCheckFailedService) {
                return HealthCheckResult.Unhealthy(SaltEncrypt.SaltEncryptString(string.Join(";", mCheckResult.Where(a => !a.IsSuccess).Select(a => a.Url))));
            }
            else {
                return HealthCheckResult.Healthy("连通性通过");
            }
        }

        private static async Task<List<QuantumServiceCheckResult>> CheckServiceByNacos() {
            var mNamingService = Quantum.Framework.QuantumContexts.Context.RootServiceProvider?.GetService<Quantum.Framework.Core.IConfigAndServicesCenter.IQtNamingServiceCenter>();
            var mServiceTestResult = new List<QuantumServiceCheckResult>();
            var mNacosInstances = await mNamingService.GetAllInstance(100);
            if (mNacosInstances?.Count > 0) {
                var mHttpClientFactory = Quantum.Framework.QuantumContexts.Context.RootServiceProvider.GetRequiredService<System.Net.Http.IHttpClientFactory>();
                foreach (var item in mNacosInstances) {
                    string mDatacontract = item.ServiceName;
                    // The probe always uses plain http and the fixed /health path on the
                    // instance's IP and port.
                    string testUrl = $"http://{item.Ip}:{item.Port}/health";

                    try {
                        using (var mHttpClient = mHttpClientFactory.CreateClient("ScmInternal")) {
                            // If the one-second timeout is exceeded, the request throws. That
                            // exception is caught below and recorded as a failed probe.
                            mHttpClient.Timeout = new TimeSpan(0, 0, 1);
                            // The body is discarded. GetStringAsync throws on a non-success status
                            // code, so a 500 response counts as a failure just like a connection
                            // error.
                            var msg = await mHttpClient.GetStringAsync(testUrl); //ReceiveTimeout=1秒
                            mServiceTestResult.Add(new QuantumServiceCheckResult {
                                IsSuccess = true,
                                ServiceName = mDatacontract,
                                Url = testUrl
                            });
                            continue;
                        }
                    }
                    catch (Exception ex) {
                        mServiceTestResult.Add(new QuantumServiceCheckResult {
                            IsSuccess = false,
                            ServiceName = mDatacontract,
                            Url = testUrl,
                            ErrorMsg = ex.Message
                        });
                    }
                }
            }
            return mServiceTestResult;
        }

        private static async Task<List<QuantumServiceCheckResult>> CheckServiceByQuantumFrameworkConfig() {
            // The XPath "//QuantumService" selects matching elements at any depth of the config
            // document.
            var mServiceList = Quantum.FrameWorkCore.QuantumFrameWorkCoreConfig.GetConfigXml().SelectNodes("//QuantumService");
            var mServiceTestResult = new List<QuantumServiceCheckResult>();
            if (mServiceList != null && mServiceList.Count > 0) {
                var mHttpClientFactory = Quantum.Framework.QuantumContexts.Context.RootServiceProvider.GetRequiredService<System.Net.Http.IHttpClientFactory>();
                foreach (XmlNode mNode in mServiceList) {
                    // Nodes without attributes are skipped and add no result, so they never affect
                    // the outcome.
                    if (mNode.Attributes != null) {
                        string mDatacontract = GetNodeAttribValue(mNode, "Datacontract");
                        string mServiceAddress = GetNodeAttribValue(mNode, "Address");
                        string mApiUrl = GetNodeAttribValue(mNode, "ApiUrl");
                        // UseApi decides whether ApiUrl or Address is probed. A missing attribute
                        // yields an empty URL, which the request rejects, so that node is recorded
                        // as failed.
                        bool mUseApi = ConvertString2Boolean(GetNodeAttribValue(mNode, "UseApi"));

                        //只有启用了CoreApi支持，才谈TestUrl
                        string mTestUrl = mUseApi ? mApiUrl : mServiceAddress;
                        try {
                            using (var mHttpClient = mHttpClientFactory.CreateClient("ScmInternal")) {
                                mHttpClient.Timeout = new TimeSpan(0, 0, 1);
                                var msg = await mHttpClient.GetStringAsync(mTestUrl); //ReceiveTimeout=1秒
                                mServiceTestResult.Add(new QuantumServiceCheckResult {
                                    IsSuccess = true,
                                    ServiceName = mDatacontract,
                                    Url = mTestUrl
                                });
                                continue;
                            }
                        }
                        catch (Exception ex) {
                            mServiceTestResult.Add(new QuantumServiceCheckResult {
                                IsSuccess = false,
                                ServiceName = mDatacontract,
                                Url = mTestUrl,
                                ErrorMsg = ex.Message
                            });
                        }
                    }
                }
            }
            return mServiceTestResult;
        }

        #region Private Function

        private static string GetNodeAttribValue(XmlNode node, string key) {
            if (node.Attributes?[key] == null) {
                return string.Empty;
            }
            return node.Attributes[key].Value;
        }

        /// <summary>
        /// Matching is done in lower case, so "True", "Y", "YES", "是" and "1" give true. Null,
        /// empty and any other value such as "on" give false.
        /// </summary>
        private static bool ConvertString2Boolean(string stringValue) {
            stringValue = stringValue ?? "";

            string mToLower = stringValue.ToLower();

            if (mToLower == "true"
                || mToLower == "y"
                || mToLower == "yes"
                || mToLower == "是"
                || mToLower == "1"
                ) {
                return true;
            }
            return false;
        }
        #endregion
    }

    /// <summary>
    /// One probe outcome. ErrorMsg is set only on failure, from the exception message.
    /// </summary>
    public class QuantumServiceCheckResult {
        public string ServiceName { get; set; }
        public string Url { get; set; }
        public bool IsSuccess { get; set; }
        public string ErrorMsg { get; set; }

    }
}
