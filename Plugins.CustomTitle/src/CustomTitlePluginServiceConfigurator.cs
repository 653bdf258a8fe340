/*
 * Registers one shared CustomTitleRetreiver and JumpListRecentFileRetriever as singletons, built
 * by hand here rather than by the container.
 */
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.CustomTitle;

public class CustomTitlePluginServiceConfigurator : IServiceConfigurator
{
	private readonly PluginContext _pluginContext;

	public CustomTitlePluginServiceConfigurator(PluginContext pluginContext)
	{
		_pluginContext = pluginContext;
	}

	public void ConfigureServices(IServiceCollection services)
	{
		var jumpListRecentFileRetriever = new JumpListRecentFileRetriever();
		// The title retriever gets the same jump-list instance that the plugin later enables or
		// disables.
		var customTitleRetreiver = new CustomTitleRetreiver(_pluginContext.AssemblyDir, _pluginContext.ContentDir, jumpListRecentFileRetriever);
		services.AddSingleton<CustomTitleRetreiver>(customTitleRetreiver);
		services.AddSingleton<JumpListRecentFileRetriever>(jumpListRecentFileRetriever);
		// Registered under the interface as well, so lookups by IDocumentRetreiver return the same
		// object as lookups by the concrete type.
		services.AddSingleton<IDocumentRetreiver>(customTitleRetreiver);
	}
}
