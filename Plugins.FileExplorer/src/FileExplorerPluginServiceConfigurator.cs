/*
 * Implements IServiceConfigurator with one registration that maps IDocumentRetreiver to the file
 * explorer retriever.
 */
using ManicTime.Client.Tracker.EventTracking;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;

namespace Plugins.FileExplorer;

/// <summary>
/// Registers the FileExplorerRetriever with ManicTime's dependency injection.
/// </summary>
public class FileExplorerPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // As a singleton, the container creates one FileExplorerRetriever on first resolution and
        // gives that same instance to every consumer, so it must tolerate shared use.
        services.AddSingleton<IDocumentRetreiver, FileExplorerRetriever>();
    }
}
