using Microsoft.EntityFrameworkCore;

namespace Quantum.FrameWorkCore.EFEx;

/// <summary>
/// Base of a subsystem's DbContext. A global context (the default) serves every tenant from one
/// database; a context whose IsGlobal is false has one database per tenant, which the subsystem's
/// IPoolDatabaseHealthCheck hands to the database health check.
/// </summary>
public abstract class QuantumDbContext : DbContext
{
    protected QuantumDbContext(DbContextOptions options) : base(options)
    {
        // GetTotalCountFilter gives a request that counts its search a longer command timeout
        if (Quantum.Framework.QuantumContexts.Context.CurrentWorkContext?.Items.TryGetValue("WorkContext_EfCommandTimeout", out var timeout) == true && timeout is int seconds)
        {
            Database.SetCommandTimeout(seconds);
        }
    }

    public virtual bool IsGlobal => true;
}
