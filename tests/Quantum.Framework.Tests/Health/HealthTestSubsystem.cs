/*
 * Gives the database check an EF Core model to compare with the tables that CreateSchema builds.
 * The model has three tables, two entity types sharing health_item, and a keyless view. The
 * factory creates a new HealthTestDbContext on the HealthTest connection string on each call.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Quantum.Framework.Core.IConfigAndServicesCenter;
using Quantum.Framework.Core.StandardLib.InternalIOC;
using Quantum.FrameWorkCore.EFEx;

namespace Quantum.Framework.Tests.Health;

// What a subsystem supplies for the database health check: its QuantumDbContext and the
// IDbContextFactory, registered by its service register when its database is configured
// (the DbInfos entry "HealthTest", e.g. DbInfos__0__Name and DbInfos__0__ConnectionString in the environment).

[Table("sys_upgrade_history")]
public class SysUpgradeHistory
{
    /// <summary>
    /// With no column mapping, EF maps each property to the column of the same name, matching what
    /// CreateSchema creates.
    /// </summary>
    [Key] public int ID { get; set; }
    public string VERSION_NO { get; set; }
    public DateTime UPDATE_DATE { get; set; }
}

[Table("health_item")]
public class HealthItem
{
    [Key] public int ID { get; set; }
    /// <summary>
    /// NAME exists only in the complete schema; the incomplete health_item lacks it, and lacks NOTE
    /// from HealthItemNote.
    /// </summary>
    public string NAME { get; set; }
}

// shares health_item with HealthItem (table splitting)
[Table("health_item")]
public class HealthItemNote
{
    [Key] public int ID { get; set; }
    public string NOTE { get; set; }
}

// mapped to a view: no table of its own
public class HealthItemView
{
    public int ID { get; set; }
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
    public DbSet<HealthItemNote> ItemNotes { get; set; }
    public DbSet<HealthItemView> ItemViews { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // A one-to-one relationship on the shared key ID is what lets EF Core map two entity types
        // to one table. Without it, building the model rejects the shared table.
        modelBuilder.Entity<HealthItemNote>().HasOne<HealthItem>().WithOne().HasForeignKey<HealthItemNote>(x => x.ID);
        // This entity is keyless and mapped to health_item_view, which CreateSchema never creates.
        // The tests' expected messages never name it.
        modelBuilder.Entity<HealthItemView>().HasNoKey().ToView("health_item_view");
    }
}

public class HealthTestDbContextFactory : IDbContextFactory
{
    /// <summary>
    /// The connection string is looked up again on every call.
    /// </summary>
    public DbContext GetDBContext() =>
        new HealthTestDbContext(new DbContextOptionsBuilder().UseMySQL(StandardToolFactory.ToolInstanst.GetDbInfoByName("HealthTest").ConnectionString).Options);
}

public class HealthTestServiceRegister : IQuantumServiceRegister
{
    public void ConfigureServices(IServiceCollection services, IConfiguration configuration, IHostEnvironment hostEnvironment)
    {
        // A null result means no HealthTest entry is configured. In that case nothing is
        // registered, and the check reports that no factory is implemented.
        if (StandardToolFactory.ToolInstanst.GetDbInfoByName("HealthTest", false) != null)
        {
            services.AddScoped<IDbContextFactory, HealthTestDbContextFactory>();
        }
    }
}
