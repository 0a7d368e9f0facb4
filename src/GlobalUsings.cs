global using Quantum.Framework.Infrastructure;
global using Quantum.Framework.Core.NetCore.Modules.IDbRepositories;
