/*
 * Holds every tunable value of the mod as a static BepInEx ConfigEntry. The fields stay null until
 * Init runs Bind, so Init must come before anything reads them. VesperPlugin calls it first, and
 * Log.Debug and VesperTokens read these values. Init turns off save-on-set while binding, so the
 * file is written once at the end. It restores the caller's setting even if binding throws. A
 * failed write only logs a warning, and the values already bound stay usable for the session.
 */
using System;
using System.IO;
using BepInEx.Configuration;

namespace VesperMod
{
    internal static class VesperConfig
    {
        /// <summary>
        /// Level values are per-level gains beside the level-1 Base values. Bind sets Health Per
        /// Level to 0 by default.
        /// </summary>
        internal static ConfigEntry<float> BaseHealth;
        internal static ConfigEntry<float> LevelHealth;
        internal static ConfigEntry<float> BaseRegen;
        internal static ConfigEntry<float> LevelRegen;
        internal static ConfigEntry<float> BaseDamage;
        internal static ConfigEntry<float> LevelDamage;
        internal static ConfigEntry<float> BaseMoveSpeed;
        internal static ConfigEntry<float> BaseArmor;
        /// <summary>
        /// This is a scale factor, not a length. The default 0.28 is described as giving a model
        /// about 2 m tall.
        /// </summary>
        internal static ConfigEntry<float> MetersPerStud;

        /// <summary>
        /// The damage coefficient is a multiple of VESPER's damage, so 0.5 means 50%. The fire rate
        /// is given at 1.0 attack speed.
        /// </summary>
        internal static ConfigEntry<float> ExpendDamage;
        internal static ConfigEntry<float> ExpendShotsPerSecond;
        internal static ConfigEntry<float> ExpendRange;
        /// <summary>
        /// Curse is counted in whole stacks, so this entry and the other curse and Collapse entries
        /// are ints.
        /// </summary>
        internal static ConfigEntry<int> ExpendCurse;

        internal static ConfigEntry<float> DialateCooldown;
        /// <summary>
        /// Per the descriptions in Bind, explosion damage is the base plus a per-stack bonus. At
        /// the defaults, 20 curse stacks give 2 + 0.1 × 20 = 4, shown as 400%.
        /// </summary>
        internal static ConfigEntry<float> DialateDamagePerStack;
        internal static ConfigEntry<float> DialateBaseDamage;
        internal static ConfigEntry<float> DialateRadius;
        internal static ConfigEntry<float> DialateTargetRange;
        internal static ConfigEntry<float> DialateTargetAngle;

        /// <summary>
        /// Per the descriptions, the windup (default 0.15 s, locked in place) comes before the time
        /// spent moving in the void (default 0.2 s).
        /// </summary>
        internal static ConfigEntry<float> TunnelCooldown;
        internal static ConfigEntry<float> TunnelDistance;
        internal static ConfigEntry<float> TunnelDuration;
        internal static ConfigEntry<float> TunnelWindup;
        internal static ConfigEntry<float> TunnelRadius;
        /// <summary>
        /// This is a fraction of max health from 0 to 1, so 0.1 heals 10%.
        /// </summary>
        internal static ConfigEntry<float> TunnelHealFraction;
        internal static ConfigEntry<int> TunnelCurse;
        /// <summary>
        /// When true, only the Collapse roll is replaced by a guaranteed stack, and Nullify is
        /// still rolled. VesperTokens also switches the utility description text on this value.
        /// </summary>
        internal static ConfigEntry<bool> TunnelGuaranteedCollapse;

        internal static ConfigEntry<float> ForcefeedCooldown;
        internal static ConfigEntry<float> ForcefeedRange;
        /// <summary>
        /// This is a diameter, not a radius, so the default 20 m reaches 10 m from the centre.
        /// </summary>
        internal static ConfigEntry<float> ImplosionDiameter;
        internal static ConfigEntry<float> ImplosionGrowTime;
        internal static ConfigEntry<float> ForcefeedHealthPerKill;
        /// <summary>
        /// A value of 0 turns the pull off. VesperTokens then leaves the pull clause out of the
        /// special's description.
        /// </summary>
        internal static ConfigEntry<float> ForcefeedPullRadius;
        internal static ConfigEntry<int> ForcefeedCursePerHit;
        internal static ConfigEntry<int> ForcefeedBossCollapseStacks;
        /// <summary>
        /// Per the descriptions, these two switches also govern the death implosion. The second one
        /// spares only players, while the first spares every ally.
        /// </summary>
        internal static ConfigEntry<bool> ImplosionKillsAllies;
        internal static ConfigEntry<bool> ImplosionKillsAlliedPlayers;

        /// <summary>
        /// A death diameter of 0 turns the death implosion off. VesperTokens then drops the death
        /// warning from the survivor description.
        /// </summary>
        internal static ConfigEntry<float> DeathImplosionDiameter;
        internal static ConfigEntry<float> DeathImplosionGrowTime;

        /// <summary>
        /// Units differ within this group. Damage and crit damage are fractions (0.01 = +1%), but
        /// crit chance is already in percent (1 = +1%).
        /// </summary>
        internal static ConfigEntry<float> AffinityDamagePerItem;
        internal static ConfigEntry<float> AffinityCritPerItem;
        internal static ConfigEntry<float> AffinityCritDamagePerItem;
        internal static ConfigEntry<bool> AffinityFogImmunity;

        /// <summary>
        /// Both chances run from 0 to 1 and are rolled separately for each enemy hit. The
        /// multiplier scales only the Nullify duration.
        /// </summary>
        internal static ConfigEntry<float> DisorderNullifyChance;
        internal static ConfigEntry<float> DisorderCollapseChance;
        internal static ConfigEntry<float> DisorderDurationMultiplier;

        /// <summary>
        /// Log.Debug reads this entry, and it checks for null because logging can happen before
        /// Init binds it.
        /// </summary>
        internal static ConfigEntry<bool> DebugLogging;
        internal static ConfigEntry<bool> FootstepSounds;

        internal static void Init(ConfigFile config)
        {
            // ConfigFile.Bind saves the file on each call while SaveOnConfigSet is true. Turning
            // it off avoids rewriting the file for each of the 48 entries.
            bool saveOnSet = config.SaveOnConfigSet;
            config.SaveOnConfigSet = false;

            try
            {
                Bind(config);
            }
            finally
            {
                // The restore sits in finally so an exception from Bind doesn't leave saving
                // switched off for the caller.
                config.SaveOnConfigSet = saveOnSet;
            }

            try
            {
                // One Save writes every bound entry, including new ones at their defaults, so the
                // file lists all keys.
                config.Save();
            }
            catch (IOException exception)
            {
                Log.Warn("Could not write " + config.ConfigFilePath + " (" + exception.Message + "); this session uses the values read so far.");
            }
        }

        /// <summary>
        /// The numeric prefixes keep the sections in this order when they are sorted by name.
        /// Renaming a section or key creates a new entry at its default, and a user's old value is
        /// no longer read.
        /// </summary>
        private static void Bind(ConfigFile config)
        {
            BaseHealth = config.Bind("1. Base Stats", "Base Health", 250f, "Max health at level 1.");
            LevelHealth = config.Bind("1. Base Stats", "Health Per Level", 0f, "Max health gained per level. VESPER gains max health only through items and FORCEFEED kills.");
            BaseRegen = config.Bind("1. Base Stats", "Base Regen", 2f, "Health regeneration per second at level 1.");
            LevelRegen = config.Bind("1. Base Stats", "Regen Per Level", 0f, "Health regeneration gained per level.");
            BaseDamage = config.Bind("1. Base Stats", "Base Damage", 12f, "Damage at level 1.");
            LevelDamage = config.Bind("1. Base Stats", "Damage Per Level", 2.4f, "Damage gained per level.");
            BaseMoveSpeed = config.Bind("1. Base Stats", "Move Speed", 7f, "Base movement speed.");
            BaseArmor = config.Bind("1. Base Stats", "Armor", 10f, "Base armor.");
            MetersPerStud = config.Bind("1. Base Stats", "Model Meters Per Stud", 0.28f, "Model scale; 0.28 makes VESPER about 2 m tall.");

            ExpendDamage = config.Bind("2. Primary - EXPEND", "Damage Coefficient", 0.5f, "Damage per laser, as a multiple of VESPER's damage (0.5 = 50%).");
            ExpendShotsPerSecond = config.Bind("2. Primary - EXPEND", "Shots Per Second", 2f, "Shots per second at 1.0 attack speed.");
            // The 2000 m default is described as covering any stage. VesperTokens still calls the
            // laser infinite-range.
            ExpendRange = config.Bind("2. Primary - EXPEND", "Range", 2000f, "Laser range in metres (2000 m reaches across any stage).");
            ExpendCurse = config.Bind("2. Primary - EXPEND", "Curse Per Shot", 5, "Curse stacks VESPER gains per shot.");

            DialateCooldown = config.Bind("3. Secondary - DIALATE", "Cooldown", 10f, "Cooldown in seconds.");
            DialateBaseDamage = config.Bind("3. Secondary - DIALATE", "Base Damage Coefficient", 2f, "Explosion damage with no curse stacks, as a multiple of VESPER's damage (2 = 200%).");
            DialateDamagePerStack = config.Bind("3. Secondary - DIALATE", "Damage Per Curse Stack", 0.1f, "Extra damage per curse stack, added to the base (0.1 = +10% per stack).");
            DialateRadius = config.Bind("3. Secondary - DIALATE", "Explosion Radius", 15f, "Explosion radius in metres.");
            DialateTargetRange = config.Bind("3. Secondary - DIALATE", "Targeting Range", 100f, "Maximum distance to the auto-targeted enemy, in metres.");
            DialateTargetAngle = config.Bind("3. Secondary - DIALATE", "Targeting Cone Degrees", 30f, "Maximum angle from the crosshair for auto-targeting.");

            TunnelCooldown = config.Bind("4. Utility - TUNNEL", "Cooldown", 7f, "Cooldown in seconds.");
            TunnelDistance = config.Bind("4. Utility - TUNNEL", "Distance", 20f, "Teleport distance in metres (walls stop it).");
            TunnelWindup = config.Bind("4. Utility - TUNNEL", "Windup", 0.15f, "Seconds VESPER is locked in place before stepping into the void.");
            TunnelDuration = config.Bind("4. Utility - TUNNEL", "Duration", 0.2f, "Seconds spent in the void while moving.");
            TunnelRadius = config.Bind("4. Utility - TUNNEL", "Disorder Radius", 20f, "Radius in metres around the exit point that is affected.");
            TunnelCurse = config.Bind("4. Utility - TUNNEL", "Curse Stacks", 10, "Curse stacks VESPER gains on exit.");
            TunnelHealFraction = config.Bind("4. Utility - TUNNEL", "Max Health Healed", 0.1f, "Fraction of max health healed on exit (0.1 = 10%).");
            // This defaults to true, so by default every enemy in the exit radius gets Collapse.
            TunnelGuaranteedCollapse = config.Bind("4. Utility - TUNNEL", "Guaranteed Collapse", true, "Every enemy in the exit radius gains one Collapse stack (instead of Disorder's Collapse chance). Nullify is still rolled.");

            ForcefeedCooldown = config.Bind("5. Special - FORCEFEED", "Cooldown", 60f, "Cooldown in seconds.");
            ForcefeedRange = config.Bind("5. Special - FORCEFEED", "Aim Range", 100f, "Maximum distance of the marked zone, in metres.");
            ImplosionDiameter = config.Bind("5. Special - FORCEFEED", "Implosion Diameter", 20f, "Diameter of the void implosion in metres.");
            ImplosionGrowTime = config.Bind("5. Special - FORCEFEED", "Grow Time", 5f, "Seconds the implosion grows before it detonates.");
            ForcefeedPullRadius = config.Bind("5. Special - FORCEFEED", "Pull Radius", 30f, "Enemies within this radius (metres) of the implosion are pulled toward it and cannot get away until it detonates. 0 turns the pull off.");
            ForcefeedHealthPerKill = config.Bind("5. Special - FORCEFEED", "Max Health Gain Per Kill", 5f, "Permanent max health gained per kill, for the rest of the run.");
            ForcefeedCursePerHit = config.Bind("5. Special - FORCEFEED", "Curse Per Entity Hit", 10, "Curse stacks VESPER gains per entity caught.");
            // Bosses are not killed by the implosion. They get this many Collapse stacks instead.
            ForcefeedBossCollapseStacks = config.Bind("5. Special - FORCEFEED", "Boss Collapse Stacks", 10, "Collapse stacks given to bosses (bosses are not killed).");
            ImplosionKillsAllies = config.Bind("5. Special - FORCEFEED", "Kills Allies", true, "The implosions (FORCEFEED and the death implosion) kill allies too. Set false to spare every ally.");
            ImplosionKillsAlliedPlayers = config.Bind("5. Special - FORCEFEED", "Kills Allied Players", true, "The implosions kill allied players too. Set false to spare players only.");

            // VesperTokens formats these chances through Pct, so 0.25 is shown as 25%.
            DisorderNullifyChance = config.Bind("6. Misc", "Disorder Nullify Chance", 0.25f, "Chance (0-1) per enemy hit to add one Nullify stack (8 s; the third stack roots it).");
            DisorderCollapseChance = config.Bind("6. Misc", "Disorder Collapse Chance", 0.1f, "Chance (0-1) per enemy hit to add one Collapse stack (bursts after 3 s for 400% damage), rolled separately from the Nullify chance.");
            DisorderDurationMultiplier = config.Bind("6. Misc", "Disorder Duration Multiplier", 1f, "Scales the vanilla Nullify stack duration (8 s). Collapse keeps its vanilla 3 s fuse.");
            FootstepSounds = config.Bind("6. Misc", "Footstep Sounds", true, "Plays REX's footstep sound as VESPER's legs touch the ground.");
            DebugLogging = config.Bind("6. Misc", "Debug Logging", false, "Extra log output for troubleshooting (BepInEx log only).");

            // The 1 s break-apart delay in the description is not set here. Only the diameter and
            // the grow time are configurable.
            DeathImplosionDiameter = config.Bind("7. Death", "Death Implosion Diameter", 16f, "Diameter in metres of the void implosion VESPER leaves when it dies; it kills every non-boss inside (the ally switches above apply). 0 turns it off.");
            DeathImplosionGrowTime = config.Bind("7. Death", "Death Implosion Grow Time", 2.5f, "Seconds the death implosion grows (after a 1 s delay in which VESPER falls apart) before it detonates.");

            AffinityDamagePerItem = config.Bind("8. Passive - Fractal Affinity", "Damage Per Void Item", 0.01f, "Damage bonus per void item held (0.01 = +1%).");
            AffinityCritPerItem = config.Bind("8. Passive - Fractal Affinity", "Crit Chance Per Void Item", 1f, "Critical strike chance per void item held, in percent (1 = +1%).");
            AffinityCritDamagePerItem = config.Bind("8. Passive - Fractal Affinity", "Crit Damage Per Void Item", 0.01f, "Critical strike damage bonus per void item held (0.01 = +1%).");
            // VesperTokens adds the fog-immunity sentence to the passive text only while this is
            // true.
            AffinityFogImmunity = config.Bind("8. Passive - Fractal Affinity", "Void Fog Immunity", true, "VESPER takes no damage from void fog (Void Fields, Void Locus, Simulacrum, Planetarium, Void Seeds), strong void fog included.");
        }
    }
}
