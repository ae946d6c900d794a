namespace EnglishSquares;

/// <summary>
/// .NET Framework 4.8 has none of these members, and the polyfill packages leave them out.
/// </summary>
static class FrameworkExtensions
{
    extension(MathF)
    {
        public static float Tau => 2f * MathF.PI;
    }

    extension(Array)
    {
        public static void Clear(Array array) => Array.Clear(array, 0, array.Length);
    }

    extension(Application)
    {
        // This framework has no per-monitor DPI switch, so the mode is accepted as it is.
        public static bool SetHighDpiMode(HighDpiMode mode) => true;
    }
}

enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }
