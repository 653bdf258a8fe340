using ManicTime;
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;

namespace ClientPlugins.Timelines.GoogleCalendar;

public class GoogleCalendarPluginServiceConfigurator(PluginContext pluginContext) : IServiceConfigurator
{
    private readonly PluginContext _pluginContext = pluginContext;

    public void ConfigureServices(IServiceCollection services)
    {
        // The service is created directly from the plugin content directory because that path
        // comes from the plugin context, not the container.
        services.AddSingleton(new GoogleCalendarService(this._pluginContext.ContentDir));
        // The remaining types are built by the container as singletons, so one instance of each is
        // shared.
        services.AddSingleton<GoogleCalendarImporter>();
        services.AddSingleton<GoogleCalendarActivityFetcher>();
        services.AddSingleton<GoogleCalendarDayViewLoader>();
    }
}
