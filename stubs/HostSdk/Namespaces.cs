// Stand-in for the host application's SDK: namespaces that the plug-ins import and that hold
// none of the types they call; each exists here so that the imports resolve.
namespace ManicTime.Api { internal static class NamespaceMarker { } }
namespace ManicTime.Api.Database { internal static class NamespaceMarker { } }
namespace ManicTime.Client.Tracker.EventTracking { internal static class NamespaceMarker { } }
namespace Finkit.ManicTime.Common.Entities { internal static class NamespaceMarker { } }
namespace Finkit.ManicTime.Plugins.Colors { internal static class NamespaceMarker { } }
namespace Finkit.ManicTime.Plugins.Configuration.Definition { internal static class NamespaceMarker { } }
namespace Finkit.ManicTime.Shared.Constants { internal static class NamespaceMarker { } }
namespace Finkit.ManicTime.Shared.Time { internal static class NamespaceMarker { } }
namespace Finkit.ManicTime.Client.Main.ReusableControls.SingleLineContainers { internal static class NamespaceMarker { } }
namespace Office365CalendarIntegration.SSO { internal static class NamespaceMarker { } }
