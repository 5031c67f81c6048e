/*
 * Builds a generic host, registers it as a Windows service under a fixed service name, adds the
 * Worker background loop and blocks while it runs.
 */
using CaldeRen.Agent;

var builder = Host.CreateApplicationBuilder(args);

builder.Services.AddWindowsService(options =>
{
    options.ServiceName = "LanreDor";
});

builder.Services.AddHostedService<Worker>();

var host = builder.Build();
host.Run();
