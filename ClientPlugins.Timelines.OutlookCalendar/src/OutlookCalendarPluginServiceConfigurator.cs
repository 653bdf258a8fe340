/*
 * Registers the day-view loader and the activity fetcher as singletons, so one shared instance of
 * each serves every resolution.
 */
using Microsoft.Extensions.DependencyInjection;
using IServiceConfigurator = ManicTime.IServiceConfigurator;

namespace ClientPlugins.Timelines.OutlookCalendar;

public class OutlookCalendarPluginServiceConfigurator : IServiceConfigurator
{
    public void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<OutlookCalendarDayViewLoader>();
        services.AddSingleton<OutlookCalendarActivityFetcher>();
    }
}
