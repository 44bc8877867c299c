using System.Reflection;
using RoR2;
using UnityEngine;
using VesperMod.Assets;

namespace VesperMod.Components
{
    // Recolours a model that has no CharacterBody above it (a display model): every LateUpdate each renderer's
    // default material is swapped for its menu variant from VesperAssets, and the model is told to refresh
    // its materials when anything changed.
    public class VesperMenuLook : MonoBehaviour
    {
        static readonly FieldInfo MaterialsDirty = typeof(CharacterModel).GetField("materialsDirty", BindingFlags.Instance | BindingFlags.NonPublic);
        // CharacterModel.materialsDirty makes the model re-apply its renderer materials; it is private, so it is set by name

        CharacterModel _model;

        // enabled AND still attached to a live model
        internal bool Active => enabled && _model;

        void Start()
        {
            _model = GetComponent<CharacterModel>();
            // Disabling here means LateUpdate never runs without a model, and models under a body
            // keep their own materials.
            if (!_model || GetComponentInParent<CharacterBody>()) enabled = false;   // only models without a body are recoloured
        }

        void LateUpdate()
        {
            // baseRendererInfos is an array of structs, so writing through the index changes the
            // model's own entries rather than copies.
            var infos = _model.baseRendererInfos;
            bool any = false;
            for (int i = 0; i < infos.Length; i++)
            {
                var variant = VesperAssets.MenuVariant(infos[i].defaultMaterial);
                if (!variant) continue;   // no menu variant for this material
                infos[i].defaultMaterial = variant;
                // The renderer is set directly as well, so the change shows even before the model
                // re-applies its materials.
                if (infos[i].renderer) infos[i].renderer.sharedMaterial = variant;
                any = true;
            }
            // The null-conditional covers the case where the private field is not found by name;
            // the recolour then relies on the direct renderer assignment.
            if (any) MaterialsDirty?.SetValue(_model, true);   // have the model re-apply its materials
        }
    }
}
