/*
 * Registers with the container the services the Exchange calendar plugin resolves. The Office 365
 * authentication, credentials and calendar services, the loader, the fetcher and DataAccessApi are
 * singletons, so one instance of each is shared. The add-timeline view model is transient, so each
 * resolution creates a new one.
 */
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using ManicTime.Office365Calendar;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public class ExchangeCalendarPluginServiceConfigurator : IServiceConfigurator
    {
        public void ConfigureServices(IServiceCollection services)
        {
            services.AddSingleton<Office365Authentication>();
            services.AddSingleton<Office365Credentials>();
            services.AddSingleton<Office365CalendarService>();
            services.AddTransient<AddExchangeCalendarSourceTimelineViewModel>();
            services.AddSingleton<ExchangeCalendarDayViewLoader>();
            services.AddSingleton<ExchangeCalendarActivityFetcher>();
            services.AddSingleton<DataAccessApi>();
        }
    }
}
