/*
 * Sends mod messages to a BepInEx log source stored by Init. Any call made before Init does
 * nothing, because every write goes through a null-conditional call.
 */
using BepInEx.Logging;

namespace VesperMod
{
    internal static class Log
    {
        private static ManualLogSource _source;

        internal static void Init(ManualLogSource source)
        {
            _source = source;
        }

        internal static void Info(object data)
        {
            _source?.LogInfo(data);
        }

        internal static void Warn(object data)
        {
            _source?.LogWarning(data);
        }

        internal static void Error(object data)
        {
            _source?.LogError(data);
        }

        internal static void Debug(object data)
        {
            // The null check covers calls made before VesperConfig binds its entries. Debug lines
            // are written at info level with a prefix, not at BepInEx's debug level.
            if (VesperConfig.DebugLogging != null && VesperConfig.DebugLogging.Value)
            {
                _source?.LogInfo("[debug] " + data);
            }
        }
    }
}
