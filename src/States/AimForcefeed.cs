/*
 * Drives the aiming phase of the FORCEFEED skill until the player confirms, cancels or runs out of
 * time. OnEnter starts the charge sound, the camera aim mode, the model's aiming pose and the area
 * indicator. OnExit undoes each of these. Every frame, Update moves the indicator onto the spot
 * TargetPoint finds. Every fixed tick, FixedUpdate keeps the body aiming and starts the loop sound
 * after two seconds. On the authority it also reads input and either refunds and returns to main
 * or hands the confirmed point to CastForcefeed.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using VesperMod.Assets;
using VesperMod.Components;

namespace VesperMod.States
{
    /// <summary>
    /// FORCEFEED, aiming stage. An area indicator follows the world point hit within ForcefeedRange,
    /// else the point at range. Primary or Special confirms after a short grace period, as does reaching
    /// the maximum duration, and casts at that point. Utility cancels and refunds a stock.
    /// </summary>
    public class AimForcefeed : BaseSkillState
    {
        /// <summary>
        /// Optional indicator template. When it is null, no indicator is spawned and Update returns
        /// early, but confirming still casts at the computed point.
        /// </summary>
        internal static GameObject AreaIndicatorPrefab;

        /// <summary>
        /// The three timings are seconds compared against fixedAge.
        /// </summary>
        private const float MaxDuration = 10f;
        private const float InputGrace = 0.2f;
        private const float ChargeSoundTime = 2f;

        private GameObject _indicator;
        private CameraTargetParams.AimRequest _aimRequest;
        private VesperModelAnimator _animator;
        private bool _confirmed;
        private uint _chargeSoundId;
        private bool _loopPlaying;

        public override void OnEnter()
        {
            base.OnEnter();
            // The playing ID is kept so OnExit can stop this sound by ID whether or not the state
            // was confirmed.
            _chargeSoundId = Util.PlaySound(VesperSounds.ForcefeedAimStart, gameObject);

            if (cameraTargetParams)
            {
                // The request is held for the whole state and disposed in OnExit.
                _aimRequest = cameraTargetParams.RequestAimType(CameraTargetParams.AimType.Aura);
            }

            _animator = GetModelTransform()?.GetComponent<VesperModelAnimator>();
            if (_animator)
            {
                _animator.SetForcefeedAiming(true);
            }

            if (AreaIndicatorPrefab)
            {
                _indicator = Object.Instantiate(AreaIndicatorPrefab);
                // The indicator is scaled to half the configured diameter, so a diameter of 8
                // gives a uniform scale of 4.
                _indicator.transform.localScale = Vector3.one * (VesperConfig.ImplosionDiameter.Value * 0.5f);
            }
        }

        /// <summary>
        /// Casts against the world layer only, ignoring triggers, up to ForcefeedRange. A hit
        /// returns the surface point and its normal. A miss returns the point at full range along
        /// the ray with an upward normal, so with range 40 the result is origin plus 40 times the
        /// aim direction. Update uses it for the indicator and FixedUpdate uses it for the cast.
        /// </summary>
        internal static Vector3 TargetPoint(Ray aim, out Vector3 normal)
        {
            float range = VesperConfig.ForcefeedRange.Value;
            if (Physics.Raycast(aim, out RaycastHit hit, range, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                normal = hit.normal;
                return hit.point;
            }

            normal = Vector3.up;
            return aim.GetPoint(range);
        }

        public override void Update()
        {
            base.Update();
            if (!_indicator)
            {
                return;
            }

            // This runs once per rendered frame, so the indicator tracks the aim smoothly.
            // Aligning its up axis to the normal lays it flat on walls and slopes.
            _indicator.transform.position = TargetPoint(GetAimRay(), out Vector3 normal);
            _indicator.transform.up = normal;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterBody)
            {
                // Refreshing the aim timer every tick keeps the body facing the aim direction for
                // as long as aiming lasts.
                characterBody.SetAimTimer(1f);
            }

            // The flag makes the loop sound start only once. It also tells OnExit whether the
            // matching stop event is needed.
            if (!_loopPlaying && fixedAge >= ChargeSoundTime)
            {
                _loopPlaying = true;
                Util.PlaySound(VesperSounds.ForcefeedAimLoop, gameObject);
            }

            // Sound and aim upkeep run on every instance. Input handling and state changes happen
            // only on the authority with an input bank.
            if (!isAuthority || !inputBank)
            {
                return;
            }

            // Cancel is checked before confirm, so if Utility and a confirm key are pressed on the
            // same tick, the skill is cancelled and the stock refunded.
            if (inputBank.skill3.justPressed)
            {
                activatorSkillSlot?.AddOneStock();
                outer.SetNextStateToMain();
                return;
            }

            // Confirm presses in the first 0.2 seconds are ignored. After 10 seconds the cast
            // fires at the current aim without any input.
            bool confirmDown = fixedAge >= InputGrace && (inputBank.skill1.justPressed || inputBank.skill4.justPressed);
            if (confirmDown || fixedAge >= MaxDuration)
            {
                _confirmed = true;
                // The point is computed again at the moment of confirming, not taken from the
                // indicator, and it is passed along with the next state.
                outer.SetNextState(new CastForcefeed { point = TargetPoint(GetAimRay(), out _) });
            }
        }

        public override void OnExit()
        {
            AkSoundEngine.StopPlayingID(_chargeSoundId);
            if (_loopPlaying)
            {
                Util.PlaySound(VesperSounds.ForcefeedAimLoopStop, gameObject);
            }

            _aimRequest?.Dispose();
            if (_animator)
            {
                _animator.SetForcefeedAiming(false);
            }

            if (_indicator)
            {
                Destroy(_indicator);
            }

            // _confirmed is only used for this log line.
            Log.Debug($"FORCEFEED aim ended (confirmed={_confirmed})");
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
