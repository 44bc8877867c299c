/*
 * Makes sure the sound banks are loaded as soon as this component wakes.
 */
using UnityEngine;
using VesperMod.Assets;

namespace VesperMod.Components;

public class VesperSoundbankLoader : MonoBehaviour
{
    private void Awake()
    {
        VesperSounds.EnsureBanks();
    }
}
