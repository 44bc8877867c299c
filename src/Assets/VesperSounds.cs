/*
 * Names the Wwise events the new abilities play, and requests the game soundbanks listed in Banks.
 * EnsureBanks can be called repeatedly. It does nothing until the sound engine is initialized,
 * then requests each bank asynchronously once, and every later call returns immediately.
 */
using System;
using UnityEngine;

namespace VesperMod.Assets
{
    /// <summary>
    /// Where each new sound comes from: events in RoR2's own soundbanks. The banks holding them
    /// have to be loaded before the events can play.
    /// </summary>
    internal static class VesperSounds
    {
        internal const string ExpendShoot = "Play_voidman_m1_shoot";
        internal const string DialateCast = "Play_voidman_m2_shoot_fullCharge";
        internal const string DialateExplode = "Play_voidman_m2_explode";
        internal const string TunnelStart = "Play_voidman_shift_start";
        internal const string TunnelEnd = "Play_voidman_shift_end";
        internal const string ForcefeedAimStart = "Play_voidman_m2_chargeUp";
        internal const string ForcefeedAimLoop = "Play_voidman_m2_charged_loop";
        internal const string ForcefeedAimLoopStop = "Stop_voidman_m2_charged_loop";
        internal const string ForcefeedCast = "Play_voidman_R_activate";
        internal const string Footstep = "Play_treeBot_step";
        internal const string ImplosionLoop = "Play_nullifier_death_vortex_loop";
        internal const string ImplosionLoopStop = "Stop_nullifier_death_vortex_loop";
        internal const string ImplosionExplode = "Play_nullifier_death_vortex_explode";
        internal const string Death = "Play_minorConstruct_death";

        internal static readonly string[] Banks = { "char_VoidSurvivor", "char_treeBot" };

        private static bool _banksRequested;

        /// <summary>RoR2's own banks, requested once. A bank that fails to load logs a warning
        /// rather than raising.</summary>
        internal static void EnsureBanks()
        {
            // The flag is set only once the engine is up, so a call made too early is retried on a
            // later call; a bank that failed is not requested again.
            if (_banksRequested || !AkSoundEngine.IsInitialized()) { return; }
            _banksRequested = true;
            foreach (var bank in Banks)
            {
                try
                {
                    // The callback runs when loading finishes; a bank that is already loaded
                    // counts as success.
                    AkBankManager.LoadBankAsync(bank, (uint id, IntPtr ptr, AKRESULT result, object cookie) =>
                    {
                        if (result == AKRESULT.AK_Success || result == AKRESULT.AK_BankAlreadyLoaded)
                        {
                            Log.Debug("Soundbank " + bank + ": " + result);
                        }
                        else
                        {
                            Log.Warn("Soundbank " + bank + " failed to load (" + result + "); VESPER's " +
                                     bank + " sounds stay silent.");
                        }
                    });
                }
                catch (Exception e)
                {
                    // Caught per bank, so one failed request does not stop the remaining banks
                    // from being requested.
                    Log.Warn("Soundbank " + bank + " could not be requested (" + e.Message + ").");
                }
            }
        }
    }
}
