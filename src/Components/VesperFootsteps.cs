using RoR2;
using UnityEngine;
using VesperMod.Assets;

namespace VesperMod.Components
{
    /// <summary>
    /// The Vesper's light, deliberate foot-fall.
    ///
    /// Called once per foot plant; one footstep sound plays for every
    /// <see cref="PlantsPerSound"/> plants, on the body's own emitter, with the surface
    /// material switch taken from a raycast under the foot.
    /// </summary>
    public class VesperFootsteps : MonoBehaviour
    {
        internal const int PlantsPerSound = 2;

        private CharacterBody _body;
        // One footfall per PAIR of foot plants.
        private int _plants;

        /// <summary>
        /// Plays the footfall for one foot plant.
        /// </summary>
        internal void Step(int leg, Vector3 footPosition)
        {
            if (!_body || !VesperConfig.FootstepSounds.Value)
            {
                return;
            }
            // The post-increment makes the first plant sound, followed by every second plant after
            // it: 0, 2, 4.
            if (_plants++ % PlantsPerSound != 0)
            {
                return;
            }
            // Probe at the foot's own position.
            if (Physics.Raycast(footPosition + Vector3.up * 1.5f, Vector3.down, out var hit, 4f,
                    LayerIndex.world.mask | LayerIndex.water.mask,
                    QueryTriggerInteraction.Collide))
            {
                var surface = SurfaceDefProvider.GetObjectSurfaceDef(hit.collider, hit.point);
                // Without a surface the switch is left unchanged, so the last material heard is
                // kept.
                if (surface && !string.IsNullOrEmpty(surface.materialSwitchString))
                {
                    // The cue resolves the material switch on this body's own emitter.
                    AkSoundEngine.SetSwitch("material", surface.materialSwitchString, _body.gameObject);
                }
            }
            var playingId = Util.PlaySound(VesperSounds.Footstep, _body.gameObject);
            Stepped?.Invoke(_body, leg, playingId);
        }

        /// <summary>Fires after each footfall sound, with its playing id.</summary>
        internal static event System.Action<CharacterBody, int, uint> Stepped;

        private void Awake()
        {
            // The parent body is looked up first. Start falls back to the model's body pointer
            // when the model isn't parented under the body.
            _body = GetComponentInParent<CharacterBody>();
        }

        private void Start()
        {
            // Fall back to the model's own CharacterModel.body pointer.
            if (!_body)
            {
                _body = GetComponent<CharacterModel>()?.body;
            }
        }
    }
}
