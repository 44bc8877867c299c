using RoR2;
using UnityEngine;

namespace VesperMod.Components;

public class VesperModelAnimator : MonoBehaviour
{
    public Transform visual;

    public Transform headGroup;

    public Transform head;

    public Transform[] legs;

    public Transform[] legRings;

    public Transform[] neckRings;

    public bool displayMode;


    internal static bool TerrainFollow = true;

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

    private Vector3[] _legRestPos;

    private Quaternion[] _legRestRot;

    private Vector3[] _legRingRestPos;

    private Quaternion[] _legRingRestRot;

    private Vector3[] _neckRestPos;

    private Quaternion[] _neckRestRot;

    private Vector3 _headRestPos;

    private Vector3 _headRestScale;

    private Vector3 _neckCenter;

    private Vector3 _lastPos;

    private Vector3 _smoothedVelocity;

    private Vector3 _prevLocalVelocity;

    private float _airSplay = 9f;

    private float _moving;

    private float _sprint;

    private float _air;

    private bool _wasAirborne;

    private float _land;

    private Vector3 _headOffset;

    private Vector3 _headVelocity;

    private float _walkPhase;

    private float _cadence;

    internal float StrideRate { get; private set; }

    internal float MovingWeight => _moving;

    internal bool Airborne { get; private set; }

    private float _ringSpin;

    private Vector3 _fireDir = Vector3.forward;

    private Vector3[] _legTip;

    private float[] _legGround;

    private bool[] _legLifted;

    private VesperFootsteps _footsteps;

    private float _pulse;

    private float _fireTimer;

    private float _fire;

    private float _kick;

    private bool _aimingForcefeed;

    private float _circle;

    private float _circleAngle;

    private float _circleAim;

    private float _orbit;

    private float _orbitAngle;

    private bool _tunnelActive;

    private float _tunnel;

    private float _tunnelSpin;

    private float _tunnelAngle;

    internal Vector3 LegTip(int i)
    {
        return legs[i].TransformPoint(_legTip[i]);
    }

    private static float Smooth(float x)
    {
        x = Mathf.Clamp01(x);
        // Quintic smoothstep (6x^5 - 15x^4 + 10x^3): input is clamped to 0..1, and both slope and
        // curvature are zero at the ends, so poses ease in and out without a jolt.
        return x * x * x * (x * (6f * x - 15f) + 10f);
    }

    private void Awake()
    {
        // Null arrays count as zero length, so every per-leg, per-ring and per-neck loop below
        // simply skips.
        int num = ((legs != null) ? legs.Length : 0);
        _legRestPos = new Vector3[num];
        _legRestRot = new Quaternion[num];
        _legTip = new Vector3[num];
        _legGround = new float[num];
        _legLifted = new bool[num];
        _footsteps = GetComponent<VesperFootsteps>();
        for (int i = 0; i < num; i++)
        {
            _legRestPos[i] = legs[i].localPosition;
            _legRestRot[i] = legs[i].localRotation;
            // Foot tip is cached once in the leg's local space; later terrain rays and footstep
            // positions are taken from it.
            _legTip[i] = LowestPoint(legs[i]);
        }
        int num2 = ((legRings != null) ? legRings.Length : 0);
        _legRingRestPos = new Vector3[num2];
        _legRingRestRot = new Quaternion[num2];
        for (int j = 0; j < num2; j++)
        {
            _legRingRestPos[j] = legRings[j].localPosition;
            _legRingRestRot[j] = legRings[j].localRotation;
        }
        int num3 = ((neckRings != null) ? neckRings.Length : 0);
        _neckRestPos = new Vector3[num3];
        _neckRestRot = new Quaternion[num3];
        _neckCenter = Vector3.zero;
        for (int k = 0; k < num3; k++)
        {
            _neckRestPos[k] = neckRings[k].localPosition;
            _neckRestRot[k] = neckRings[k].localRotation;
            // Running average of the neck ring rest positions; the tunnel pose arranges legs
            // around this centre.
            _neckCenter += _neckRestPos[k] / num3;
        }
        _headRestPos = (head ? head.localPosition : Vector3.zero);
        _headRestScale = (head ? head.localScale : Vector3.one);
        _lastPos = base.transform.position;
        if (!displayMode)
        {
            _body = GetComponentInParent<CharacterBody>();
        }
        // Measured here, after the rest poses are captured, because it reads the leg and ring rest
        // layout.
        _airSplay = SafeTuckAngle();
    }

    /// <summary>
    /// Largest airborne tuck angle, in degrees, before a leg would clip its ring. It falls back to
    /// 9 when legs and rings don't pair up one to one, and the result is always clamped to 3..18.
    /// </summary>
    private float SafeTuckAngle()
    {
        if (legs == null || legRings == null || legRings.Length != legs.Length || legs.Length == 0)
        {
            return 9f;
        }
        float num = 18f;
        for (int i = 0; i < legs.Length; i++)
        {
            if ((bool)legs[i] && (bool)legRings[i])
            {
                MeshFilter component = legRings[i].GetComponent<MeshFilter>();
                float num2 = ((component != null && component.sharedMesh != null) ? component.sharedMesh.bounds.extents.x : 0.21f);
                // Clearance needed: ring diameter plus a 0.05 margin, divided by sqrt(3). With the
                // 0.21 fallback extent this gives (0.42 + 0.05) / 1.732, about 0.27.
                float num3 = (2f * num2 + 0.05f) / Mathf.Sqrt(3f);
                Vector3 localPosition = legs[i].localPosition;
                float magnitude = new Vector2(localPosition.x, localPosition.z).magnitude;
                float magnitude2 = legRings[i].localPosition.magnitude;
                // Clamped to 0..1 so Asin stays defined; the Max keeps a ring sitting at the
                // origin from dividing by zero.
                float num4 = Mathf.Clamp01((magnitude - num3) / Mathf.Max(magnitude2, 0.01f));
                // 57.29578 converts radians to degrees. The smallest angle across all legs wins.
                num = Mathf.Min(num, Mathf.Asin(num4) * 57.29578f);
            }
        }
        return Mathf.Clamp(num, 3f, 18f);
    }

    private static Vector3 LowestPoint(Transform pivot)
    {
        Vector3 result = Vector3.zero;
        float num = float.MaxValue;
        MeshFilter[] componentsInChildren = pivot.GetComponentsInChildren<MeshFilter>(includeInactive: true);
        foreach (MeshFilter meshFilter in componentsInChildren)
        {
            // Only a mesh parented directly to the pivot counts, and ring meshes are skipped; the
            // first match ends the search.
            if (!(meshFilter.sharedMesh == null) && !(meshFilter.transform.parent != pivot) && !meshFilter.name.StartsWith("Legring"))
            {
                Vector3[] vertices = meshFilter.sharedMesh.vertices;
                foreach (Vector3 position in vertices)
                {
                    // Vertices are carried from the mesh's space into the pivot's space, so the
                    // lowest y is measured along the pivot's own axis.
                    Vector3 vector = pivot.InverseTransformPoint(meshFilter.transform.TransformPoint(position));
                    if (vector.y < num)
                    {
                        num = vector.y;
                        result = vector;
                    }
                }
                break;
            }
        }
        // With no usable mesh, the tip stays at the pivot origin.
        if (!(num < float.MaxValue))
        {
            return Vector3.zero;
        }
        return result;
    }

    private void Start()
    {
        if (!_body && !displayMode)
        {
            _body = GetComponent<CharacterModel>()?.body;
        }
    }

    public void Pulse(float strength = 1f)
    {
        // Overlapping pulses keep the strongest one instead of adding up, so scale never goes past
        // 1.18x.
        _pulse = Mathf.Max(_pulse, Mathf.Clamp01(strength));
    }

    public void OnExpendShot(Vector3 aimWorld)
    {
        _fireTimer = 0.55f;
        _kick = 1f;
        // A near-zero aim vector leaves the previous fire direction in place, so normalizing never
        // yields NaN.
        if (aimWorld.sqrMagnitude > 0.01f)
        {
            _fireDir = aimWorld.normalized;
        }
    }

    private float _dialateTime = -1f;

    internal const float DialateDuration = 1f;
    private const float DialateOut = 0.3f;
    private const float DialateBack = 0.45f;
    private const float BurstRadius = 0.08f;

    public void PlayDialate()
    {
        _dialateTime = 0f;
    }

    public void TunnelBegin()
    {
        _tunnelActive = true;
        _tunnelSpin = TunnelSpinSpeed;
    }

    public void TunnelEnd()
    {
        _tunnelActive = false;
    }

    private float _orbitTarget = float.NaN;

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

    private static float Damp(float current, float target, float rate, float dt)
    {
        // Frame-rate independent exponential approach: the same rate reaches the same fraction of
        // the target in the same time at any dt.
        return Mathf.Lerp(current, target, 1f - Mathf.Exp((0f - rate) * dt));
    }

    private void Update()
    {
        float deltaTime = Time.deltaTime;
        // A zero or paused dt is skipped entirely, because velocity below divides by it.
        if (!(deltaTime <= 0f))
        {
            float time = Time.time;
            Vector3 vector = (base.transform.position - _lastPos) / deltaTime;
            _lastPos = base.transform.position;
            // Speeds above 50 units per second (sqrMagnitude 2500) are treated as teleports and
            // zeroed, so the legs don't flail.
            if (vector.sqrMagnitude > 2500f)
            {
                vector = Vector3.zero;
            }
            _smoothedVelocity = Vector3.Lerp(_smoothedVelocity, vector, 1f - Mathf.Exp(-10f * deltaTime));
            Vector3 vector2 = base.transform.InverseTransformDirection(_smoothedVelocity);
            Vector3 vector3 = new Vector3(vector2.x, 0f, vector2.z);
            float magnitude = vector3.magnitude;
            CharacterMotor characterMotor = ((!_body) ? null : _body.characterMotor);
            // The motor's grounded flag is used when there is one; otherwise a short ray from 0.3
            // above the root looks for ground. Display mode is never airborne.
            bool flag = !displayMode && (characterMotor ? (!characterMotor.isGrounded) : (!Physics.Raycast(base.transform.position + Vector3.up * 0.3f, Vector3.down, 0.75f, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore)));
            Airborne = flag;
            _moving = Damp(_moving, flag ? 0f : Mathf.Clamp01(magnitude / 6f), flag ? 20f : 8f, deltaTime);
            _sprint = Damp(_sprint, ((bool)_body && _body.isSprinting && magnitude > 1f) ? 1f : 0f, 6f, deltaTime);
            float num = Mathf.Max(1f, ((bool)_body ? _body.baseMoveSpeed : 7f) * Mathf.Lerp(1f, _body ? _body.sprintingSpeedMultiplier : 1.45f, _sprint));
            _cadence = Damp(_cadence, flag ? 0f : Mathf.Min(magnitude / num, 2.5f), flag ? 20f : 8f, deltaTime);
            _air = Damp(_air, flag ? 1f : 0f, flag ? 16f : 10f, deltaTime);
            // A landing pulse fires only after the air blend is past 0.4, so a brief hop doesn't
            // trigger a landing squash.
            if (_wasAirborne && !flag && _air > 0.4f)
            {
                _land = 1f;
            }
            _wasAirborne = flag;
            _land = Mathf.MoveTowards(_land, 0f, deltaTime / 0.4f);
            // Squared so the landing dip falls off quickly: at half remaining time the weight is
            // 0.25.
            float num2 = _land * _land;
            Vector3 vector4 = ((magnitude > 0.3f) ? (vector3 / magnitude) : Vector3.forward);
            Vector3 vector5 = (vector2 - _prevLocalVelocity) / deltaTime;
            _prevLocalVelocity = vector2;
            // The head lags opposite to acceleration, capped at 0.14. Below, a spring (stiffness
            // 150, damping 14) chases that target.
            Vector3 vector6 = Vector3.ClampMagnitude((-vector5) * 0.012f, 0.14f);
            _headVelocity += ((vector6 - _headOffset) * 150f - _headVelocity * 14f) * deltaTime;
            _headOffset += _headVelocity * deltaTime;
            _headOffset = Vector3.ClampMagnitude(_headOffset, 0.18f);
            _fireTimer -= deltaTime;
            _fire = Damp(_fire, (_fireTimer > 0f) ? 1f : 0f, 12f, deltaTime);
            _kick = Mathf.MoveTowards(_kick, 0f, deltaTime * 7f);
            _pulse = Mathf.MoveTowards(_pulse, 0f, deltaTime * 4f);
            float num3 = 0f;
            float num4 = 0f;
            if (_dialateTime >= 0f)
            {
                _dialateTime += deltaTime;
                float dialateTime = _dialateTime;
                // Dialate envelope: ease out over 0.3 s, hold until 0.55 s, then ease back over
                // 0.45 s, ending at DialateDuration (1 s).
                num4 = ((dialateTime < 0.3f) ? Smooth(dialateTime / 0.3f) : ((!(dialateTime < 0.55f)) ? Smooth(1f - (dialateTime - 0.55f) / 0.45f) : 1f));
                if (dialateTime > 0.15f && dialateTime < 0.55f)
                {
                    // A half-sine burst between 0.15 s and 0.55 s widens the ring circle.
                    num3 = Mathf.Sin((dialateTime - 0.15f) / 0.4f * 3.1415927f);
                }
                if (dialateTime >= 1f)
                {
                    _dialateTime = -1f;
                }
            }
            _circleAim = Damp(_circleAim, _aimingForcefeed ? 1f : 0f, 9f, deltaTime);
            _circle = Mathf.Max(num4, _circleAim);
            if (_circle > 0.001f)
            {
                _circleAngle += 220f * deltaTime;
            }
            _orbit = Damp(_orbit, _aimingForcefeed ? 1f : 0f, 8f, deltaTime);
            if (_aimingForcefeed)
            {
                _orbitTarget = float.NaN;
                _orbitAngle += 200f * deltaTime;
            }
            else if (!float.IsNaN(_orbitTarget) || _orbitAngle % 120f != 0f)
            {
                if (float.IsNaN(_orbitTarget))
                {
                    _orbitTarget = Mathf.Ceil(_orbitAngle / 120f) * 120f;
                }
                _orbitAngle = Mathf.MoveTowards(_orbitAngle, _orbitTarget, 200f * deltaTime);
                if (_orbitAngle >= _orbitTarget)
                {
                    // The wrap happens only after the target is reached; MoveTowards approaches
                    // from below.
                    _orbitAngle = _orbitTarget % 360f;
                    _orbitTarget = float.NaN;
                }
            }
            if (_tunnelActive)
            {
                _tunnelSpin = 900f;
            }
            else
            {
                _tunnelSpin = Mathf.MoveTowards(_tunnelSpin, 0f, 3000f * deltaTime);
            }
            _tunnelAngle += _tunnelSpin * deltaTime;
            // The tunnel pose stays while the spin is still winding down above 150 deg/s. It
            // blends in fast (rate 20) and out slower (rate 9).
            _tunnel = Damp(_tunnel, (_tunnelActive || _tunnelSpin > 150f) ? 1f : 0f, _tunnelActive ? 20f : 9f, deltaTime);
            float num5 = Mathf.Sin(time * 1.3f * 3.1415927f);
            if ((bool)visual)
            {
                visual.localPosition = new Vector3(0f, Mathf.Sin(time * 9f) * 0.012f * _moving - 0.09f * num2, 0f);
            }
            Vector3 vector7 = base.transform.InverseTransformDirection(_fireDir);
            // Fire direction is kept at least 0.2 forward, so rings never point back through the
            // body.
            if (vector7.z < 0.2f)
            {
                vector7 = new Vector3(vector7.x, vector7.y, 0.2f);
            }
            vector7.Normalize();
            float num6 = (0f - 0.025f) * _moving * (0.5f + 0.5f * Mathf.Cos(3f * _walkPhase));
            if ((bool)headGroup)
            {
                headGroup.localPosition = new Vector3(0f, num5 * 0.035f + 0.05f * _air - 0.05f * num2 + num6, 0f) - vector7 * (0.09f * _kick);
            }
            if ((bool)head)
            {
                head.localScale = _headRestScale * (1f + 0.18f * _pulse + 0.05f * _orbit * (0.5f + 0.5f * Mathf.Sin(time * 14f)));
                head.localPosition = _headRestPos + _headOffset + Jiggle(time, 23, 0.016f * (0.5f + _moving + _air));
            }
            _ringSpin += 25f * (1f + 2f * _moving + 6f * _orbit) * deltaTime;
            if (neckRings != null)
            {
                Vector3 vector8 = _headRestPos;
                for (int i = 0; i < neckRings.Length; i++)
                {
                    Vector3 vector9 = Jiggle(time, i, 0.012f * (0.3f + _moving + _air));
                    Vector3 vector10 = _neckRestPos[i] + vector9;
                    Quaternion quaternion = _neckRestRot[i] * Quaternion.AngleAxis(_ringSpin * ((i % 2 == 0) ? 1f : (-1f)), Vector3.up);
                    Vector3 localPosition = vector8 + vector7 * (0.32f + 0.13f * (float)i) + vector9 * 0.5f;
                    Quaternion quaternion2 = Quaternion.FromToRotation(Vector3.up, vector7) * Quaternion.AngleAxis(_ringSpin * 3f, Vector3.up);
                    neckRings[i].localPosition = Vector3.Lerp(vector10, localPosition, _fire);
                    neckRings[i].localRotation = Quaternion.Slerp(quaternion, quaternion2, _fire);
                }
            }
            StrideRate = Mathf.Lerp(1.7f, 3.1f, _sprint) * _cadence;
            _walkPhase += deltaTime * 3.1415927f * 2f * Mathf.Max(StrideRate, 0.0001f);
            for (int j = 0; j < _legRestPos.Length; j++)
            {
                if (!legs[j])
                {
                    continue;
                }
                Vector3 vector11 = _legRestPos[j];
                Vector3 lhs = new Vector3(vector11.x, 0f, vector11.z);
                lhs = ((lhs.sqrMagnitude > 0.0001f) ? lhs.normalized : Vector3.forward);
                Quaternion quaternion3 = Quaternion.AngleAxis(_orbitAngle, Vector3.up);
                Vector3 localPosition2 = quaternion3 * vector11;
                Vector3 vector12 = quaternion3 * lhs;
                Quaternion quaternion4 = Quaternion.AngleAxis(Mathf.Lerp(Mathf.Lerp(6f + num5 * 1.5f, Mathf.Lerp(2f, -10f, _sprint), _moving), _airSplay, _air) + -14f * num2, Vector3.Cross(-vector12, Vector3.up));
                // Legs are offset by 2π/3 (120 degrees), so the three legs step in turn.
                float num7 = _walkPhase + (float)j * 2.0943952f;
                float num8 = Mathf.Sin(num7);
                // Raising the sine to the power 0.55 flattens the swing near its extremes, so each
                // leg dwells at front and back.
                Quaternion quaternion5 = Quaternion.AngleAxis(Mathf.Sign(num8) * Mathf.Pow(Mathf.Abs(num8), 0.55f) * Mathf.Lerp(15f, 24f, _sprint) * _moving, Vector3.Cross(vector4, Vector3.up)) * quaternion4 * _legRestRot[j];
                float num9 = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(num7)), 0.8f) * Mathf.Lerp(0.17f, 0.26f, _sprint) * _moving;
                float num10 = 0f;
                if (TerrainFollow && !displayMode && (bool)_body && (bool)visual)
                {
                    // Terrain offset fades out while airborne or tunnelling.
                    float num11 = (1f - _air) * (1f - _tunnel);
                    if (num11 > 0.001f)
                    {
                        Vector3 vector13 = visual.TransformPoint(localPosition2 + quaternion5 * _legTip[j]);
                        // The ray starts 0.55 above the tip and reaches 1.1 down, so it covers
                        // ground up to 0.55 above or below. The offset is then clamped to ±0.45.
                        if (Physics.Raycast(vector13 + Vector3.up * 0.55f, Vector3.down, out var hitInfo, 1.1f, (int)LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                        {
                            num10 = Mathf.Clamp(hitInfo.point.y - vector13.y, -0.45f, 0.45f) * num11;
                        }
                    }
                }
                _legGround[j] = Damp(_legGround[j], num10, 14f, deltaTime);
                // The offset is a world-space height, turned into the visual's local space so
                // scaled or tilted models still lift vertically.
                localPosition2 += (visual ? visual.InverseTransformVector(Vector3.up * _legGround[j]) : (Vector3.up * _legGround[j]));
                localPosition2 += Vector3.up * (num9 + num5 * 0.01f);
                Vector3 localPosition3 = localPosition2;
                Vector3 vector14 = Quaternion.AngleAxis(_tunnelAngle, Vector3.up) * lhs;
                // Reads headGroup's position from this frame, which was already set above.
                Vector3 localPosition4 = _neckCenter + headGroupOffset() + vector14 * 0.22f;
                Quaternion localRotation = Quaternion.FromToRotation(Vector3.down, vector14);
                legs[j].localPosition = Vector3.Lerp(localPosition3, localPosition4, _tunnel);
                legs[j].localRotation = Quaternion.Slerp(quaternion5, localRotation, _tunnel);
                bool flag2 = Mathf.Cos(num7) > 0f;
                // A footstep plays on the lift-to-plant edge, only while grounded and walking, and
                // never in the tunnel or forcefeed poses.
                if (_legLifted[j] && !flag2 && (bool)_footsteps && _moving > 0.5f && !flag && _tunnel < 0.5f && _orbit < 0.5f)
                {
                    _footsteps.Step(j, LegTip(j));
                }
                _legLifted[j] = flag2;
            }
            if (legRings == null)
            {
                return;
            }
            Vector3 vector15 = new Vector3(0f, _headRestPos.y * 0.72f, 0.95f);
            for (int k = 0; k < legRings.Length; k++)
            {
                Transform transform = legRings[k];
                if ((bool)transform)
                {
                    Vector3 vector16 = Jiggle(time, k + 7, 0.015f * (0.3f + _moving + _air));
                    transform.localPosition = _legRingRestPos[k] + vector16;
                    transform.localRotation = _legRingRestRot[k] * Quaternion.AngleAxis(_ringSpin * ((k % 2 != 0) ? 1f : (-1f)), Vector3.up);
                    if (!(_circle <= 0.001f))
                    {
                        float num12 = (_circleAngle + (float)k * 120f) * 0.017453292f;
                        float num13 = 0.42f + 0.08f * num3 * num3;
                        Vector3 position = vector15 + new Vector3(Mathf.Cos(num12), Mathf.Sin(num12), 0f) * num13;
                        Quaternion b = Quaternion.FromToRotation(Vector3.up, Vector3.forward) * Quaternion.AngleAxis(_ringSpin * 4f, Vector3.up);
                        // World-space blend over the jiggled local pose, so the circle pose wins
                        // as _circle approaches 1.
                        transform.position = Vector3.Lerp(transform.position, base.transform.TransformPoint(position), _circle);
                        transform.rotation = Quaternion.Slerp(transform.rotation, base.transform.rotation * b, _circle);
                    }
                }
            }
        }
    }

    private Vector3 headGroupOffset()
    {
        if (!headGroup)
        {
            return Vector3.zero;
        }
        return headGroup.localPosition;
    }

    private static Vector3 Jiggle(float t, int seed, float amplitude)
    {
        return amplitude * new Vector3(Mathf.Sin(t * 7.3f + (float)seed * 1.7f), Mathf.Sin(t * 9.1f + (float)seed * 2.3f), Mathf.Sin(t * 8.2f + (float)seed * 0.9f));
    }
}
