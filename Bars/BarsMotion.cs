using System;

using UnityEngine;

namespace Bars
{
    /// <summary>
    /// Whether the facility moves between states at all, or only snaps.
    /// </summary>
    public static class BarsMotion
    {
        const string Key = "bars.motion.reduced";

        /// <summary>
        /// Cached after the first read, so a later change to the command line or the stored
        /// preference is not seen unless the setter is used.
        /// </summary>
        static bool? held;

        /// <summary>
        /// Read once: a "-barsMotion reduced" command-line switch wins, otherwise
        /// the stored preference is used.  Setting it stores the preference.
        /// </summary>
        public static bool Reduced
        {
            get
            {
                if (held.HasValue)
                    return held.Value;
                var args = Environment.GetCommandLineArgs();
                // Stops one short of the end so the switch always has a value after it; any value
                // but "reduced" means full motion.
                for (int i = 0; i + 1 < args.Length; i++)
                    if (args[i] == "-barsMotion")
                        return (held = args[i + 1] == "reduced").Value;
                return (held = PlayerPrefs.GetInt(Key, 0) != 0).Value;
            }
            set { held = value; PlayerPrefs.SetInt(Key, value ? 1 : 0); PlayerPrefs.Save(); }
        }
    }
}
