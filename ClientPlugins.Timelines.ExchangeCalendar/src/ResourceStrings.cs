using System.Globalization;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Stands in for the plug-in's hidden string table and decodes nothing: a string comes back as
    /// the digits of its id.
    /// </summary>
    internal static class ResourceStrings
    {
        public static string GetString(int id) => id.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Stands in for the plug-in's hidden table of numbers and decodes nothing: a number comes back
    /// as its index.
    /// </summary>
    internal static class ConstantTables
    {
        public static double GetDouble(int index) => index;
    }
}
