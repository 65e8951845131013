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
public class RuneGlow : MonoBehaviour
{
    /// <summary>
    /// The base colour, scaled by the pulse intensity.
    /// </summary>
    private static readonly Color RuneColour = new(0.45f, 0.75f, 1f, 1f);
    private static readonly int EmissionColorId = Shader.PropertyToID("_EmissionColor");
    private static readonly int EmissiveColorId = Shader.PropertyToID("_EmissiveColor");

    /// <summary>
    /// One full pulse takes 7 s, swinging between 0.2 and 0.85 of RuneColour.
    /// </summary>
    private const float PeriodSeconds = 7f;
    private const float MaskedMin = 0.2f;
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

    private void Awake()
    {
        try
        {
            _renderer = GetComponentInChildren<Renderer>(true);
            if (_renderer == null) { enabled = false; return; }

            // sharedMaterial read only - Renderer.material would instance it and keep a stray copy around
            Material material = _renderer.sharedMaterial;
            if (material == null) { enabled = false; return; }

            // _EmissionColor is preferred and _EmissiveColor is the fallback; with neither, there
            // is nothing to drive.
            if (material.HasProperty(EmissionColorId)) _propId = EmissionColorId;
            else if (material.HasProperty(EmissiveColorId)) _propId = EmissiveColorId;
            else { enabled = false; return; }

            if (!(material.HasProperty("_EmissionMap") && material.GetTexture("_EmissionMap") != null))
            {
                // write black explicitly, since skipping the write would leave whatever emission the material happens to have set
                MaterialPropertyBlock clear = new();
                _renderer.GetPropertyBlock(clear);
                clear.SetColor(_propId, Color.black);
                _renderer.SetPropertyBlock(clear);
                Plugin.Log.LogInfo("AwayFromHome: no emissive mask on the Keeper Stone, so the rune pulse is off - an unmasked glow would light the whole model instead of the runes.");
                enabled = false;
                return;
            }

            // The keyword is set on the shared material, so every renderer using that material
            // gets it.
            material.EnableKeyword("_EMISSION");
            _minIntensity = MaskedMin;
            _maxIntensity = MaskedMax;

            _block = new MaterialPropertyBlock();

            // position-derived so nearby stones don't pulse in step
            Vector3 p = transform.position;
            // Example: a stone at x = 10, z = 20 gives 3.7 + 12.2 = 15.9, and 15.9 % 7 = 1.9 s of
            // offset.
            _phase = Mathf.Abs(p.x * 0.37f + p.z * 0.61f) % PeriodSeconds;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"AwayFromHome: rune glow setup failed (non-fatal, the stone just will not pulse). Reason: {ex}");
            enabled = false;
        }
    }

    private void Update()
    {
        // _block is only created when Awake completes, so this also covers every early exit.
        if (_renderer == null || _block is null) return;

        try
        {
            // w eases from 0 to 1 and back once per period, and Lerp maps it into the 0.2 to 0.85
            // range.
            float w = (Mathf.Sin((Time.time + _phase) * (2f * Mathf.PI / PeriodSeconds)) + 1f) * 0.5f;
            float intensity = Mathf.Lerp(_minIntensity, _maxIntensity, w);
            // Reading the block first keeps any other properties already set on the renderer.
            _renderer.GetPropertyBlock(_block);
            _block.SetColor(_propId, RuneColour * intensity);
            _renderer.SetPropertyBlock(_block);
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"AwayFromHome: rune glow update failed (non-fatal, disabling it). Reason: {ex}");
            enabled = false;
        }
    }
}
