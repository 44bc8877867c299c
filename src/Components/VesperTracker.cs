/*
 * Picks the living enemy hurt box closest in angle to the aim and shows an indicator on it.
 * FixedUpdate reruns Search updateFrequency times per second and points the indicator at the
 * result. GetTrackingTarget hands out the same cached target.
 */
using System.Linq;
using RoR2;
using UnityEngine;

namespace VesperMod.Components;

[RequireComponent(typeof(CharacterBody))]
public class VesperTracker : MonoBehaviour
{
    public float maxDistance = 100f;

    public float maxAngle = 30f;

    public float updateFrequency = 10f;

    /// <summary>
    /// Must be set before Awake, or that instance gets no indicator.
    /// </summary>
    internal static GameObject IndicatorPrefab;

    private CharacterBody _body;

    private InputBankTest _inputBank;

    private TeamComponent _team;

    private readonly BullseyeSearch _search = new BullseyeSearch();

    private HurtBox _target;

    private Indicator _indicator;

    private float _stopwatch;

    private void Awake()
    {
        if (IndicatorPrefab)
        {
            _indicator = new Indicator(gameObject, IndicatorPrefab);
        }
    }

    private void Start()
    {
        _body = GetComponent<CharacterBody>();
        _inputBank = GetComponent<InputBankTest>();
        _team = GetComponent<TeamComponent>();
    }

    private void OnEnable()
    {
        if (_indicator != null)
        {
            _indicator.active = true;
        }
    }

    private void OnDisable()
    {
        if (_indicator != null)
        {
            _indicator.active = false;
        }
    }

    public HurtBox GetTrackingTarget()
    {
        return _target;
    }

    private void FixedUpdate()
    {
        _stopwatch += Time.fixedDeltaTime;
        // Example: at 10 per second a search runs after 0.1 s of fixed time; the stopwatch resets
        // to 0 rather than keeping leftover time.
        if (_stopwatch >= 1f / updateFrequency)
        {
            _stopwatch = 0f;
            Search();
            if (_indicator != null)
            {
                _indicator.targetTransform = _target ? _target.transform : null;
            }
        }
    }

    public void Search()
    {
        // Without aim input or a team there is nothing to search from, so the target is cleared.
        if (!_inputBank || !_team)
        {
            _target = null;
            return;
        }
        _search.teamMaskFilter = TeamMask.GetEnemyTeams(_team.teamIndex);
        _search.filterByLoS = true;
        _search.filterByDistinctEntity = true;
        _search.searchOrigin = _inputBank.aimOrigin;
        _search.searchDirection = _inputBank.aimDirection;
        _search.sortMode = BullseyeSearch.SortMode.Angle;
        _search.maxDistanceFilter = maxDistance;
        _search.maxAngleFilter = maxAngle;
        _search.RefreshCandidates();
        // Removes this character so it cannot target itself.
        _search.FilterOutGameObject(gameObject);
        // Results come sorted by angle, so the first living one is nearest the aim; null if there
        // is none.
        _target = _search.GetResults().FirstOrDefault(h => h && h.healthComponent && h.healthComponent.alive);
    }
}
