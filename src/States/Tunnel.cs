using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using VesperMod.Assets;
using VesperMod.Components;
using VesperMod.Mechanics;

namespace VesperMod.States
{
    /// <summary>
    /// TUNNEL — a blink along her aim. Enemies near her at the end of the tunnel have
    /// Disorder rolled on them; she is healed at the end.
    /// </summary>
    public class Tunnel : BaseState
    {
        /// <summary>The in-flight FX. Plays when the blink begins and ends.</summary>
        internal static GameObject BlinkEffectPrefab;

        private Vector3 _direction;
        private float _windup;
        private float _duration;
        private float _speed;
        private bool _blinking;
        private CharacterModel _characterModel;
        private HurtBoxGroup _hurtBoxGroup;
        private VesperModelAnimator _animator;

        /// <summary>AUTHORITY/SERVER SIDE. Fires at the end of the tunnel, once enemies have been affected.</summary>
        internal static event System.Action<CharacterBody, EndInfo> OnServerEnd;

        internal struct EndInfo
        {
            internal Vector3 Position;
            internal int EnemiesAffected;
            internal float Healed;
        }

        public override void OnEnter()
        {
            base.OnEnter();

            // The windup may be zero but never negative. The duration has a floor of 0.05 s so the
            // speed division stays finite.
            _windup = Mathf.Max(0f, VesperConfig.TunnelWindup.Value);
            _duration = Mathf.Max(0.05f, VesperConfig.TunnelDuration.Value);
            // Speed is chosen so the full distance is covered over the blink. For example, 15
            // units in 0.3 s moves at 50 units per second.
            _speed = VesperConfig.TunnelDistance.Value / _duration;

            // Direction is locked at the moment the skill is used — a constant drift line.
            _direction = inputBank ? inputBank.aimDirection : Vector3.zero;
            // A missing or near-zero aim falls back to facing, so Normalize never works on a zero
            // vector.
            if (_direction.sqrMagnitude < 0.01f)
            {
                _direction = characterDirection ? characterDirection.forward : transform.forward;
            }
            _direction.Normalize();

            Util.PlaySound(VesperSounds.TunnelStart, gameObject);

            var model = GetModelTransform();
            if (model)
            {
                _characterModel = model.GetComponent<CharacterModel>();
                _hurtBoxGroup = model.GetComponent<HurtBoxGroup>();
                _animator = model.GetComponent<VesperModelAnimator>();
            }
            if (_animator)
            {
                // Crouch starts the instant the button does; the blink waits for the windup.
                _animator.TunnelBegin();
            }

            // With no windup the blink starts at once instead of waiting for the first
            // FixedUpdate.
            if (_windup <= 0f)
            {
                BeginBlink();
            }
        }

        private void BeginBlink()
        {
            _blinking = true;
            SpawnBlinkEffect();

            // While blinking she is invisible and her hurtboxes are deactivated.
            if (_characterModel)
            {
                _characterModel.invisibilityCount++;
            }
            if (_hurtBoxGroup)
            {
                _hurtBoxGroup.hurtBoxesDeactivatorCounter++;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!_blinking && fixedAge >= _windup)
            {
                BeginBlink();
            }

            if (characterMotor)
            {
                // Velocity is zeroed every tick, the windup included, so gravity and momentum
                // don't add to the fixed line.
                characterMotor.velocity = Vector3.zero;
                if (_blinking)
                {
                    characterMotor.rootMotion += _direction * (_speed * GetDeltaTime());
                }
            }

            if (isAuthority && fixedAge >= _windup + _duration)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // The counters were only raised once the blink began, so they are lowered only in that
            // case. This keeps exiting during the windup from leaving them unbalanced.
            if (_blinking)
            {
                if (_characterModel)
                {
                    _characterModel.invisibilityCount--;
                }
                if (_hurtBoxGroup)
                {
                    _hurtBoxGroup.hurtBoxesDeactivatorCounter--;
                }
            }

            if (_animator)
            {
                _animator.TunnelEnd();
            }

            if (characterMotor)
            {
                characterMotor.disableAirControlUntilCollision = false;
            }

            // Only when the state machine is not being destroyed.
            if (!outer.destroying)
            {
                Util.PlaySound(VesperSounds.TunnelEnd, gameObject);
                SpawnBlinkEffect();
            }

            // The end-of-tunnel effects never run while the state machine is being destroyed.
            if (NetworkServer.active && !outer.destroying)
            {
                EndServer();
            }

            base.OnExit();
        }

        private void SpawnBlinkEffect()
        {
            if (!BlinkEffectPrefab)
            {
                return;
            }
            EffectManager.SpawnEffect(BlinkEffectPrefab, new EffectData
            {
                origin = characterBody ? characterBody.corePosition : transform.position,
                rotation = Util.QuaternionSafeLookRotation(_direction)
            }, false);
        }

        private void EndServer()
        {
            // A body that died during the blink gets no Disorder, Entropy or heal.
            if (!characterBody || !healthComponent || !healthComponent.alive)
            {
                return;
            }

            var position = characterBody.corePosition;
            var radius = VesperConfig.TunnelRadius.Value;
            // A body with no team component is treated as the Player team when choosing enemies.
            var enemies = TeamMask.GetEnemyTeams(teamComponent ? teamComponent.teamIndex : TeamIndex.Player);

            // Snapshot first: rolling Disorder applies buffs and runs hooks that may move
            // bodies out of (or into) the radius while we iterate.
            var affected = new System.Collections.Generic.List<CharacterBody>();
            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (!body || body == characterBody || !body.healthComponent || !body.healthComponent.alive ||
                    !body.teamComponent || !enemies.HasTeam(body.teamComponent.teamIndex))
                {
                    continue;
                }

                // The body's own radius is added, so large enemies count when their edge is inside
                // the radius.
                var reach = radius + body.radius;
                if ((body.corePosition - position).sqrMagnitude <= reach * reach)
                {
                    affected.Add(body);
                }
            }

            foreach (var body in affected)
            {
                // The snapshotted body may have died by this point. Roll checks liveness itself
                // and lands nothing on the dead.
                Disorder.Roll(body, characterBody, body.mainHurtBox, default,
                    VesperConfig.TunnelGuaranteedCollapse.Value);
            }

            // The tunnel adds a little Entropy.
            Entropy.AddServer(characterBody, VesperConfig.TunnelCurse.Value);
            // Stats are recalculated before the heal so it uses max health that reflects the new
            // Entropy.
            characterBody.RecalculateStats();

            var healed = healthComponent.HealFraction(VesperConfig.TunnelHealFraction.Value, default);
            Log.Debug($"TUNNEL end at {position}: {affected.Count} enemies disordered, healed {healed:0.0}");

            OnServerEnd?.Invoke(characterBody, new EndInfo
            {
                Position = position,
                EnemiesAffected = affected.Count,
                Healed = healed
            });
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
