/*
 * Adds BluebeamRevuRetriever to a dependency injection service collection as the singleton
 * implementation of IDocumentRetreiver, through the IServiceConfigurator contract.
 */
using Microsoft.Extensions.DependencyInjection;
using ManicTime;
using ManicTime.Api;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.BluebeamRevu
{
#pragma warning disable SA1649
#pragma warning disable SA1402

    public class BluebeamRevuPluginServiceConfigurator : IServiceConfigurator
    {

        public void ConfigureServices(IServiceCollection services)
        {
            // One shared instance serves every resolution of IDocumentRetreiver from this
            // container.
            services.AddSingleton<IDocumentRetreiver, BluebeamRevuRetriever>();
        }
    }

#pragma warning restore SA1649
#pragma warning restore SA1402
}
