/*
 * Builds the AI master prefab for the VESPER body. Create clones the Commando master loaded
 * through VesperAssets, strips its skill drivers, adds six drivers through the Driver helper,
 * registers the clone with R2API and stores it in MasterPrefab. Create needs the finished body
 * prefab. If the source fails to load, it logs and leaves MasterPrefab null. RoR2's BaseAI checks
 * drivers in component order and uses the first whose conditions pass. That makes the order of the
 * Driver calls the priority list: skills first, then chasing, following and idling.
 */
using R2API;
using RoR2;
using RoR2.CharacterAI;
using UnityEngine;
using VesperMod.Assets;

namespace VesperMod.Survivor
{
    // VESPER's AI master: a clone of Commando's master with its own skill
    // drivers, plus a follow driver that keeps it near its leader.
    internal static class VesperAI
    {
        internal const string MasterName = "VesperMonsterMaster";

        internal static GameObject MasterPrefab;

        internal static void Create(GameObject bodyPrefab)
        {
            GameObject source = VesperAssets.Load<GameObject>("RoR2/Base/Commando/CommandoMonsterMaster.prefab");
            // Unity's bool test treats a missing or destroyed object as false. Without the source
            // there is nothing to clone, so no master is registered.
            if (!source)
            {
                Log.Error("CommandoMonsterMaster missing; VESPER has no AI master (Goobo Jr. and Vengeance cannot copy it).");
                return;
            }

            GameObject master = PrefabAPI.InstantiateClone(source, MasterName);
            // Pointing bodyPrefab at VESPER's body makes this master spawn VESPER instead of
            // Commando.
            master.GetComponent<CharacterMaster>().bodyPrefab = bodyPrefab;

            // DestroyImmediate removes the copied drivers at once rather than at frame end. This
            // leaves only the drivers added below on the prefab that gets registered.
            AISkillDriver[] copied = master.GetComponents<AISkillDriver>();
            for (int index = 0; index < copied.Length; index++)
            {
                Object.DestroyImmediate(copied[index]);
            }

            // This driver fires the secondary at any enemy within 60 m, but only while it is off
            // cooldown.
            AISkillDriver dialate = Driver(master, "Dialate", SkillSlot.Secondary, 0f, 60f);
            dialate.requireSkillReady = true;
            dialate.movementType = AISkillDriver.MovementType.StrafeMovetarget;

            // This driver only matches when the enemy is 20 to 45 m away. It sprints toward the
            // enemy, so the dash closes distance rather than backing off.
            AISkillDriver tunnel = Driver(master, "Tunnel", SkillSlot.Utility, 20f, 45f);
            tunnel.requireSkillReady = true;
            tunnel.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            tunnel.shouldSprint = true;

            // This driver has no ready check, so the primary is held whenever an enemy is within
            // 90 m and in line of sight.
            AISkillDriver expend = Driver(master, "Expend", SkillSlot.Primary, 0f, 90f);
            expend.movementType = AISkillDriver.MovementType.StrafeMovetarget;

            // With every line-of-sight and aim check turned off and no distance limit, this driver
            // moves toward an enemy that none of the skill drivers above could engage.
            AISkillDriver chase = Driver(master, "Chase", SkillSlot.None, 0f, Mathf.Infinity);
            chase.selectionRequiresTargetLoS = false;
            chase.activationRequiresAimConfirmation = false;
            chase.activationRequiresTargetLoS = false;
            chase.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            chase.aimType = AISkillDriver.AimType.MoveDirection;
            chase.shouldSprint = true;

            // Stay close to the leader.
            AISkillDriver follow = Driver(master, "FollowLeader", SkillSlot.None, 8f, Mathf.Infinity);
            // Distance is measured to the leader here, so this driver applies once the leader is 8
            // m or more away. Because it comes after Chase, it is reached when Chase does not
            // apply, for example with no current enemy.
            follow.moveTargetType = AISkillDriver.TargetType.CurrentLeader;
            follow.selectionRequiresTargetLoS = false;
            follow.activationRequiresAimConfirmation = false;
            follow.activationRequiresTargetLoS = false;
            follow.movementType = AISkillDriver.MovementType.ChaseMoveTarget;
            follow.aimType = AISkillDriver.AimType.AtCurrentLeader;
            follow.shouldSprint = true;

            // This is the last fallback. Within 8 m of the leader, FollowLeader no longer matches,
            // so the AI stops and faces the leader.
            AISkillDriver idle = Driver(master, "Idle", SkillSlot.None, 0f, Mathf.Infinity);
            idle.moveTargetType = AISkillDriver.TargetType.CurrentLeader;
            idle.selectionRequiresTargetLoS = false;
            idle.activationRequiresAimConfirmation = false;
            idle.activationRequiresTargetLoS = false;
            idle.movementType = AISkillDriver.MovementType.Stop;
            idle.aimType = AISkillDriver.AimType.AtCurrentLeader;

            // MasterPrefab is assigned only after registration, so it stays null whenever Create
            // returned early.
            ContentAddition.AddMaster(master);
            MasterPrefab = master;
        }

        /// <summary>
        /// Sets combat defaults: target the current enemy, aim at it, require line of sight to
        /// select and to fire, require aim confirmation, and hold the button. Distances are in
        /// metres from the move target. Callers override these defaults for drivers that don't
        /// fight.
        /// </summary>
        private static AISkillDriver Driver(GameObject master, string name, SkillSlot slot, float minDistance, float maxDistance)
        {
            AISkillDriver driver = master.AddComponent<AISkillDriver>();
            driver.customName = name;
            driver.skillSlot = slot;
            driver.minDistance = minDistance;
            driver.maxDistance = maxDistance;
            driver.moveTargetType = AISkillDriver.TargetType.CurrentEnemy;
            driver.aimType = AISkillDriver.AimType.AtMoveTarget;
            driver.selectionRequiresTargetLoS = true;
            driver.activationRequiresTargetLoS = true;
            driver.activationRequiresAimConfirmation = true;
            driver.buttonPressType = AISkillDriver.ButtonPressType.Hold;
            return driver;
        }
    }
}
