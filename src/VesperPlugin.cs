/*
 * This is the BepInEx entry point. Awake stores the instance and hooks up logging, then runs every
 * subsystem's Init in a fixed order and builds the body, display, survivor and AI master inside
 * one try block. Config comes first because the logger's debug switch and the token text read
 * config values. An exception at any step skips the remaining steps, is logged, and suppresses the
 * loaded messages. The NetworkCompatibility attribute requires every player to run this mod at the
 * same version.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using MonoMod.Cil;
using R2API;
using R2API.Utils;
using Mono.Cecil.Cil;
using RoR2;
using UnityEngine;
using VesperMod.Assets;
using VesperMod.Compat;
using VesperMod.Mechanics;
using VesperMod.Survivor;

namespace VesperMod
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInDependency("com.bepis.r2api.prefab")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("com.bepis.r2api.recalculatestats")]
    [BepInDependency("com.bepis.r2api.damagetype")]
    [BepInDependency("droppod.lookingglass", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(R2API.Utils.CompatibilityLevel.EveryoneMustHaveMod, R2API.Utils.VersionStrictness.EveryoneNeedSameModVersion)]
    public class VesperPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.vesper.entropyrecycler";
        public const string Name = "V.E.S.P.E.R";
        public const string Version = "1.1.2";

        internal static VesperPlugin Instance;

        private void Awake()
        {
            Instance = this;
            // Log.Init runs before the try so the catch below can report a failure through the
            // same log source.
            Log.Init(Logger);

            try
            {
                VesperConfig.Init(Config);
                VesperAssets.Init();
                VesperModelBuilder.Init();
                VesperIcons.Init();
                VesperTokens.Init();
                VesperEffects.Init();
                Disorder.Init();
                Feast.Init();
                FractalAffinity.Init();
                DeathImplosion.Init();
                VesperSkills.Init();
                LookingGlassCompat.Init();

                GameObject body = VesperBodyFactory.CreateBody();
                GameObject display = VesperBodyFactory.CreateDisplay();
                // A null or destroyed body fails this Unity bool test. In that case neither the
                // survivor entry nor the AI master is created, while the display and the earlier
                // Inits stay in effect.
                if (body)
                {
                    VesperSurvivorDef.Create(body, display);
                    // VesperAI.Create uses the body prefab as its master's bodyPrefab, so it must
                    // run after the body exists.
                    VesperAI.Create(body);
                }
            }
            catch (Exception exception)
            {
                Log.Error("VESPER failed to initialize: " + exception);
                // Returning here undoes nothing. Any Init that finished before the exception keeps
                // its effects for the session.
                return;
            }

            Log.Info("V.E.S.P.E.R " + Version + " loaded.");
            Log.Info("Supplied icons applied: " + VesperIcons.SuppliedLoaded + ".");
        }
    }
}
