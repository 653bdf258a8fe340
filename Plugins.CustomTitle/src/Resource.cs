namespace Plugins.CustomTitle
{
    /// <summary>
    /// The content of a new rules file, which holds no rules.
    /// </summary>
    internal static class Resource
    {
        public const string EmptyData = "";
    }

    /// <summary>
    /// The plug-in's keys in the global settings.
    /// </summary>
    internal static class Setting
    {
        public const string IsEnabled = "Plugins.CustomTitle.IsEnabled";
    }
}
