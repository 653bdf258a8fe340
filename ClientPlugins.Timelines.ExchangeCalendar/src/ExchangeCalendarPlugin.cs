/*
 * Registers the Exchange calendar with the host when the plugin is created. It adds a timeline
 * type, a factory for its timelines and a factory for their single-group activities. It also adds
 * a source type with a day-view loader, an add-timeline view model factory and an activity
 * fetcher. Every registration uses the same type name from ExchangeCalendarLoaderPluginConstants,
 * which ties them together.
 */
using System;
using Finkit.ManicTime.Client.ActivityTimelines;
using Finkit.ManicTime.Client.Plugins;
using Finkit.ManicTime.Client.Views;
using ClientPlugins.Timelines.ExchangeCalendar.Wizard;
using Finkit.ManicTime.Plugins;
using Finkit.ManicTime.Plugins.Activities;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.Plugins;
using Finkit.ManicTime.Common;
using Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    [Plugin]
    public class ExchangeCalendarPlugin
    {
        private const string DefaultDisplayName =
                "ManicTime.Plugin.ExchangeCalendar.Name";

        public ExchangeCalendarPlugin(
          ITranslator translator,
          ITimelineTypeRegistry timelineTypeRegistry,
          ISourceTypeRegistry sourceTypeRegistry,
          PluginContext pluginContext,
          ExchangeCalendarDayViewLoader loader,
          Func<AddExchangeCalendarSourceTimelineViewModel> createAddExchangeCalendarSourceTimelineViewModel,
          ExchangeCalendarActivityFetcher exchangeCalendarActivityFetcher)
        {
            // Allowing multiple instances lets a user add several Exchange calendar timelines, for
            // example one per mailbox.
            TimelineType timelineType = new TimelineType(pluginContext.Spec, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => translator.GetTranslation(DefaultDisplayName))
              .WithAllowMultipleInstances(true);

            timelineTypeRegistry.RegisterTimeline(timelineType);

            // Each new timeline gets its display name from the timeline type's default, which is
            // the translated DefaultDisplayName.
            timelineTypeRegistry.RegisterTimelineFactory<ExchangeCalendarTimeline>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () =>
                new ExchangeCalendarTimeline(timelineType, ExchangeCalendarLoaderPluginConstants.TimelineTypeName, ResourceStrings.GetString(11108), a => a.TimelineType.GetDefaultDisplayName()));

            // Entities on these timelines are SingleGroupActivity objects, which fits the importer
            // putting every activity into one group.
            timelineTypeRegistry.RegisterTimelineEntityFactory<SingleGroupActivity>(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, () => new SingleGroupActivity());

            sourceTypeRegistry.RegisterDayViewLoader(ExchangeCalendarLoaderPluginConstants.SourceTypeName, loader);

            sourceTypeRegistry.RegisterAddTimelineViewModelFactory(ExchangeCalendarLoaderPluginConstants.SourceTypeName, createAddExchangeCalendarSourceTimelineViewModel);

            // The source type's display name and description are looked up through the translator
            // when they are needed, not at registration.
            sourceTypeRegistry.RegisterSourceType(new SourceType(ExchangeCalendarLoaderPluginConstants.SourceTypeName, () => translator.GetTranslation(DefaultDisplayName), 3)
              .WithHelpTopic(WebTopics.HelpAddExchangeTimeline)
              .WithIcon32Path("appicon-exchange_16.png")
              .WithGetDescription(() => translator.GetTranslation("ManicTime.Plugin.ExchangeCalendar.Description")));

            // The fetcher is registered under the source type name, which is the same string as
            // the timeline type name.
            sourceTypeRegistry.RegisterActivityFetcher(ExchangeCalendarLoaderPluginConstants.SourceTypeName, exchangeCalendarActivityFetcher);
        }
    }
}
