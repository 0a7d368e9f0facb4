using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quantum.Framework.Core.IConfigAndServicesCenter;
using Quantum.FrameWorkCore.EFEx;

namespace Quantum.Framework.Tests.Health;

// What a subsystem supplies for the database health check: its QuantumDbContext and the
// IDbContextFactory, registered by its service register when its connection string is configured
// (HealthTest__ConnectionString in the environment).

[Table("sys_upgrade_history")]
public class SysUpgradeHistory
{
    [Key] public int ID { get; set; }
    public string VERSION_NO { get; set; }
    public DateTime UPDATE_DATE { get; set; }
}

[Table("health_item")]
public class HealthItem
{
    [Key] public int ID { get; set; }
    public string NAME { get; set; }
}

[Table("health_order")]
public class HealthOrder
{
    [Key] public int ID { get; set; }
    public decimal AMOUNT { get; set; }
}

public class HealthTestDbContext(DbContextOptions options) : QuantumDbContext(options)
{
    public DbSet<SysUpgradeHistory> UpgradeHistories { get; set; }
    public DbSet<HealthItem> Items { get; set; }
    public DbSet<HealthOrder> Orders { get; set; }
}

public class HealthTestDbContextFactory(IConfiguration configuration) : IDbContextFactory
{
    public DbContext GetDBContext() =>
        new HealthTestDbContext(new DbContextOptionsBuilder().UseMySQL(configuration["HealthTest:ConnectionString"]).Options);
}

public class HealthTestServiceRegister : IQuantumServiceRegister
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
    {
        if (!string.IsNullOrEmpty(configuration["HealthTest:ConnectionString"]))
        {
            services.AddScoped<IDbContextFactory, HealthTestDbContextFactory>();
        }
    }
}
