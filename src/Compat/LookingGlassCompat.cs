/*
 * Adds VESPER's skill proc coefficients to LookingGlass's table when that plugin is loaded. Init
 * returns at once without it. Otherwise it finds the static table by reflection across loaded
 * assemblies, writes the four entries, and sets Registered only when that succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;

namespace VesperMod.Compat
{
    /// <summary>LookingGlass proc coefficients for VESPER.
    ///
    /// LookingGlass keeps its own table of skill proc coefficients, found here by reflection;
    /// VESPER's skills are added to it by their name tokens.</summary>
    internal static class LookingGlassCompat
    {
        internal const string Guid = "droppod.lookingglass";

        internal static bool Registered { get; private set; }

        /// <summary>
        /// Keyed by skill name token, with utility and special entered at 0.
        /// </summary>
        internal static readonly Dictionary<string, float> ProcCoefficients = new()
        {
            ["VESPER_PRIMARY_NAME"] = 1f,
            ["VESPER_SECONDARY_NAME"] = 1f,
            ["VESPER_UTILITY_NAME"] = 0f,
            ["VESPER_SPECIAL_NAME"] = 0f,
        };

        internal static void Init()
        {
            if (!Chainloader.PluginInfos.ContainsKey(Guid)) return;
            try
            {
                // The first loaded assembly that defines the type wins. The as-cast yields null
                // when the field isn't a Dictionary<string, float>.
                var table = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("LookingGlass.ItemStatsNameSpace.ProcCoefficientData", false))
                    .FirstOrDefault(t => t != null)
                    ?.GetField("skills", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public)
                    ?.GetValue(null) as Dictionary<string, float>;
                if (table == null)
                {
                    Log.Warn("LookingGlass is installed but its proc coefficient table was not found; "
                             + "VESPER's tooltips show no proc coefficients.");
                    return;
                }
                // The indexer overwrites entries with the same keys, so a repeated Init leaves the
                // same values.
                foreach (var kv in ProcCoefficients) table[kv.Key] = kv.Value;
                Registered = true;
                Log.Debug($"LookingGlass: proc coefficients added for {ProcCoefficients.Count} skills.");
            }
            catch (Exception e) { Log.Warn($"LookingGlass proc coefficients not added ({e.Message})."); }
        }
    }
}
