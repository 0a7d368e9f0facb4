using Microsoft.EntityFrameworkCore;

namespace Quantum.FrameWorkCore.EFEx;

/// <summary>
/// Supplied by a subsystem: gives its DbContext (a QuantumDbContext) to the framework.
/// </summary>
public interface IDbContextFactory
{
    DbContext GetDBContext();
}
