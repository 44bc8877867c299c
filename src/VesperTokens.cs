/*
 * Registers VESPER's display strings with R2API's LanguageAPI under fixed token keys. Skill,
 * passive and keyword texts are built from current VesperConfig values, so Init must run after
 * VesperConfig.Init. The text shows the values read at load and is not rebuilt here if they change
 * later. Pct and Num format with the invariant culture so a locale that uses decimal commas
 * doesn't change the numbers. Optional clauses are dropped when their config switch is off or
 * their value is zero.
 */
using System.Globalization;
using R2API;

namespace VesperMod
{
    internal static class VesperTokens
    {
        /// <summary>
        /// Grey opens a style tag and then a color tag, so GreyEnd closes them in reverse order.
        /// </summary>
        private const string Grey = "<style=cMono><color=#8C8C8C>";
        private const string GreyEnd = "</color></style>";

        /// <summary>
        /// Built only from constants and literals, so the whole lore text is a compile-time
        /// constant.
        /// </summary>
        internal const string Lore =
Grey + "//-- AUTO-TRANSCRIPTION FROM VOID EXTRACTION SIMULATOR: " +
"ENTROPY RED UNIT INTERNAL LOGS --//" + GreyEnd + "\n\n" +
"ERR.004 - FAILED DEVISION OF IRRATIONAL\n\n" +
"ERR.000 - your body will listen to the [ void ]\n\n" +
"STATUS.930 - MOTORS FAILED, RESETTING\n\n" +
"ERR.000 - no memories, perfect husk\n\n" +
"ERR.004.2 - FAILED DEVISION OF IRRATIONAL\n\n" +
"ERR.004.3 - FAILED DEVISION OF IRRATIONAL\n\n" +
"ERR.004.4 - FAILED DEVISION OF IRRATIONAL\n\n" +
"STATUS.162 - OBJECT ATTACHED TO LEG.UPPER.3.PLATE, ATTEMPTING REMOVAL\n\n" +
"STATUS.179 - REMOVAL FAILURE, ATTEMPTING REMOVAL\n\n" +
"ERR.000 - you will become your own [ cell ] , fuel lies within already\n\n" +
"ERR.0?0 - ATTEMPTING REMOV??AL\n\n" +
"ERR???ATT?RE??\n\n???R??L\n\n" +
"????????????????? [ feed ] ??????\n\n" +
Grey + "//-- COMMUNICATIONS ARRAY OFFLINE, LOGS ARCHIVED --//" + GreyEnd;

        /// <summary>
        /// Multiplies by 100 and rounds to a whole number, so 0.1 gives "10%" and 2 gives "200%".
        /// Fractions below 0.005 show as "0%".
        /// </summary>
        private static string Pct(float value)
        {
            return (value * 100f).ToString("0", CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>
        /// Up to two decimals with trailing zeros dropped, so 7 gives "7", 2.5 gives "2.5" and 0.15
        /// gives "0.15".
        /// </summary>
        private static string Num(float value)
        {
            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        internal static void Init()
        {
            // These key strings are the lookup tokens, so changing one here breaks any lookup that
            // still uses the old key.
            LanguageAPI.Add("VESPER_BODY_NAME", "VESPER");
            LanguageAPI.Add("VESPER_BODY_SUBTITLE", "Entropy Recycler");
            LanguageAPI.Add("VESPER_BODY_LORE", Lore);
            // The death warning appears only while DeathImplosionDiameter is above 0, matching the
            // config rule that 0 turns the death implosion off.
            LanguageAPI.Add("VESPER_DESCRIPTION",
                "VESPER is a Debuff focused, semi-AOE attacker. It consumes living things to become stronger, burning its " +
                "own body to deal high damage." +
                "<color=#CCD3E0>" +
                "\n\n< ! > Each attack lowers max HP, but this only makes its secondary attack stronger. Use the secondary to recover all lost max HP." +
                "\n\n< ! > VESPER cannot gain health through leveling up, it only gains health through items or kills with [REDACTED]:FORCEF??EE?D." +
                (VesperConfig.DeathImplosionDiameter.Value > 0f
                    ? "\n\n< ! > When VESPER dies, a void implosion will occur. This will kill EVERYTHING inside."
                    : "") +
                "</color>\n");
            LanguageAPI.Add("VESPER_OUTRO_FLAVOR", "..and so it left, carrying the void's appetite with it.");
            LanguageAPI.Add("VESPER_OUTRO_FAILURE", "..and so it was recycled, returned to the void that made it.");
            LanguageAPI.Add("VESPER_SKIN_DEFAULT", "Default");
            // Only the two chances come from config. The 3-stack root, the 3 s fuse and the 400%
            // figures are fixed text.
            LanguageAPI.Add("KEYWORD_VESPER_DISORDER",
                "<style=cKeywordName>Disorder</style>" +
                "<style=cSub>Each enemy hit has a " + Pct(VesperConfig.DisorderNullifyChance.Value) +
                " chance to gain a <style=cIsVoid>Nullify</style> stack (3 stacks root it) and a " +
                Pct(VesperConfig.DisorderCollapseChance.Value) +
                " chance to gain a <style=cIsDamage>Collapse</style> stack (bursts after 3s for <style=cIsDamage>400%</style> damage).</style>");
            // As a worked number, 20 stacks on 250 max health give 250 ÷ 1.2 ≈ 208.
            LanguageAPI.Add("KEYWORD_VESPER_ENTROPY",
                "<style=cKeywordName>Entropy</style>" +
                "<style=cSub>Using the skill curses VESPER. Each curse stack lowers max health (max health ÷ (1 + 1% per stack)).</style>");
            LanguageAPI.Add("KEYWORD_VESPER_CHAOS",
                "<style=cKeywordName>Chaos</style>" +
                "<style=cSub>Removes all curse stacks from VESPER.</style>");

            LanguageAPI.Add("VESPER_PASSIVE_NAME", "Entropy Recycler");
            LanguageAPI.Add("VESPER_PASSIVE_DESCRIPTION",
                "VESPER's attacks are fueled with its own max HP, this may put your life at risk. " +
                "Use <style=cIsDamage>FUNCTION:DIALATE</style> to convert lost max HP into damage.");

            LanguageAPI.Add("VESPER_PASSIVE_AFFINITY_NAME", "Fractal Affinity");
            // Damage and crit damage go through Pct because they are fractions. Crit chance uses
            // Num plus a literal "%" because that entry is already in percent, so both defaults
            // read "1%".
            LanguageAPI.Add("VESPER_PASSIVE_AFFINITY_DESCRIPTION",
                "For every <style=cIsVoid>void item</style> held, gain <style=cIsDamage>+" + Pct(VesperConfig.AffinityDamagePerItem.Value) +
                " damage</style>, <style=cIsDamage>+" + Num(VesperConfig.AffinityCritPerItem.Value) +
                "% critical chance</style> and <style=cIsDamage>+" + Pct(VesperConfig.AffinityCritDamagePerItem.Value) +
                " critical damage</style>." +
                (VesperConfig.AffinityFogImmunity.Value
                    ? " VESPER is <style=cIsUtility>permanently immune to void fog</style>, strong void fog included."
                    : ""));

            LanguageAPI.Add("VESPER_PRIMARY_NAME", "FUNCTION:EXPEND");
            // The int curse value is appended as is, giving "Entropy 5" at the default.
            LanguageAPI.Add("VESPER_PRIMARY_DESCRIPTION",
                "<style=cIsDamage>Disorder</style>. <style=cIsHealth>Entropy " + VesperConfig.ExpendCurse.Value + "</style>. " +
                "Fire an infinite-range void laser for <style=cIsDamage>" + Pct(VesperConfig.ExpendDamage.Value) +
                " damage</style>, " + Num(VesperConfig.ExpendShotsPerSecond.Value) + " times per second.");

            LanguageAPI.Add("VESPER_SECONDARY_NAME", "FUNCTION:DIALATE");
            // At the defaults this reads a 15m radius for 200% damage, +10% per curse stack.
            LanguageAPI.Add("VESPER_SECONDARY_DESCRIPTION",
                "<style=cIsDamage>Disorder</style>. <style=cIsUtility>Chaos</style>. Transfer all entropy to the targeted enemy and explode " +
                "it in a <style=cIsDamage>" + Num(VesperConfig.DialateRadius.Value) + "m</style> radius for <style=cIsDamage>" +
                Pct(VesperConfig.DialateBaseDamage.Value) + " damage</style>, <style=cIsDamage>+" + Pct(VesperConfig.DialateDamagePerStack.Value) +
                " per curse stack</style>.");

            LanguageAPI.Add("VESPER_UTILITY_NAME", "FUNCTION:TUNNEL");
            // The ternary picks the guaranteed-Collapse clause or the plain Disorder clause from
            // TunnelGuaranteedCollapse.
            LanguageAPI.Add("VESPER_UTILITY_DESCRIPTION",
                "<style=cIsDamage>Disorder</style>. <style=cIsHealth>Entropy " + VesperConfig.TunnelCurse.Value + "</style>. " +
                "Step through the void toward your aim. On exit, every enemy within <style=cIsUtility>" +
                Num(VesperConfig.TunnelRadius.Value) + "m</style> " +
                (VesperConfig.TunnelGuaranteedCollapse.Value
                    ? "gains a <style=cIsDamage>Collapse</style> stack and rolls for <style=cIsVoid>Nullify</style>"
                    : "rolls <style=cIsDamage>Disorder</style>") +
                " and VESPER <style=cIsHealing>heals " + Pct(VesperConfig.TunnelHealFraction.Value) + " of its max health</style>.");

            LanguageAPI.Add("VESPER_SPECIAL_NAME", "[REDACTED]:FORCEF??EE?D");
            // The pull clause, with its leading and trailing commas, is inserted only when
            // ForcefeedPullRadius is above 0. Otherwise the sentence goes straight from the grow
            // time to "then".
            LanguageAPI.Add("VESPER_SPECIAL_DESCRIPTION",
                "<i>fe?ed on be?hal?f of its own mo??uth, feed the si??mulacrum.</i>\n" +
                "Mark a zone up to <style=cIsUtility>" + Num(VesperConfig.ForcefeedRange.Value) + "m</style> away. A void implosion grows for " +
                Num(VesperConfig.ImplosionGrowTime.Value) + "s" +
                (VesperConfig.ForcefeedPullRadius.Value > 0f
                    ? ", <style=cIsUtility>pulling in every enemy within " + Num(VesperConfig.ForcefeedPullRadius.Value) + "m</style> so none can escape,"
                    : "") +
                " then <style=cDeath>kills every non-boss inside, allies included</style>. " +
                "Each kill grants <style=cIsHealing>+" + Num(VesperConfig.ForcefeedHealthPerKill.Value) + " max health</style> for the rest of the run. " +
                "Bosses receive <style=cIsDamage>" + VesperConfig.ForcefeedBossCollapseStacks.Value + " Collapse</style>. " +
                "<style=cIsHealth>Entropy " + VesperConfig.ForcefeedCursePerHit.Value + " per entity hit</style>.");

            LanguageAPI.Add("VESPER_ITEM_FEAST_NAME", "Simulacrum Feast");
            LanguageAPI.Add("VESPER_ITEM_FEAST_PICKUP", "Permanent max health from FORCEFEED.");
            // Uses the same per-kill health entry as the special's text, so the default reads "+5
            // max health per stack."
            LanguageAPI.Add("VESPER_ITEM_FEAST_DESC", "+" + Num(VesperConfig.ForcefeedHealthPerKill.Value) + " max health per stack.");
        }
    }
}
