// Stand-in for Rhino's RhinoCommon: the Eto platform Rhino supplies, here a headless one.
using System;
using System.Reflection;
using Eto;
using Eto.Forms;

namespace Rhino.Runtime
{
    /// <summary>
    /// Starts Eto without a windowing system: every Eto handler interface is served by one
    /// generic handler that keeps its property values, and the Eto Application lives on the
    /// host's UI thread (RhinoHost). The host calls Start before a plug-in loads.
    /// </summary>
    public static class HeadlessEto
    {
        private static readonly object _lock = new object();
        private static Platform _platform;

        /// <summary>Creates the platform and the Eto Application on the UI thread; later calls return the same platform.</summary>
        public static Platform Start()
        {
            lock (_lock)
            {
                if (_platform == null)
                {
                    var platform = new HeadlessPlatform();
                    RhinoHost.Start();
                    RhinoHost.Invoke(() => new Application(platform));
                    _platform = platform;
                }
                if (Platform.Instance != _platform)
                    Platform.Initialize(_platform);
                return _platform;
            }
        }
    }

    internal sealed class HeadlessPlatform : Platform
    {
        public HeadlessPlatform()
        {
            var create = typeof(DispatchProxy).GetMethod(nameof(DispatchProxy.Create));
            foreach (var type in typeof(Widget).Assembly.GetExportedTypes())
            {
                var handler = type.GetCustomAttribute<HandlerAttribute>(false)?.Type;
                if (type.IsInterface && type.Name.EndsWith("Handler", StringComparison.Ordinal))
                    handler = type;
                if (handler == null || !handler.IsInterface || handler.ContainsGenericParameters)
                    continue;
                var make = create.MakeGenericMethod(handler, typeof(EtoHandler));
                Add(handler, () => make.Invoke(null, null));
            }
        }

        public override string ID => "Headless";

        public override bool IsDesktop => true;
    }
}
