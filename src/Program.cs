/*
 * Runs the host with QuantumApplicationBuildOptionsForScm7 and blocks until it stops.
 */
using Quantum.Framework;
using Quantum.Framework.WebApp.Hosting;

QuantumBootstraper.Run(args, new QuantumApplicationBuildOptionsForScm7());
