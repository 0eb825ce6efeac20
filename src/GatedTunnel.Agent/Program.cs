using GatedTunnel.Agent;
using Microsoft.Extensions.Hosting;

// The service's start: the data directory is made and locked down before anything writes in it.
var dataDir = DataDir.Default();
DataDir.Ensure(dataDir);
ServiceHost.Create(args, dataDir).Build().Run();
