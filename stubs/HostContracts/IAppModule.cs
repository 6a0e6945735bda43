// Stand-in for the host program's module contract: the host that loads this plug-in is not part of
// this repository, so this declares only the members the module implements.
using MelnoLia.AMS.Models;

namespace MelnoLia.AMS.Interfaces;

/// <summary>A module the host loads, initialises with a <see cref="ModuleContext"/> and disposes.</summary>
public interface IAppModule
{
    string Name { get; set; }
    bool Enabled { get; set; }
    string DisplayName { get; }
    string Icon { get; set; }
    Version Version { get; }
    string Description { get; }
    List<string> Dependencies { get; }
    bool IsPlatformAdminOnly { get; }
    List<ModuleEndPoint> EndPoints { get; }
    List<ModuleWidget> Widgets { get; }
    IModuleSearchProvider? SearchProvider { get; }
    IModuleTest? Tests { get; }

    Task InitializeAsync(ModuleContext context);
    Task DisposeAsync();
}

/// <summary>Stand-in for the host's search hook; the module offers none.</summary>
public interface IModuleSearchProvider
{
}

/// <summary>Stand-in for the host's self-test hook; the module offers none.</summary>
public interface IModuleTest
{
}
