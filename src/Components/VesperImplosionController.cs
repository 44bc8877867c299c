using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using VesperMod.Assets;
using VesperMod.Mechanics;

namespace VesperMod.Components
{
    // The orb that finishes a forcefeed. While it grows (after startDelay, over the configured grow time) it pulls
    // hostile bodies toward its centre, then it detonates on the server: every combatant inside the sphere that
    // isn't the caster is killed, except bosses and champions, which instead receive collapse stacks (forcefeed
    // only). Allies are only hit when ImplosionKillsAllies is set, allied players only with
    // ImplosionKillsAlliedPlayers as well. The Death variant uses its own grow time and diameter and does not pull.
    // A forcefeed detonation adds Entropy per hit and grants Feast per kill to the caster.
    public class VesperImplosionController : MonoBehaviour
    {
        internal static GameObject Prefab;
        internal static GameObject DeathPrefab;
        internal static GameObject DetonationEffectPrefab;    // blast burst spawned at detonation
        internal const float DeathDelay = 1f;
        internal const float PullSpeed = 8f;
        public Transform visual;
        public bool deathMode;
        public float startDelay;
        internal CharacterBody ownerBody;
        internal CharacterMaster ownerMaster;
        // Fired server-side right after the orb has resolved its detonation.
        internal static event Action<VesperImplosionController, DetonationInfo> OnServerDetonated;

        float _age;
        float _serverAge;
        bool _detonated;
        bool _clientBoomPlayed;
        float _growTime;
        float _diameter;

        internal float Age => _age;
        internal float GrowTime => _growTime;
        internal float Diameter => _diameter;
        internal float VisualDiameter => visual ? visual.localScale.x : 0f;   // sphere is a unit sphere

        /// <summary>Server: spawns the implosion at a point.</summary>
        internal static VesperImplosionController SpawnServer(GameObject prefab, CharacterBody owner, CharacterMaster master, Vector3 point)
        {
            if (!NetworkServer.active || !prefab) return null;
            var go = Instantiate(prefab, point, Quaternion.identity);
            var c = go.GetComponent<VesperImplosionController>();
            c.ownerBody = owner;
            c.ownerMaster = master ? master : (owner ? owner.master : null);
            NetworkServer.Spawn(go);
            Log.Debug(string.Format("{0} implosion spawned at {1}", c.deathMode ? "Death" : "FORCEFEED", point));
            return c;
        }

        void Awake()
        {
            // The floor of 0.1 keeps the growth fraction in Update from dividing by zero when the
            // configured grow time is 0 or negative.
            _growTime = Mathf.Max(0.1f, deathMode ? VesperConfig.DeathImplosionGrowTime.Value : VesperConfig.ImplosionGrowTime.Value);
            _diameter = deathMode ? VesperConfig.DeathImplosionDiameter.Value : VesperConfig.ImplosionDiameter.Value;
            if (visual) visual.localScale = Vector3.zero;
        }

        void Start()
        {
            // the humming loop runs for as long as the orb grows; it is stopped on the explode cue or when the orb goes
            Util.PlaySound(VesperSounds.ImplosionLoop, gameObject);
        }

        // Ease-in-out: the orb tightens slowly at first, then accelerates in (and this keeps the pull ramp).
        internal static float GrowthFraction(float t)
        {
            t = Mathf.Clamp01(t);
            // Smoothstep curve, with 0 at t=0, 1 at t=1 and flat at both ends. For example, t=0.25
            // gives 0.156 and t=0.5 gives 0.5.
            return t * t * (3f - 2f * t);
        }

        void Update()
        {
            _age += Time.deltaTime;
            // the sphere stays empty until startDelay has passed, then grows to full size over the grow time
            float g = (_age - startDelay) / _growTime;
            if (visual) visual.localScale = Vector3.one * (_diameter * GrowthFraction(g));
            // Runs once per instance from the local clock, separate from the server's fixed-step
            // detonation, so on clients the sound can drift a frame or two from the blast.
            if (!_clientBoomPlayed && g >= 1f)
            {
                _clientBoomPlayed = true;
                // each client plays the explode itself once the sphere is fully grown
                Util.PlaySound(VesperSounds.ImplosionLoopStop, gameObject);
                Util.PlaySound(VesperSounds.ImplosionExplode, gameObject);
            }
        }

        void PullServer()
        {
            float radius = deathMode ? 0f : VesperConfig.ForcefeedPullRadius.Value;   // the Death orb does not pull
            if (radius <= 0f) return;
            Vector3 center = transform.position;
            // The pulling team comes from the body first, then the master, then Player when
            // neither is present.
            TeamMask hostile = TeamMask.GetEnemyTeams(ownerBody && ownerBody.teamComponent ? ownerBody.teamComponent.teamIndex : ownerMaster ? ownerMaster.teamIndex : TeamIndex.Player);
            float dt = Time.fixedDeltaTime;
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || !body.healthComponent || !body.healthComponent.alive || IsCaster(body)) continue;
                if (!body.teamComponent || !hostile.HasTeam(body.teamComponent.teamIndex)) continue;
                // Velocity is only written where this instance has authority over the body, so the
                // pull is not applied twice and fought over by two peers.
                if (!Util.HasEffectiveAuthority(body.gameObject) || body.healthComponent.IsImmuneToPhysicsForces()) continue;
                Vector3 dir = center - body.corePosition;
                float d = dir.magnitude;
                // Bodies within 1 unit of the centre are left alone, which keeps the direction
                // normalisation away from a near-zero length and stops jitter at the core.
                if (d > radius || d < 1f) continue;
                dir /= d;
                var motor = body.characterMotor;
                // A rigidbody is only used when there is no motor, so motor-driven bodies are
                // never pushed twice.
                var rigidbody = motor ? null : body.rigidbody;
                if (!motor && (!rigidbody || rigidbody.isKinematic)) continue;
                Vector3 vel = motor ? motor.velocity : rigidbody.velocity;
                // This caps the inward speed at half the distance covered per step. At dt 0.02 and
                // d 1 that is 25, so PullSpeed 8 applies; the cap only matters at large time
                // steps.
                float need = Mathf.Min(PullSpeed, d / dt * 0.5f);   // glide in, never overshoot
                float along = Vector3.Dot(vel, dir);
                // Speed is only added along the inward direction, so a body already falling in
                // faster than needed keeps its speed and sideways motion is untouched.
                if (along < need) vel += dir * (need - along);
                if (motor) motor.velocity = vel; else rigidbody.velocity = vel;   // no grounded/flying zeroing — it's a pull, not input control
                Pulled?.Invoke(this, body);
            }
        }
        internal static event Action<VesperImplosionController, CharacterBody> Pulled;

        void FixedUpdate()   // detonation timing on the fixed clock — equal wall time at any fps
        {
            // _detonated stops a second detonation during the 0.25 s before the object is
            // destroyed.
            if (!NetworkServer.active || _detonated) return;
            PullServer();
            _serverAge += Time.fixedDeltaTime;
            // Detonation is at startDelay plus grow time on the server clock; for example, 0.5 + 2
            // gives 2.5 s after spawn.
            if (_serverAge < startDelay + _growTime) return;
            _detonated = true;
            DetonateServer();
            Destroy(gameObject, 0.25f);
        }

        void OnDestroy()
        {
            // whatever ends the orb also ends the hum
            Util.PlaySound(VesperSounds.ImplosionLoopStop, gameObject);
        }

        internal static bool IsBoss(CharacterBody body)
        {
            return body && ((body.master && body.master.isBoss) || body.isChampion);   // bosses and champions
        }

        bool IsCaster(CharacterBody body)
        {
            // Comparing masters also matches any body the caster's master owns, not only the
            // original body.
            return ownerMaster ? body.master == ownerMaster : body == ownerBody;
        }

        void DetonateServer()
        {
            Vector3 center = transform.position;
            float radius = _diameter * 0.5f;
            TeamIndex team = ownerBody && ownerBody.teamComponent ? ownerBody.teamComponent.teamIndex : ownerMaster ? ownerMaster.teamIndex : TeamIndex.Player;
            var attacker = ownerBody && !deathMode ? ownerBody.gameObject : null;   // Death's kills aren't the caster's

            // One body can own several hurt boxes, so health components are collected without
            // duplicates and each combatant is counted and killed once.
            var victims = new List<HealthComponent>();
            foreach (var collider in Physics.OverlapSphere(center, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                var hurtBox = collider.GetComponent<HurtBox>();
                var health = hurtBox ? hurtBox.healthComponent : null;
                if (health && !victims.Contains(health)) victims.Add(health);
            }
            // count what the burst reached: hits, kills, allied kills and bosses
            var info = new DetonationInfo { Position = center, Death = deathMode };
            foreach (var v in victims)
            {
                var vb = v.body;
                // Masterless bodies, god-mode targets, the dead and the caster are never hit or
                // counted.
                if (!vb || IsCaster(vb) || !v.alive || v.godMode || !vb.master) continue;   // never the caster's own body, only bodies with a master
                bool ally = vb.teamComponent && vb.teamComponent.teamIndex == team;
                // Allies pass only when ImplosionKillsAllies is set, and allied players
                // additionally need ImplosionKillsAlliedPlayers.
                if (ally && !(VesperConfig.ImplosionKillsAllies.Value && (!vb.isPlayerControlled || VesperConfig.ImplosionKillsAlliedPlayers.Value))) continue;
                info.Hits++;
                if (IsBoss(vb))
                {
                    info.Bosses++;
                    // bosses are not killed; on a forcefeed they take collapse stacks instead
                    if (!deathMode && ownerBody)
                    {
                        var dotDef = DotController.GetDotDef(DotController.DotIndex.Fracture);
                        // Falls back to a 3 s interval if the Fracture definition is not
                        // available.
                        float dotInterval = dotDef != null ? dotDef.interval : 3f;
                        // Each loop pass inflicts one stack; a config value of 0 or less adds
                        // none.
                        for (int s = 0; s < VesperConfig.ForcefeedBossCollapseStacks.Value; s++)
                            DotController.InflictDot(vb.gameObject, ownerBody.gameObject, vb.mainHurtBox, default, DotController.DotIndex.Fracture, dotInterval, 1f);
                    }
                    continue;   // never kill bosses (not in either mode)
                }
                v.Suicide(attacker, gameObject, new DamageTypeCombo(DamageType.Generic, DamageTypeExtended.Generic, DamageSource.Special));
                if (!v.alive) { info.Kills++; if (ally) info.AlliesKilled++; }   // only deaths that landed count
            }
            // the payoffs, forcefeed only
            if (!deathMode)
            {
                // Curse scales with every hit, bosses and spared allies included. For example, 5
                // hits at 2 per hit adds 10.
                Entropy.AddServer(ownerBody, info.Hits * VesperConfig.ForcefeedCursePerHit.Value);
                // Feast counts only confirmed kills; bosses never add to it.
                Feast.GrantServer(ownerMaster, info.Kills);
            }
            // The effect scale is the radius, half the configured diameter.
            if (DetonationEffectPrefab) EffectManager.SpawnEffect(DetonationEffectPrefab, new EffectData { origin = center, scale = radius }, true);
            Log.Debug(string.Format("{0} detonated at {1}: hits {2}, kills {3} (allies {4}), bosses {5}", deathMode ? "Death implosion" : "FORCEFEED", center, info.Hits, info.Kills, info.AlliesKilled, info.Bosses));
            OnServerDetonated?.Invoke(this, info);
        }

        internal struct DetonationInfo
        {
            internal Vector3 Position;
            internal bool Death;
            internal int Hits;     // combatants the burst reached
            internal int Kills;    // of those, how many died
            internal int Bosses;   // of those, bosses/champions (spared from death)
            internal int AlliesKilled;
        }
    }
}
