/*
 * Attaches a pulsing rune glow to a Keeper Stone renderer. Awake finds the first child renderer
 * and an emission colour property. It disables the component whenever the renderer, the material,
 * the property or the emission mask is missing, or when setup throws. Update then writes a
 * sine-eased colour into the shared MaterialPropertyBlock every frame, and any error there also
 * disables the component.
 */
using System;
using UnityEngine;

namespace AwayFromHome;

// a slow, dim blue pulse on the Keeper Stone, written through a per-instance MaterialPropertyBlock so other Stones are not lit along with it. Without an
// _EmissionMap mask the pulse is turned off rather than light the stone up all over.

[DisallowMultipleComponent]
public partial class RuneGlow : MonoBehaviour
{
    /// <summary>
    /// The base colour, scaled by the pulse intensity.
    /// Bright end of the pulse: blue.
    /// </summary>
    private static readonly Color RuneColour = new(0.45f, 0.75f, 1f, 1f);
    private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");

    /// <summary>
    /// One full pulse takes 7 s, swinging between 0.2 and 0.85 of RuneColour.
    /// </summary>
    /// <summary>One full breath, in seconds. Slow on purpose: it should read as alive, not as an alarm.</summary>
    private const float PeriodSeconds = 7f;
    private const float MaskedMax = 0.85f;

    private Renderer _renderer;
    private MaterialPropertyBlock _block;
    /// <summary>
    /// Stays -1 until Awake finds a usable colour property.
    /// </summary>
    private int _propId = -1;
    private float _phase;

    private float _minIntensity = MaskedMin;
    private float _maxIntensity = MaskedMax;

}
