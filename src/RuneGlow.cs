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

/// <summary>
/// Gives the Keeper Stone a slow, living pulse on its rune lines.
/// </summary>
/// <remarks>
/// The pulse is written to the material's emission colour through a property block, and
/// only where the material carries an emission map to confine it to the runes.
/// </remarks>
[DisallowMultipleComponent]
public class RuneGlow : MonoBehaviour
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

    /// <summary>
    /// Pulse range used when the material has an emission mask.
    /// </summary>
    private const float MaskedMin = 0.2f;

    private void Awake()
    {
        try
        {
            // Inactive children are searched too.
            _renderer = GetComponentInChildren<Renderer>(true);
            if (_renderer == null) { enabled = false; return; }

            // The keyword below goes on this shared material, so every renderer using it gets
            // _EMISSION. The colour goes through a property block and stays per renderer.
            // sharedMaterial read only - Renderer.material would instance it and keep a stray copy around
            Material material = _renderer.sharedMaterial;
            if (material == null) { enabled = false; return; }

            // _EmissionColor is the standard name; some shaders use _EmissiveColor, so look
            // for both rather than guessing.
            // _EmissionColor is preferred and _EmissiveColor is the fallback; with neither, there
            // is nothing to drive.
            if (material.HasProperty(EmissionColorId)) _propId = EmissionColorId;
            else if (material.HasProperty(EmissiveColorId)) _propId = EmissiveColorId;
            else { enabled = false; return; }

            bool masked = material.HasProperty("_EmissionMap") && material.GetTexture("_EmissionMap") != null;
            if (!masked)
            {
                // Without a mask the glow would light the whole model, not just the runes,
                // so the emission is zeroed and the pulse stays off.
                // write black explicitly, since skipping the write would leave whatever emission the material happens to have set
                MaterialPropertyBlock blackBlock = new MaterialPropertyBlock();
                // Read first so other entries already in the block are kept.
                _renderer.GetPropertyBlock(blackBlock);
                blackBlock.SetColor(_propId, Color.black);
                _renderer.SetPropertyBlock(blackBlock);
                Plugin.Log.LogInfo("AwayFromHome: no emissive mask on the Keeper Stone, so the " +
                                   "rune pulse is off - an unmasked glow would light the whole model " +
                                   "instead of the runes.");
                enabled = false;
                return;
            }
            // Standard-style shaders render emission only with this keyword on.
            // The keyword is set on the shared material, so every renderer using that material
            // gets it.
            material.EnableKeyword("_EMISSION");
            _minIntensity = MaskedMin;
            _maxIntensity = MaskedMax;

            _block = new MaterialPropertyBlock();

            // Derived from position rather than Random.value so the same stone breathes the
            // same way after a restart, while neighbouring stones stay out of step.
            // position-derived so nearby stones don't pulse in step
            Vector3 p = transform.position;
            // Example: a stone at x=10, z=20 gives 3.7+12.2=15.9, which leaves 1.9 s after %
            // 7. Abs keeps negative coordinates in [0, 7).
            // Example: a stone at x = 10, z = 20 gives 3.7 + 12.2 = 15.9, and 15.9 % 7 = 1.9 s of
            // offset.
            _phase = Mathf.Abs(p.x * 0.37f + p.z * 0.61f) % PeriodSeconds;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("AwayFromHome: rune glow setup failed (non-fatal, the stone just will not " +
                                "pulse). Reason: " + ex);
            enabled = false;
        }
    }

    private void Update()
    {
        // _block stays null when Awake bailed out, so nothing is written.
        // _block is only created when Awake completes, so this also covers every early exit.
        if (_renderer == null || _block == null) return;
        try
        {
            // Wave runs 0 to 1 over 7 s. At time plus phase 1.75 it is 1, giving intensity
            // 0.85. At 5.25 it is 0, giving 0.2.
            // wave eases from 0 to 1 and back once per period, and Lerp maps it into the 0.2 to 0.85
            // range.
            float wave = (Mathf.Sin((Time.time + _phase) * (2f * Mathf.PI / PeriodSeconds)) + 1f) * 0.5f;
            float intensity = Mathf.Lerp(_minIntensity, _maxIntensity, wave);

            // Read-modify-write rather than SetColor from scratch, so anything else that
            // writes to this block is left standing.
            // Reading the block first keeps any other properties already set on the renderer.
            _renderer.GetPropertyBlock(_block);
            // Alpha is scaled too: at 0.85 the colour is (0.38, 0.64, 0.85, 0.85).
            _block.SetColor(_propId, RuneColour * intensity);
            _renderer.SetPropertyBlock(_block);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError("AwayFromHome: rune glow update failed (non-fatal, disabling it). " +
                                "Reason: " + ex);
            enabled = false;
        }
    }

    /// <summary>
    /// Static, so these are set before any Awake reads them, whatever their place in the file.
    /// </summary>
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
}
