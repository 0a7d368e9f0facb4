/*
 * Starts the program through TestHost against a MariaDB schema rebuilt by each database test and
 * the same Redis the program reads, then checks the health-api JSON and the health-txt page. The
 * database tests clear the job's Redis key and start the host with a DbInfos entry so the
 * subsystem's factory is registered. They then poll Redis until a result appears, and only after
 * that read the endpoints. The service-check tests add a QuantumService node to the framework's
 * config XML and point it at a local listener that answers, or at a free port where nothing is
 * started. All tests share one database and one Redis, so each resets the state it reads.
 */
using System.Net;
using System.Text.Json;
using System.Xml;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MySql.Data.MySqlClient;
using Quantum.FrameWorkCore.Redis;
using StackExchange.Redis;
using Quantum.FrameWorkCore;
using Quantum.FrameWorkCore.EFEx;
using Xunit;

namespace Quantum.Framework.Tests.Health;

/// <summary>
/// /health-api and /health-txt of the running program, with the MariaDB of QUANTUM_TEST_MYSQL
/// (default: database quantum_health, user quantum, password quantum on 127.0.0.1:3306) and Redis.
/// </summary>
public class HealthCheckTests
{
    /// <summary>
    /// This is read once, when the class is first used. The environment variable replaces the whole
    /// default string, not single parts of it.
    /// </summary>
    private static readonly string ConnectionString = Environment.GetEnvironmentVariable("QUANTUM_TEST_MYSQL")
                                                      ?? "Server=127.0.0.1;Port=3306;Database=quantum_health;Uid=quantum;Pwd=quantum";

    /// <summary>
    /// Runs the statements in order over one connection. The first failing statement throws and
    /// leaves the earlier ones applied, because nothing here wraps them in a transaction.
    /// </summary>
    private static void Sql(params string[] statements)
    {
        using var connection = new MySqlConnection(ConnectionString);
        connection.Open();
        foreach (var statement in statements)
        {
            using var command = new MySqlCommand(statement, connection);
            command.ExecuteNonQuery();
        }
    }

    private static void CreateSchema(bool complete)
    {
        // The tables are dropped first so each test starts from the same schema, whatever an
        // earlier test left behind. The highest ID and the numerically largest version (7.1.10)
        // are not the row with the latest UPDATE_DATE (7.1.2, 2025-03-01), and the tests expect
        // 7.1.2. The incomplete variant gives health_item only its key column.
        Sql("DROP TABLE IF EXISTS sys_upgrade_history", "DROP TABLE IF EXISTS health_item", "DROP TABLE IF EXISTS health_order",
            "CREATE TABLE sys_upgrade_history (ID int PRIMARY KEY, VERSION_NO varchar(50), UPDATE_DATE datetime)",
            "INSERT INTO sys_upgrade_history VALUES (1, '7.0.9', '2024-01-01'), (2, '7.1.2', '2025-03-01'), (3, '7.1.10', '2024-06-01')",
            complete ? "CREATE TABLE health_item (ID int PRIMARY KEY, NAME varchar(50), NOTE varchar(50))" : "CREATE TABLE health_item (ID int PRIMARY KEY)");
        // This table is left out when the schema is incomplete, so the degraded test sees
        // health_order missing entirely rather than short of columns.
        if (complete) Sql("CREATE TABLE health_order (ID int PRIMARY KEY, AMOUNT decimal(18,2))");
    }

    /// <summary>The hourly job's results go here; its first run starts with the host.</summary>
    private const string DatabaseResultsKey = "HealthCheck:DatabaseHealthCheck:Quantum.Framework.Tests.Health.HealthTestDbContext";

    /// <summary>The Redis the program uses (its setting AppSetting:RedisConnectionString).</summary>
    private static IDatabase Redis()
    {
        // Environment variables are added after the JSON file, so they override its values. The
        // file is optional, so a missing file leaves only the environment.
        var configuration = new ConfigurationBuilder()
            .AddJsonFile(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), optional: true)
            .AddEnvironmentVariables().Build();
        // Opens a new connection on each call, using the connection string RedisConfigManager
        // derives from that configuration.
        return ConnectionMultiplexer.Connect(new RedisConfigManager(configuration).GetRedisConnectionString()).GetDatabase();
    }

    private static Task<TestHost> Start(params (string, string)[] environment) => TestHost.StartAsync(environment: environment);

    /// <summary>Starts the program with the subsystem's database and waits for the job's first results.</summary>
    private static async Task<(TestHost Host, JsonElement Entries)> StartWithDatabase(string connectionString)
    {
        var redis = Redis();
        // Deleting the key first makes the poll below wait for a result written by this host, not
        // one left by an earlier test.
        redis.KeyDelete(DatabaseResultsKey);
        // These settings name the database HealthTest. HealthTestServiceRegister looks for that
        // name before registering the factory, and the factory uses it to find its connection
        // string.
        var host = await Start(("DbInfos__0__Name", "HealthTest"), ("DbInfos__0__ConnectionString", connectionString));
        // Polls at most 100 times, 200 ms apart, for about 20 seconds. If the key never appears,
        // the endpoint is read anyway and the test fails on its content rather than on a timeout.
        for (var i = 0; i < 100 && !redis.KeyExists(DatabaseResultsKey); i++) await Task.Delay(200);
        return (host, await Entries(host));
    }

    private static async Task<JsonElement> Entries(TestHost host)
    {
        var response = await host.Client.GetAsync("health-api");
        // The whole answer is parsed as JSON, and GetProperty throws when there is no "entries"
        // member, so an error page fails the test here.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.GetProperty("entries");
    }

    /// <summary>The results the hourly job stored, each as (its description, its JSON).</summary>
    private static List<(string Description, string Json)> DatabaseResults(JsonElement entries) =>
        entries.GetProperty("数据库检查").TryGetProperty("data", out var data)
            ? data.EnumerateObject().Select(p => (p.Name, p.Value.GetRawText())).ToList()
            : new List<(string, string)>();

    [Fact]
    public async Task Health_api_lists_each_check_by_description_and_the_database_check_reports_the_newest_version()
    {
        // With the complete schema, every table and column the model expects exists.
        CreateSchema(complete: true);
        var (host, entries) = await StartWithDatabase(ConnectionString);
        // The host is disposed at the end of the test through this discard variable.
        await using var _ = host;

        // Both sides are sorted, so the assertion demands exactly these three entry names in any
        // order.
        Assert.Equal(new[] { "内部接口服务检查", "数据库检查", "系统状态检查" }.Order(), entries.EnumerateObject().Select(e => e.Name).Order());
        Assert.Equal("Healthy", entries.GetProperty("数据库检查").GetProperty("status").GetString());
        // Assert.Single fails on zero or on several results, and returns the one result.
        var result = Assert.Single(DatabaseResults(entries));
        // The description joins the context type name, the version from the 2025-03-01 row and the
        // structure verdict, with no spaces between them.
        Assert.Equal("HealthTestDbContext数据库访问正常,版本7.1.2,数据库结构正常", result.Description);
        Assert.Contains("系统启动时间", entries.GetProperty("系统状态检查").GetProperty("description").GetString());

        var page = await (await host.Client.GetAsync("health-txt")).Content.ReadAsStringAsync();
        Assert.Contains("检查内容：数据库检查", page);
        Assert.Contains("检查内容：系统状态检查", page);
        Assert.Contains("检查内容：内部接口服务检查", page);
        // On the text page, a healthy result is rendered inside a black span.
        Assert.Contains("<span style='color:black'>HealthTestDbContext数据库访问正常,版本7.1.2,数据库结构正常</span>", page);
    }

    [Fact]
    public async Task Database_check_is_degraded_naming_the_missing_table_and_column()
    {
        CreateSchema(complete: false);
        var (host, entries) = await StartWithDatabase(ConnectionString);
        await using var _ = host;

        // The database still answers, yet the missing structure makes the status Degraded.
        Assert.Equal("Degraded", entries.GetProperty("数据库检查").GetProperty("status").GetString());
        var result = Assert.Single(DatabaseResults(entries));
        // The description stops after the version; the structure verdict is absent when tables or
        // columns are missing.
        Assert.Equal("HealthTestDbContext数据库访问正常,版本7.1.2", result.Description);
        // the entity types sharing health_item add their missing columns to its one entry
        Assert.Contains("表：health_item,缺少字段:NAME,NOTE", result.Json);
        Assert.Contains("表：health_order不存在！", result.Json);
        // sys_upgrade_history matches its entity, so the result has no entry for it.
        Assert.DoesNotContain("sys_upgrade_history", result.Json);

        var page = await (await host.Client.GetAsync("health-txt")).Content.ReadAsStringAsync();
        // The text page lists each problem table as a row holding the table name and its message.
        Assert.Contains("<td>health_item</td><td>表：health_item,缺少字段:NAME,NOTE</td>", page);
    }

    [Fact]
    public async Task Database_check_reports_an_unreachable_database_with_its_connection_string_encrypted()
    {
        // Nothing is started on this port, so every connection attempt fails.
        var deadConnectionString = $"Server=127.0.0.1;Port={TestHost.FreePort()};Database=quantum_health;Uid=quantum;Pwd=quantum";
        var (host, entries) = await StartWithDatabase(deadConnectionString);
        await using var _ = host;

        Assert.Equal("Degraded", entries.GetProperty("数据库检查").GetProperty("status").GetString());
        var result = Assert.Single(DatabaseResults(entries));
        // The result reports an access error in place of a version.
        Assert.StartsWith("HealthTestDbContext数据库访问报错：", result.Description);
        Assert.Contains("Unhealthy", result.Json);
        // Takes everything after the first "ConnectionString:" marker, which means the encrypted
        // value must come last in the description.
        var encrypted = result.Description.Substring(result.Description.IndexOf("ConnectionString:", StringComparison.Ordinal) + "ConnectionString:".Length);
        // FromBase64String throws on text that is not Base64, so this asserts a non-empty Base64
        // tail. The next assertion checks that the plain connection string is not shown.
        Assert.NotEmpty(Convert.FromBase64String(encrypted));
        Assert.DoesNotContain("Server=", result.Description);
    }

    [Fact]
    public async Task Database_check_without_IDbContextFactory_is_healthy_and_needs_no_test()
    {
        var redis = Redis();
        // With no factory there is no context type name, so the key ends right after the prefix.
        // It is cleared here and again in finally so the stored result cannot reach other tests.
        const string key = "HealthCheck:DatabaseHealthCheck:";
        redis.KeyDelete(key);
        // Started without DbInfos, so HealthTestServiceRegister registers no IDbContextFactory.
        await using var host = await Start();
        try
        {
            var entries = await Entries(host);
            Assert.Equal("Healthy", entries.GetProperty("数据库检查").GetProperty("status").GetString());
            // Right after start, the entry is Healthy and carries no results.
            Assert.Empty(DatabaseResults(entries));

            // The job's test itself, run without a factory, stores a healthy "not needed" result.
            var taskServiceType = typeof(QuantumDbContext).Assembly.GetType("Quantum.Framework.Core.NetCore.HealthCheck.HealthCheckTaskService")!;
            // The scope supplies the work context whose service provider resolves the task
            // service, and the scope is disposed once the state is written.
            using (var scope = QuantumContexts.Context.CreateScopeWithWorkContext(false))
            {
                var taskService = scope.WorkContext.ServiceProvider.GetRequiredService(taskServiceType);
                // Invoked synchronously with no arguments; the next health-api call reads what it
                // stored.
                taskServiceType.GetMethod("WriteStateToRedis")!.Invoke(taskService, null);
            }
            entries = await Entries(host);
            Assert.Equal("Healthy", entries.GetProperty("数据库检查").GetProperty("status").GetString());
            Assert.Equal("不需要检查，未实现 IDbContextFactory", Assert.Single(DatabaseResults(entries)).Description);
        }
        finally
        {
            redis.KeyDelete(key);
        }
    }

    /// <summary>A service that answers every request with 200.</summary>
    private static HttpListener StartAnsweringService(out string url)
    {
        var port = TestHost.FreePort();
        url = $"http://127.0.0.1:{port}/health";
        var listener = new HttpListener();
        // The prefix is the root, so any path, including /health, reaches this listener.
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Answers every request with 200 and an empty body until the listener stops.
        // GetContextAsync then throws, and the catch ends the loop.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                try
                {
                    var context = await listener.GetContextAsync();
                    context.Response.StatusCode = 200;
                    context.Response.Close();
                }
                catch (Exception)
                {
                    return;
                }
            }
        });
        // The caller owns the listener; disposing it stops the loop above.
        return listener;
    }

    /// <summary>Adds a QuantumService node to the framework config while the check runs.</summary>
    private static async Task<JsonElement> ServiceCheckWith(string address, string apiUrl, string useApi)
    {
        var document = QuantumFrameWorkCoreConfig.GetConfigXml();
        // When the config has no root element, one named configuration is created so the node has
        // a parent.
        if (document.DocumentElement == null) document.AppendChild(document.CreateElement("configuration"));
        var node = document.CreateElement("QuantumService");
        node.SetAttribute("Datacontract", "SCM.HealthTest");
        node.SetAttribute("Address", address);
        node.SetAttribute("ApiUrl", apiUrl);
        // UseApi decides whether Address or ApiUrl is probed, as the two tests below show.
        node.SetAttribute("UseApi", useApi);
        document.DocumentElement!.AppendChild(node);
        try
        {
            // The host starts only after the node is in place, and is disposed before the node is
            // removed.
            await using var host = await Start();
            // Clone copies the element out of its parsed document, so it stays usable after this
            // method returns.
            return (await Entries(host)).GetProperty("内部接口服务检查").Clone();
        }
        finally
        {
            // Removed in finally, so later hosts see the config without this node even when the
            // start or the request throws.
            node.ParentNode!.RemoveChild(node);
        }
    }

    [Fact]
    public async Task Service_check_is_unhealthy_with_the_encrypted_url_of_a_service_that_does_not_answer()
    {
        using var service = StartAnsweringService(out var answeringUrl);
        var deadUrl = $"http://127.0.0.1:{TestHost.FreePort()}/health";

        // Without UseApi the Address is probed, not the ApiUrl.
        var entry = await ServiceCheckWith(deadUrl, answeringUrl, "0");

        // The dead Address is the one probed, so the check fails.
        Assert.Equal("Unhealthy", entry.GetProperty("status").GetString());
        var description = entry.GetProperty("description").GetString();
        // The description is the probed URL in encrypted Base64 form, so the plain host address
        // must not appear in it.
        Assert.DoesNotContain("127.0.0.1", description);
        Assert.NotEmpty(Convert.FromBase64String(description));
    }

    [Fact]
    public async Task Service_check_probes_the_ApiUrl_when_UseApi_is_set_and_is_healthy_when_it_answers()
    {
        using var service = StartAnsweringService(out var answeringUrl);
        var deadUrl = $"http://127.0.0.1:{TestHost.FreePort()}/health";

        // "是" turns UseApi on where "0" did not, so the answering ApiUrl is probed and the dead
        // Address is ignored.
        var entry = await ServiceCheckWith(deadUrl, answeringUrl, "是");

        Assert.Equal("Healthy", entry.GetProperty("status").GetString());
        Assert.Equal("连通性通过", entry.GetProperty("description").GetString());
    }
}
