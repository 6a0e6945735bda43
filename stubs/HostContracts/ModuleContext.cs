// Stand-in for the host program's module models: the host that loads this plug-in is not part of
// this repository, so these carry only what the module reads.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace MelnoLia.AMS.Models;

/// <summary>What the host hands a module at start: its service collection and configuration.</summary>
public sealed class ModuleContext(IServiceCollection moduleServices, IConfiguration configuration)
{
    public IServiceCollection ModuleServices { get; } = moduleServices;
    public IConfiguration Configuration { get; } = configuration;
}

/// <summary>An endpoint a module announces to the host's menu.</summary>
public sealed class ModuleEndPoint
{
}

/// <summary>A dashboard widget a module announces to the host.</summary>
public sealed class ModuleWidget
{
}
