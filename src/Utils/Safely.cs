using System;

namespace ValheimPureQoLModPack.Utils
{
    public static class Safely
    {
        /// <summary>
        /// Any exception from the action is logged under the feature's tag and goes no further.
        /// </summary>
        public static void Run(string feature, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Log(feature, ex);
            }
        }

        /// <summary>
        /// Wraps an action as an event handler that ignores sender and args and runs it through
        /// Run.
        /// </summary>
        public static EventHandler Handler(string feature, Action action)
        {
            return (sender, args) => Run(feature, action);
        }

        public static void Log(string feature, Exception ex)
        {
            Plugin.Log.LogError($"[{feature}] Skipped after an error: {ex}");
        }
    }
}
