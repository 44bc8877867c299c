// The host's part: loads the plug-in as the loader does, then plays one short round as the game
// and a player would, printing what each key did as the game computed it.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using R2API;
using RoR2;
using StandIn;
using UnityEngine;
using UnityEngine.AddressableAssets;
using VesperMod;
using Object = UnityEngine.Object;

// ----- the loader: config folder, sound engine, then the plug-in on a game object
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
// The sound engine reports a bank as not found unless its name is in this list, and it counts as
// running only after this call, so it is started before the plug-in is added.
AkSoundEngine.Start(new[] { "Init", "char_Commando", "char_VoidSurvivor", "char_treeBot" });
// The plug-in's info is entered under its Guid before the component exists.
Chainloader.PluginInfos[VesperPlugin.Guid] = new PluginInfo();
// Adding the component starts the plug-in, after the config path, sound engine and plug-in info
// above are already set.
new GameObject("BepInEx_Manager").AddComponent<VesperPlugin>();

// FirstOrDefault gives null when no survivor named "Vesper" was added, which the check below turns
// into exit code 1.
var survivor = ContentAddition.SurvivorDefs.FirstOrDefault(d => d.cachedName == "Vesper");
if (survivor == null)
{
    Console.WriteLine("VESPER did not register; no round to play.");
    return 1;
}

// ----- the game: a stage floor, the player's VESPER and two monsters in front of it
var floor = new GameObject("Floor") { layer = LayerIndex.world.intVal };
floor.transform.position = new Vector3(0f, -0.5f, 0f);
floor.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
// Anything that asks the floor for its surface gets one, whose material switch string is "stone".
var stone = ScriptableObject.CreateInstance<SurfaceDef>();
stone.materialSwitchString = "stone";
floor.AddComponent<SurfaceDefProvider>().surfaceDef = stone;

// The master gets its inventory, player controller and team before SpawnBody, so the body is made
// with all of them in place.
var playerMaster = new GameObject("PlayerMaster").AddComponent<CharacterMaster>();
playerMaster.gameObject.AddComponent<Inventory>();
playerMaster.gameObject.AddComponent<PlayerCharacterMasterController>();
playerMaster.teamIndex = TeamIndex.Player;
playerMaster.bodyPrefab = survivor.bodyPrefab;
var vesper = playerMaster.SpawnBody(new Vector3(0f, 0.91f, 0f), Quaternion.identity);
var input = vesper.GetComponent<InputBankTest>();

// WaitForCompletion blocks until the prefab is loaded, so the monsters below can be spawned at
// once.
var monsterMaster = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoMonsterMaster.prefab").WaitForCompletion();
// Each call makes a fresh copy of the master prefab, so every monster has its own master.
CharacterBody SpawnMonster(Vector3 at) => Object.Instantiate(monsterMaster).GetComponent<CharacterMaster>().SpawnBody(at, Quaternion.identity);
// The two monsters stand 3 m apart (x = -1.5 and 1.5), 12 m ahead of VESPER along z.
var left = SpawnMonster(new Vector3(-1.5f, 0.91f, 12f));
var right = SpawnMonster(new Vector3(1.5f, 0.91f, 12f));

int Curse(CharacterBody b) => b.GetBuffCount(RoR2Content.Buffs.PermanentCurse);
string Vesper() => $"VESPER: health {vesper.healthComponent.health:0.0}/{vesper.maxHealth:0.0}, curse {Curse(vesper)}";
string Monster(string name, CharacterBody b) =>
    $"{name}: health {b.healthComponent.health:0.0}/{b.maxHealth:0.0}, Nullify {b.GetBuffCount(RoR2Content.Buffs.NullifyStack)}, " +
    $"Collapse {b.GetBuffCount(DLC1Content.Buffs.Fracture)}{(b.healthComponent.alive ? "" : ", dead")}";
// The direction is normalized, so only where the target lies matters, not how far away it is.
void Aim(Vector3 at) => input.aimDirection = (at - input.aimOrigin).normalized;
// The button is held for exactly one step and then released, so the skill sees a single press.
void Press(int skill)
{
    SetButton(skill, true);
    Host.Step();
    SetButton(skill, false);
}
void SetButton(int skill, bool down)
{
    // Any number other than 1 to 3 falls to the default case and drives the fourth skill.
    switch (skill)
    {
        case 1: input.skill1.down = down; break;
        case 2: input.skill2.down = down; break;
        case 3: input.skill3.down = down; break;
        default: input.skill4.down = down; break;
    }
}

// Ten steps pass before the first key, so the round does not start on the spawn frame.
Host.Step(10);
Console.WriteLine();
Console.WriteLine("Round start. " + Vesper());

// EXPEND at the left monster
Aim(left.corePosition);
Press(1);
Host.Step(30);
Console.WriteLine("EXPEND (primary) at the left monster:");
Console.WriteLine("  " + Monster("left monster", left));
Console.WriteLine("  " + Vesper());

// DIALATE at the right monster, once the tracker holds it
Aim(right.corePosition);
Host.Step(10);
Press(2);
Host.Step(20);
Console.WriteLine("DIALATE (secondary) at the tracked right monster:");
Console.WriteLine("  " + Monster("right monster", right));
Console.WriteLine("  " + Vesper());

// A monster's shot, so TUNNEL has something to heal
new BulletAttack
{
    // The aim vector runs from the monster's aim origin to VESPER's core and is not normalized.
    owner = left.gameObject, origin = left.aimOrigin, aimVector = vesper.corePosition - left.aimOrigin,
    damage = 60f, maxDistance = 100f, radius = 0.3f
}.Fire();
Console.WriteLine("The left monster shoots VESPER. " + Vesper());

// TUNNEL forward, past the monsters
Aim(vesper.corePosition + Vector3.forward * 10f);
// The start position is saved so the distance TUNNEL covers can be printed afterwards.
var before = vesper.transform.position;
Press(3);
Host.Step(30);
Console.WriteLine($"TUNNEL (utility): moved {(vesper.transform.position - before).magnitude:0.0} m");
Console.WriteLine("  " + Monster("left monster", left));
Console.WriteLine("  " + Monster("right monster", right));
Console.WriteLine("  " + Vesper());

// FORCEFEED on the ground between the monsters, confirmed with primary
var feast = ContentAddition.ItemDefs.First(i => i.nameToken == "VESPER_ITEM_FEAST_NAME");
Press(4);
Host.Step(15);
// The point (0, 0, 12) lies on the ground midway between the monsters at x = -1.5 and 1.5.
Aim(new Vector3(0f, 0f, 12f));
// One step passes before the confirming press, so the new aim is in place when primary is pressed.
Host.Step();
Press(1);
Host.Step(300);
Console.WriteLine("FORCEFEED (special), confirmed with primary on the ground between the monsters:");
Console.WriteLine("  " + Monster("left monster", left));
Console.WriteLine("  " + Monster("right monster", right));
Console.WriteLine($"  Feast stacks {playerMaster.inventory.GetItemCountPermanent(feast)}; " + Vesper());

// Fractal Affinity: a void item
var voidItem = ScriptableObject.CreateInstance<ItemDef>();
voidItem.name = "VoidItem";
voidItem.tier = ItemTier.VoidTier1;
playerMaster.inventory.GiveItemPermanent(voidItem, 1);
// One step passes after the item is given, so the stats printed below are read after it.
Host.Step();
Console.WriteLine($"Fractal Affinity with one void item: damage {vesper.damage:0.00}, crit {vesper.crit:0}%, " +
                  $"crit damage x{vesper.critMultiplier:0.00}; max health {vesper.maxHealth:0.0} with {playerMaster.inventory.GetItemCountPermanent(feast)} Feast stacks");

// Void fog: VESPER and a commando ally stand in it for 1 s
var allyMaster = Object.Instantiate(monsterMaster).GetComponent<CharacterMaster>();
// The ally uses the same prefab as the monsters, but it is set to the player's team before its
// body spawns.
allyMaster.teamIndex = TeamIndex.Player;
var ally = allyMaster.SpawnBody(new Vector3(-20f, 0.91f, 0f), Quaternion.identity);
var fog = new GameObject("VoidFog").AddComponent<FogDamageController>();
fog.dangerBuffDef = RoR2Content.Buffs.VoidFogMild;
// Both healths are taken before the steps, so the line below shows what the fog took from each.
var (vesperBefore, allyBefore) = (vesper.healthComponent.health, ally.healthComponent.health);
Host.Step(50);
// The fog is removed after these steps, so it deals no damage during the death part.
Object.Destroy(fog.gameObject);
Console.WriteLine($"In void fog for 1 s: VESPER health {vesperBefore:0.0} -> {vesper.healthComponent.health:0.0}, " +
                  $"commando ally health {allyBefore:0.0} -> {ally.healthComponent.health:0.0}");

// Death: a monster stands beside VESPER as it dies
var bystander = SpawnMonster(vesper.transform.position + new Vector3(3f, 0f, 0f));
vesper.healthComponent.Suicide(null, null, default);
Host.Step();
// Find gives null when no object has that name, and the check below then prints 0 parts.
var ragdoll = GameObject.Find("VesperRagdoll");
Console.WriteLine($"VESPER dies: it breaks into {(ragdoll ? ragdoll.GetComponentsInChildren<Rigidbody>().Length : 0)} loose parts");
Host.Step(200);
Console.WriteLine("  after its death implosion: " + Monster("bystander", bystander));
Console.WriteLine($"  ragdoll {(GameObject.Find("VesperRagdoll") ? "still there" : "removed")}");
// Exit code 0 marks a full round, and 1 marks a VESPER that never registered.
return 0;
