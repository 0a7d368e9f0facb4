using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Quantum.Framework;

namespace Quantum.FrameWorkCore.EFEx;

/// <summary>
/// Supplied by a subsystem whose QuantumDbContext is not global: runs the given test once for each
/// tenant database (with its TTID, its DbContext and a work context) and returns the results.
/// </summary>
public interface IPoolDatabaseHealthCheck
{
    List<HealthCheckResult> CheckDatabaseByTTID(Func<string, DbContext, IWorkContext, HealthCheckResult> testDbContext);
}
