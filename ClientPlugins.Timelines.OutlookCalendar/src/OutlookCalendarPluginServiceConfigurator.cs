using IServiceCollection = Microsoft.Extensions.DependencyInjection.IServiceCollection;
using IServiceConfigurator = ManicTime.IServiceConfigurator;
using ServiceCollectionServiceExtensions = Microsoft.Extensions.DependencyInjection.ServiceCollectionServiceExtensions;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        // Both are singletons, so one instance is shared across all timelines and must hold no
        // per-timeline state.
        ServiceCollectionServiceExtensions.AddSingleton<OutlookCalendarDayViewLoader>(services);
        ServiceCollectionServiceExtensions.AddSingleton<OutlookCalendarActivityFetcher>(services);
    }
}
