/*
 * Drives a procedural pose for a character model each frame, with no animation clips. It measures
 * how the root moved since the last frame and turns that into smoothed weights for moving,
 * sprinting, airborne, landing, firing, aiming and tunnelling. It then blends the rest poses
 * captured in Awake toward walk, fire, orbit, ring-circle and tunnel poses by those weights.
 * Outside callers only set triggers (Pulse, OnExpendShot, PlayDialate, TunnelBegin/TunnelEnd,
 * SetForcefeedAiming), and all blending happens in Update. Other components read back the weights,
 * the stride rate and leg tip positions, and a sibling VesperFootsteps is told when a lifted leg
 * comes down.
 */
using RoR2;
using UnityEngine;

namespace VesperMod.Components;

public class VesperModelAnimator : MonoBehaviour
{
    /// <summary>
    /// Update converts leg positions through this transform, so leg positions are taken to be in
    /// its local space; it is also bobbed while walking and dipped on landing.
    /// </summary>
    public Transform visual;

    /// <summary>
    /// Raised by breath and air, lowered by landing and step bob, and pushed back along the fire
    /// direction on a shot; its position also shifts the tunnel pose of the legs.
    /// </summary>
    public Transform headGroup;

    /// <summary>
    /// Its rest position anchors the fire-ring line and the height of the ring circle.
    /// </summary>
    public Transform head;

    /// <summary>
    /// Each leg pivot is moved and rotated as a whole, and the lowest point of its mesh is treated
    /// as the foot tip.
    /// </summary>
    public Transform[] legs;

    /// <summary>
    /// SafeTuckAngle uses these only when they match legs in count and order.
    /// </summary>
    public Transform[] legRings;

    public Transform[] neckRings;

    /// <summary>
    /// When set, no CharacterBody is looked up, the model never counts as airborne and terrain
    /// following is skipped.
    /// </summary>
    public bool displayMode;


    /// <summary>
    /// Static, so switching it affects every instance at once.
    /// </summary>
    internal static bool TerrainFollow = true;

    /// <summary>
    /// Splay and swing values are degrees, spin speeds are degrees per second, cadences are stride
    /// cycles per second, and lifts and bobs are local units.
    /// </summary>
    private const float BreathRate = 1.3f;
    private const float BreathHeight = 0.035f;
    private const float IdleSplay = 6f;
    private const float RunSplay = -10f;
    private const float LandSplay = -14f;
    private const float WalkSwing = 15f;
    private const float RunSwing = 24f;
    private const float WalkLift = 0.17f;
    private const float RunLift = 0.26f;
    private const float StepBob = 0.025f;
    private const float MaxLegRaise = 0.45f;
    private const float MaxLegDrop = 0.45f;
    private const float GroundFollowRate = 14f;
    private const float WalkCadence = 1.7f;
    private const float RunCadence = 3.1f;
    private const float MaxCadenceScale = 2.5f;
    private const float RingIdleSpin = 25f;
    private const float FireRingDistance = 0.32f;
    private const float FireRingGap = 0.13f;
    private const float HeadKick = 0.09f;
    private const float CircleRadius = 0.42f;
    private const float CircleForward = 0.95f;
    private const float CircleSpeed = 220f;
    private const float OrbitSpeed = 200f;
    private const float TunnelSpinSpeed = 900f;

    private CharacterBody _body;

    /// <summary>
    /// Rest poses captured in Awake; every frame's pose is built fresh from them, so effects do not
    /// accumulate.
    /// </summary>
    private Vector3[] _legRestPos;

    private Quaternion[] _legRestRot;

    private Vector3[] _legRingRestPos;

    private Quaternion[] _legRingRestRot;

    private Vector3[] _neckRestPos;

    private Quaternion[] _neckRestRot;

    private Vector3 _headRestPos;

    private Vector3 _headRestScale;

    /// <summary>
    /// Mean rest position of the neck rings, which the legs circle in the tunnel pose.
    /// </summary>
    private Vector3 _neckCenter;

    private Vector3 _lastPos;

    private Vector3 _smoothedVelocity;

    /// <summary>
    /// Differenced against the new local velocity to get the acceleration that drives head lag.
    /// </summary>
    private Vector3 _prevLocalVelocity;

    /// <summary>
    /// Leg splay used in the air; Awake replaces this default with SafeTuckAngle.
    /// </summary>
    private float _airSplay = 9f;

    private float _moving;

    private float _sprint;

    private float _air;

    private bool _wasAirborne;

    /// <summary>
    /// Set to 1 on touchdown, falls linearly to 0 over 0.4 s, and is squared before use so the dip
    /// eases out.
    /// </summary>
    private float _land;

    /// <summary>
    /// Position and velocity of a damped spring that makes the head lag behind accelerations.
    /// </summary>
    private Vector3 _headOffset;

    private Vector3 _headVelocity;

    /// <summary>
    /// Radians, advanced by StrideRate; each leg adds its own offset.
    /// </summary>
    private float _walkPhase;

    /// <summary>
    /// Speed relative to the speed of a full stride, capped at MaxCadenceScale and pushed toward 0
    /// in the air.
    /// </summary>
    private float _cadence;

    internal float StrideRate { get; private set; }

    internal float MovingWeight => _moving;

    internal bool Airborne { get; private set; }

    /// <summary>
    /// Accumulated degrees shared by neck and leg rings, each of which scales it by its own factor.
    /// </summary>
    private float _ringSpin;

    /// <summary>
    /// World-space aim of the last shot.
    /// </summary>
    private Vector3 _fireDir = Vector3.forward;

    /// <summary>
    /// Foot tip per leg in that leg's own local space, found once in Awake.
    /// </summary>
    private Vector3[] _legTip;

    /// <summary>
    /// Smoothed vertical terrain offset per leg.
    /// </summary>
    private float[] _legGround;

    /// <summary>
    /// Lift state per leg from the previous frame, so a change from lifted to planted can trigger a
    /// footstep.
    /// </summary>
    private bool[] _legLifted;

    private VesperFootsteps _footsteps;

    private float _pulse;

    /// <summary>
    /// Seconds left in the fire pose; it keeps counting below zero.
    /// </summary>
    private float _fireTimer;

    private float _fire;

    /// <summary>
    /// Head recoil after a shot, falling from 1 to 0 in about 0.14 s.
    /// </summary>
    private float _kick;

    private bool _aimingForcefeed;

    /// <summary>
    /// Weight of the ring-circle pose and the angle of that circle.
    /// </summary>
    private float _circle;

    private float _circleAngle;

    private float _circleAim;

    /// <summary>
    /// Weight of the aiming pose; _orbitAngle turns the whole leg layout about the up axis.
    /// </summary>
    private float _orbit;

    private float _orbitAngle;

    /// <summary>
    /// Set by TunnelBegin and TunnelEnd; _tunnelSpin is the spin rate in degrees per second and
    /// _tunnel is the blend weight.
    /// </summary>
    private bool _tunnelActive;

    private float _tunnel;

    private float _tunnelSpin;

    private float _tunnelAngle;

    /// <summary>
    /// Turns the cached foot tip of leg i into world space with the leg's current transform; i must
    /// be a valid index into legs.
    /// </summary>
    internal Vector3 LegTip(int i)
    {
        return legs[i].TransformPoint(_legTip[i]);
    }

    /// <summary>
    /// Quintic smoothstep on input clamped to 0..1, flat at both ends; for example 0.5 maps to 0.5
    /// and 0.25 to about 0.104.
    /// </summary>
    private static float Smooth(float x)
    {
        x = Mathf.Clamp01(x);
        return x * x * x * (x * (6f * x - 15f) + 10f);
    }

    /// <summary>
    /// Captures every rest pose before Update moves anything. A null array counts as empty, so the
    /// loops over it do nothing.
    /// </summary>
    private void Awake()
    {
        int legCount = legs != null ? legs.Length : 0;
        _legRestPos = new Vector3[legCount];
        _legRestRot = new Quaternion[legCount];
        _legTip = new Vector3[legCount];
        _legGround = new float[legCount];
        _legLifted = new bool[legCount];
        _footsteps = GetComponent<VesperFootsteps>();
        for (int i = 0; i < legCount; i++)
        {
            _legRestPos[i] = legs[i].localPosition;
            _legRestRot[i] = legs[i].localRotation;
            _legTip[i] = LowestPoint(legs[i]);
        }
        int ringCount = legRings != null ? legRings.Length : 0;
        _legRingRestPos = new Vector3[ringCount];
        _legRingRestRot = new Quaternion[ringCount];
        for (int j = 0; j < ringCount; j++)
        {
            _legRingRestPos[j] = legRings[j].localPosition;
            _legRingRestRot[j] = legRings[j].localRotation;
        }
        int neckCount = neckRings != null ? neckRings.Length : 0;
        _neckRestPos = new Vector3[neckCount];
        _neckRestRot = new Quaternion[neckCount];
        _neckCenter = Vector3.zero;
        for (int k = 0; k < neckCount; k++)
        {
            _neckRestPos[k] = neckRings[k].localPosition;
            _neckRestRot[k] = neckRings[k].localRotation;
            // Dividing each term by the count sums straight to the mean; with no rings the loop
            // never runs, so nothing is divided by zero.
            _neckCenter += _neckRestPos[k] / neckCount;
        }
        _headRestPos = head ? head.localPosition : Vector3.zero;
        _headRestScale = head ? head.localScale : Vector3.one;
        // Seeds the previous position so the first frame reads zero velocity rather than a jump
        // from the origin.
        _lastPos = transform.position;
        if (!displayMode)
        {
            _body = GetComponentInParent<CharacterBody>();
        }
        _airSplay = SafeTuckAngle();
    }

    /// <summary>
    /// Picks the airborne splay in degrees so that a tucked leg clears its ring. For each leg with
    /// a ring, clearance is the ring's full width plus 0.05, divided by √3. The angle is the
    /// arcsine of (horizontal leg distance minus clearance) over the ring's distance from its
    /// parent. Example: extent 0.21 gives clearance 0.47/1.732 ≈ 0.271; with the leg at 0.5 and the
    /// ring at 1.0 that is asin(0.229) ≈ 13.2°. Mismatched or empty arrays return 9.
    /// </summary>
    private float SafeTuckAngle()
    {
        if (legs == null || legRings == null || legRings.Length != legs.Length || legs.Length == 0)
        {
            return 9f;
        }
        float angle = 18f;
        for (int i = 0; i < legs.Length; i++)
        {
            if (legs[i] && legRings[i])
            {
                MeshFilter ringMesh = legRings[i].GetComponent<MeshFilter>();
                // Without a mesh the ring's half width falls back to 0.21.
                float ringExtent = ringMesh != null && ringMesh.sharedMesh != null ? ringMesh.sharedMesh.bounds.extents.x : 0.21f;
                float clearance = (2f * ringExtent + 0.05f) / Mathf.Sqrt(3f);
                Vector3 legPos = legs[i].localPosition;
                float legDistance = new Vector2(legPos.x, legPos.z).magnitude;
                float ringDistance = legRings[i].localPosition.magnitude;
                // Clamped so Asin stays defined; a leg nearer than the clearance gives 0°, which
                // the final clamp raises to 3°.
                float sine = Mathf.Clamp01((legDistance - clearance) / Mathf.Max(ringDistance, 0.01f));
                // The smallest angle across all legs wins.
                angle = Mathf.Min(angle, Mathf.Asin(sine) * Mathf.Rad2Deg);
            }
        }
        return Mathf.Clamp(angle, 3f, 18f);
    }

    /// <summary>
    /// Returns the lowest-y vertex in the pivot's local space, looking only at the first direct
    /// child mesh whose name does not start with "Legring". The break stops after that mesh even if
    /// later meshes sit lower. Returns zero when no such mesh or no vertex exists.
    /// </summary>
    private static Vector3 LowestPoint(Transform pivot)
    {
        Vector3 result = Vector3.zero;
        float lowest = float.MaxValue;
        foreach (MeshFilter meshFilter in pivot.GetComponentsInChildren<MeshFilter>(includeInactive: true))
        {
            if (meshFilter.sharedMesh != null && meshFilter.transform.parent == pivot && !meshFilter.name.StartsWith("Legring"))
            {
                foreach (Vector3 vertex in meshFilter.sharedMesh.vertices)
                {
                    // Mesh-local to world to pivot-local, so the child's offset, rotation and
                    // scale are all included.
                    Vector3 point = pivot.InverseTransformPoint(meshFilter.transform.TransformPoint(vertex));
                    if (point.y < lowest)
                    {
                        lowest = point.y;
                        result = point;
                    }
                }
                break;
            }
        }
        if (lowest >= float.MaxValue)
        {
            return Vector3.zero;
        }
        return result;
    }

    /// <summary>
    /// If Awake found no parent CharacterBody, tries the body referenced by a CharacterModel on
    /// this same object.
    /// </summary>
    private void Start()
    {
        if (!_body && !displayMode)
        {
            _body = GetComponent<CharacterModel>()?.body;
        }
    }

    /// <summary>
    /// Never lowers a pulse already running, so overlapping calls keep the strongest.
    /// </summary>
    public void Pulse(float strength = 1f)
    {
        _pulse = Mathf.Max(_pulse, Mathf.Clamp01(strength));
    }

    /// <summary>
    /// Holds the fire pose for 0.55 s and starts the head kick; an aim shorter than 0.1 keeps the
    /// previous direction.
    /// </summary>
    public void OnExpendShot(Vector3 aimWorld)
    {
        _fireTimer = 0.55f;
        _kick = 1f;
        if (aimWorld.sqrMagnitude > 0.01f)
        {
            _fireDir = aimWorld.normalized;
        }
    }

    /// <summary>
    /// Seconds since PlayDialate, or -1 when not playing.
    /// </summary>
    private float _dialateTime = -1f;

    /// <summary>
    /// The curve eases out over DialateOut, holds until 0.55 s, then eases back over DialateBack,
    /// reaching 0 at exactly 0.55 + 0.45 = DialateDuration.
    /// </summary>
    internal const float DialateDuration = 1f;
    private const float DialateOut = 0.3f;
    private const float DialateBack = 0.45f;
    private const float BurstRadius = 0.08f;

    /// <summary>
    /// Calling this mid-play restarts the curve from its beginning.
    /// </summary>
    public void PlayDialate()
    {
        _dialateTime = 0f;
    }

    /// <summary>
    /// Spin jumps to full speed at once, and Update holds it there until TunnelEnd.
    /// </summary>
    public void TunnelBegin()
    {
        _tunnelActive = true;
        _tunnelSpin = TunnelSpinSpeed;
    }

    /// <summary>
    /// Only clears the flag; Update then slows the spin and blends the pose out.
    /// </summary>
    public void TunnelEnd()
    {
        _tunnelActive = false;
    }

    /// <summary>
    /// Multiple of 120° the orbit settles to after aiming ends; NaN means no settling is under way.
    /// </summary>
    private float _orbitTarget = float.NaN;

    /// <summary>
    /// Drives both the ring-circle and the orbit weights until it is called again.
    /// </summary>
    public void SetForcefeedAiming(bool aiming)
    {
        _aimingForcefeed = aiming;
    }

    internal bool IsForcefeedPose => _orbit > 0.5f;

    internal bool IsTunnelPose => _tunnel > 0.5f;

    internal float RingsOutWeight => _circle;

    internal float FireWeight => _fire;

    internal float AirWeight => _air;

    internal float LandWeight => _land;

    internal Vector3 HeadOffset => _headOffset;

    /// <summary>
    /// Exponential approach that does not depend on frame rate: it closes a fraction 1 −
    /// e^(−rate·dt) of the gap, so at rate 10 about 63% closes in 0.1 s however the frames split
    /// it.
    /// </summary>
    private static float Damp(float current, float target, float rate, float dt)
    {
        return Mathf.Lerp(current, target, 1f - Mathf.Exp(-rate * dt));
    }

    /// <summary>
    /// Works in a fixed order: it measures motion, updates weights and timers, then poses the body,
    /// head, neck rings, legs and leg rings. Later steps read values that earlier ones set, such as
    /// landDip, fireDir and the head group position used by the tunnel pose.
    /// </summary>
    private void Update()
    {
        float deltaTime = Time.deltaTime;
        // A zero-length frame skips everything, which also avoids dividing by zero below.
        if (deltaTime > 0f)
        {
            float time = Time.time;
            Vector3 velocity = (transform.position - _lastPos) / deltaTime;
            _lastPos = transform.position;
            // Speeds above 50 units per second are replaced by zero, so a sudden jump in position
            // does not read as motion.
            if (velocity.sqrMagnitude > 2500f)
            {
                velocity = Vector3.zero;
            }
            _smoothedVelocity = Vector3.Lerp(_smoothedVelocity, velocity, 1f - Mathf.Exp(-10f * deltaTime));
            Vector3 localVelocity = transform.InverseTransformDirection(_smoothedVelocity);
            Vector3 planarVelocity = new Vector3(localVelocity.x, 0f, localVelocity.z);
            float speed = planarVelocity.magnitude;
            CharacterMotor motor = _body ? _body.characterMotor : null;
            // Uses the motor when there is one; otherwise it casts a ray 0.75 down from 0.3 above
            // the root, so ground counts only within 0.45 below it. Display mode is always
            // grounded.
            bool airborne = !displayMode && (motor ? !motor.isGrounded : !Physics.Raycast(transform.position + Vector3.up * 0.3f, Vector3.down, 0.75f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore));
            Airborne = airborne;
            // Full movement weight at 6 units per second; in the air it drops quickly, at rate 20,
            // to 0.
            _moving = Damp(_moving, airborne ? 0f : Mathf.Clamp01(speed / 6f), airborne ? 20f : 8f, deltaTime);
            _sprint = Damp(_sprint, _body && _body.isSprinting && speed > 1f ? 1f : 0f, 6f, deltaTime);
            // Speed of a full stride: base move speed scaled toward the sprint multiplier by the
            // sprint weight, or 7 and 1.45 without a body, and never below 1. Example: 7 × 1.45 =
            // 10.15 at full sprint, so moving at 5 gives a cadence of about 0.49.
            float strideSpeed = Mathf.Max(1f, (_body ? _body.baseMoveSpeed : 7f) * Mathf.Lerp(1f, _body ? _body.sprintingSpeedMultiplier : 1.45f, _sprint));
            _cadence = Damp(_cadence, airborne ? 0f : Mathf.Min(speed / strideSpeed, MaxCadenceScale), airborne ? 20f : 8f, deltaTime);
            _air = Damp(_air, airborne ? 1f : 0f, airborne ? 16f : 10f, deltaTime);
            // Landing triggers only if the air weight had passed 0.4, so briefly losing the ground
            // does not dip the body.
            if (_wasAirborne && !airborne && _air > 0.4f)
            {
                _land = 1f;
            }
            _wasAirborne = airborne;
            _land = Mathf.MoveTowards(_land, 0f, deltaTime / 0.4f);
            float landDip = _land * _land;
            // Below 0.3 units per second the swing axis uses forward, so tiny noise cannot flip
            // it.
            Vector3 moveDir = speed > 0.3f ? planarVelocity / speed : Vector3.forward;
            Vector3 localAcceleration = (localVelocity - _prevLocalVelocity) / deltaTime;
            _prevLocalVelocity = localVelocity;
            Vector3 headLag = Vector3.ClampMagnitude(-localAcceleration * 0.012f, 0.14f);
            // Spring with stiffness 150 and damping 14 toward the lag target; the offset is then
            // capped at 0.18.
            _headVelocity += ((headLag - _headOffset) * 150f - _headVelocity * 14f) * deltaTime;
            _headOffset += _headVelocity * deltaTime;
            _headOffset = Vector3.ClampMagnitude(_headOffset, 0.18f);
            _fireTimer -= deltaTime;
            _fire = Damp(_fire, _fireTimer > 0f ? 1f : 0f, 12f, deltaTime);
            _kick = Mathf.MoveTowards(_kick, 0f, deltaTime * 7f);
            _pulse = Mathf.MoveTowards(_pulse, 0f, deltaTime * 4f);
            float burst = 0f;
            float dialate = 0f;
            if (_dialateTime >= 0f)
            {
                _dialateTime += deltaTime;
                // Example: at 0.15 s the curve is Smooth(0.5) = 0.5, at 0.4 s it holds at 1, at
                // 0.775 s it is back to 0.5, and at 1 s it is 0.
                dialate = _dialateTime < DialateOut ? Smooth(_dialateTime / DialateOut) : _dialateTime < 0.55f ? 1f : Smooth(1f - (_dialateTime - 0.55f) / DialateBack);
                // Half-sine burst from 0.15 to 0.55 s, peaking at 0.35 s, which widens the ring
                // circle.
                if (_dialateTime > 0.15f && _dialateTime < 0.55f)
                {
                    burst = Mathf.Sin((_dialateTime - 0.15f) / 0.4f * Mathf.PI);
                }
                if (_dialateTime >= DialateDuration)
                {
                    _dialateTime = -1f;
                }
            }
            _circleAim = Damp(_circleAim, _aimingForcefeed ? 1f : 0f, 9f, deltaTime);
            _circle = Mathf.Max(dialate, _circleAim);
            if (_circle > 0.001f)
            {
                _circleAngle += CircleSpeed * deltaTime;
            }
            _orbit = Damp(_orbit, _aimingForcefeed ? 1f : 0f, 8f, deltaTime);
            // While aiming, the leg layout turns continuously. Once aiming stops it keeps turning
            // forward to the next multiple of 120° and wraps into 0..360. Example: released at
            // 250°, it settles at 360, which wraps to 0.
            if (_aimingForcefeed)
            {
                _orbitTarget = float.NaN;
                _orbitAngle += OrbitSpeed * deltaTime;
            }
            else if (!float.IsNaN(_orbitTarget) || _orbitAngle % 120f != 0f)
            {
                if (float.IsNaN(_orbitTarget))
                {
                    _orbitTarget = Mathf.Ceil(_orbitAngle / 120f) * 120f;
                }
                _orbitAngle = Mathf.MoveTowards(_orbitAngle, _orbitTarget, OrbitSpeed * deltaTime);
                if (_orbitAngle >= _orbitTarget)
                {
                    _orbitAngle = _orbitTarget % 360f;
                    _orbitTarget = float.NaN;
                }
            }
            if (_tunnelActive)
            {
                _tunnelSpin = TunnelSpinSpeed;
            }
            else
            {
                _tunnelSpin = Mathf.MoveTowards(_tunnelSpin, 0f, 3000f * deltaTime);
            }
            _tunnelAngle += _tunnelSpin * deltaTime;
            // The pose stays in while the spin is above 150°/s, so after TunnelEnd it starts
            // fading only once the spin has slowed, (900 − 150) / 3000 = 0.25 s from full speed.
            _tunnel = Damp(_tunnel, _tunnelActive || _tunnelSpin > 150f ? 1f : 0f, _tunnelActive ? 20f : 9f, deltaTime);
            // One full breath cycle every 2 / 1.3 ≈ 1.54 s.
            float breath = Mathf.Sin(time * BreathRate * Mathf.PI);
            if (visual)
            {
                visual.localPosition = new Vector3(0f, Mathf.Sin(time * 9f) * 0.012f * _moving - 0.09f * landDip, 0f);
            }
            // The forward part of the fire direction is kept at 0.2 or more, so rings never line
            // up behind the model.
            Vector3 fireDir = transform.InverseTransformDirection(_fireDir);
            if (fireDir.z < 0.2f)
            {
                fireDir = new Vector3(fireDir.x, fireDir.y, 0.2f);
            }
            fireDir.Normalize();
            // cos(3·phase) makes the body dip three times per stride cycle.
            float stepBob = -StepBob * _moving * (0.5f + 0.5f * Mathf.Cos(3f * _walkPhase));
            if (headGroup)
            {
                headGroup.localPosition = new Vector3(0f, breath * BreathHeight + 0.05f * _air - 0.05f * landDip + stepBob, 0f) - fireDir * (HeadKick * _kick);
            }
            if (head)
            {
                head.localScale = _headRestScale * (1f + 0.18f * _pulse + 0.05f * _orbit * (0.5f + 0.5f * Mathf.Sin(time * 14f)));
                head.localPosition = _headRestPos + _headOffset + Jiggle(time, 23, 0.016f * (0.5f + _moving + _air));
            }
            // 25°/s at rest, 75 at full movement and 175 at full orbit.
            _ringSpin += RingIdleSpin * (1f + 2f * _moving + 6f * _orbit) * deltaTime;
            if (neckRings != null)
            {
                for (int i = 0; i < neckRings.Length; i++)
                {
                    Vector3 jiggle = Jiggle(time, i, 0.012f * (0.3f + _moving + _air));
                    Vector3 restPos = _neckRestPos[i] + jiggle;
                    // Neighbouring neck rings spin in opposite directions.
                    Quaternion restRot = _neckRestRot[i] * Quaternion.AngleAxis(_ringSpin * (i % 2 == 0 ? 1f : -1f), Vector3.up);
                    // Along the aim from the head, the first ring sits at 0.32 and each next one
                    // 0.13 farther out.
                    Vector3 firePos = _headRestPos + fireDir * (FireRingDistance + FireRingGap * i) + jiggle * 0.5f;
                    Quaternion fireRot = Quaternion.FromToRotation(Vector3.up, fireDir) * Quaternion.AngleAxis(_ringSpin * 3f, Vector3.up);
                    neckRings[i].localPosition = Vector3.Lerp(restPos, firePos, _fire);
                    neckRings[i].localRotation = Quaternion.Slerp(restRot, fireRot, _fire);
                }
            }
            // Example: at cadence 1 this is 1.7 stride cycles per second walking and 3.1 at full
            // sprint.
            StrideRate = Mathf.Lerp(WalkCadence, RunCadence, _sprint) * _cadence;
            _walkPhase += deltaTime * Mathf.PI * 2f * Mathf.Max(StrideRate, 0.0001f);
            // Loops over rest data captured in Awake and skips legs that have since been
            // destroyed.
            for (int j = 0; j < _legRestPos.Length; j++)
            {
                if (!legs[j])
                {
                    continue;
                }
                Vector3 restPos = _legRestPos[j];
                // Horizontal direction of the leg from the body centre, or forward for a leg at
                // the centre.
                Vector3 outward = new Vector3(restPos.x, 0f, restPos.z);
                outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.forward;
                Quaternion orbit = Quaternion.AngleAxis(_orbitAngle, Vector3.up);
                Vector3 walkPos = orbit * restPos;
                Vector3 orbitOutward = orbit * outward;
                // Splay tilts the leg about the horizontal axis across its outward direction. Idle
                // splay, plus breathing, blends toward 2° when walking or RunSplay when sprinting,
                // then toward the airborne tuck, and the landing kick is added on top. Example:
                // standing still with breath 0 gives 6°, a full sprint gives −10°, and a fresh
                // landing adds −14°.
                Quaternion splay = Quaternion.AngleAxis(Mathf.Lerp(Mathf.Lerp(IdleSplay + breath * 1.5f, Mathf.Lerp(2f, RunSplay, _sprint), _moving), _airSplay, _air) + LandSplay * landDip, Vector3.Cross(-orbitOutward, Vector3.up));
                // Each leg is a third of a cycle (2π/3 radians) behind the previous one.
                float phase = _walkPhase + j * 2.0943952f;
                float swing = Mathf.Sin(phase);
                // The swing is the sine raised to the power 0.55, which flattens its peaks; it
                // turns about the axis across the direction of travel.
                Quaternion walkRot = Quaternion.AngleAxis(Mathf.Sign(swing) * Mathf.Pow(Mathf.Abs(swing), 0.55f) * Mathf.Lerp(WalkSwing, RunSwing, _sprint) * _moving, Vector3.Cross(moveDir, Vector3.up)) * splay * _legRestRot[j];
                // Lift happens only in the half-cycle where cos(phase) is positive, the same test
                // that marks a leg lifted below.
                float lift = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(phase)), 0.8f) * Mathf.Lerp(WalkLift, RunLift, _sprint) * _moving;
                float groundOffset = 0f;
                // Needs a body and the visual root, and fades out in the air and in the tunnel
                // pose.
                if (TerrainFollow && !displayMode && _body && visual)
                {
                    float groundWeight = (1f - _air) * (1f - _tunnel);
                    if (groundWeight > 0.001f)
                    {
                        Vector3 tip = visual.TransformPoint(walkPos + walkRot * _legTip[j]);
                        // The ray starts 0.55 above the foot and reaches 0.55 below it; the height
                        // difference is clamped to ±0.45 before weighting.
                        if (Physics.Raycast(tip + Vector3.up * 0.55f, Vector3.down, out var hit, 1.1f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        {
                            groundOffset = Mathf.Clamp(hit.point.y - tip.y, -MaxLegDrop, MaxLegRaise) * groundWeight;
                        }
                    }
                }
                // Smoothed so feet do not snap between surfaces; with no hit the offset eases back
                // to 0.
                _legGround[j] = Damp(_legGround[j], groundOffset, GroundFollowRate, deltaTime);
                // The world-up offset is converted into the visual's local space, where the leg
                // positions live.
                walkPos += visual ? visual.InverseTransformVector(Vector3.up * _legGround[j]) : Vector3.up * _legGround[j];
                walkPos += Vector3.up * (lift + breath * 0.01f);
                Vector3 tunnelDir = Quaternion.AngleAxis(_tunnelAngle, Vector3.up) * outward;
                // In the tunnel pose the legs ring the neck centre at radius 0.22, shifted by the
                // head group, and turn with _tunnelAngle.
                Vector3 tunnelPos = _neckCenter + HeadGroupOffset() + tunnelDir * 0.22f;
                Quaternion tunnelRot = Quaternion.FromToRotation(Vector3.down, tunnelDir);
                legs[j].localPosition = Vector3.Lerp(walkPos, tunnelPos, _tunnel);
                legs[j].localRotation = Quaternion.Slerp(walkRot, tunnelRot, _tunnel);
                // A footstep fires when a leg goes from lifted to planted, and only while clearly
                // walking on the ground outside the tunnel and aiming poses.
                bool lifted = Mathf.Cos(phase) > 0f;
                if (_legLifted[j] && !lifted && _footsteps && _moving > 0.5f && !airborne && _tunnel < 0.5f && _orbit < 0.5f)
                {
                    _footsteps.Step(j, LegTip(j));
                }
                _legLifted[j] = lifted;
            }
            if (legRings == null)
            {
                return;
            }
            // Upright circle in front of the model, at 72% of the head's rest height and
            // CircleForward ahead.
            Vector3 circleCenter = new Vector3(0f, _headRestPos.y * 0.72f, CircleForward);
            for (int k = 0; k < legRings.Length; k++)
            {
                Transform ring = legRings[k];
                if (ring)
                {
                    Vector3 jiggle = Jiggle(time, k + 7, 0.015f * (0.3f + _moving + _air));
                    ring.localPosition = _legRingRestPos[k] + jiggle;
                    // The opposite parity from the neck rings, so rings with the same index spin
                    // opposite ways.
                    ring.localRotation = _legRingRestRot[k] * Quaternion.AngleAxis(_ringSpin * (k % 2 != 0 ? 1f : -1f), Vector3.up);
                    if (_circle > 0.001f)
                    {
                        // Rings sit 120° apart on a circle that turns at CircleSpeed.
                        float angle = (_circleAngle + k * 120f) * Mathf.Deg2Rad;
                        // Example: at the burst peak the radius grows from 0.42 to 0.50.
                        float radius = CircleRadius + BurstRadius * burst * burst;
                        Vector3 circlePos = circleCenter + new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * radius;
                        Quaternion circleRot = Quaternion.FromToRotation(Vector3.up, Vector3.forward) * Quaternion.AngleAxis(_ringSpin * 4f, Vector3.up);
                        // Blended in world space from the rest pose just set, so the circle
                        // follows the model root rather than the leg.
                        ring.position = Vector3.Lerp(ring.position, transform.TransformPoint(circlePos), _circle);
                        ring.rotation = Quaternion.Slerp(ring.rotation, transform.rotation * circleRot, _circle);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Returns the local position that Update has already set for the head group this frame.
    /// </summary>
    private Vector3 HeadGroupOffset()
    {
        if (!headGroup)
        {
            return Vector3.zero;
        }
        return headGroup.localPosition;
    }

    /// <summary>
    /// Deterministic wobble from three sines at different rates, phase-shifted by seed so each part
    /// moves differently; each axis stays within ±amplitude.
    /// </summary>
    private static Vector3 Jiggle(float t, int seed, float amplitude)
    {
        return amplitude * new Vector3(Mathf.Sin(t * 7.3f + seed * 1.7f), Mathf.Sin(t * 9.1f + seed * 2.3f), Mathf.Sin(t * 8.2f + seed * 0.9f));
    }
}
