// Stand-in for the host application's SDK: how the host finds, builds and configures a plug-in.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace ManicTime
{
    /// <summary>Adds a plug-in's services to the host's container before its [Plugin] class is built.</summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    /// <summary>What the host tells a plug-in about itself.</summary>
    public class PluginContext
    {
        public string AssemblyDir { get; set; }
        public string ContentDir { get; set; }
        public PluginSpec Spec { get; set; }
    }

    /// <summary>The plug-in that registers a timeline type.</summary>
    public class PluginSpec
    {
        public string Name { get; set; }
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    using Finkit.ManicTime.Plugins;
    using Finkit.ManicTime.Plugins.Activities;
    using Finkit.ManicTime.Plugins.Timelines;

    /// <summary>Marks the class the host builds, with its constructor's parameters from the container.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }

    /// <summary>Handed to a plug-in's ConfigurePlugin(IPluginSetup).</summary>
    public interface IPluginSetup
    {
        ITimelineTypeSetup TimelineType(string name, Func<TimelineType, Timeline> createTimeline);
    }

    public interface ITimelineTypeSetup
    {
        ITimelineTypeSetup ActivityType<TActivity>() where TActivity : Activity, new();
    }

    /// <summary>Handed to a plug-in's ConfigureTranslations(ITranslationSetup): the first lookup names the plug-in's type.</summary>
    public interface ITranslationSetup
    {
        void TranslationFile(params Func<ITranslator, string>[] translations);
    }
}

namespace Finkit.ManicTime.Plugins
{
    public interface ITranslator
    {
        string GetTranslation(string key);
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The host's current translation; no translation files are here, so a key reads as itself.</summary>
    public class Translation
    {
        public static Translation Current { get; } = new Translation();

        public string this[string key] => key;
    }
}
