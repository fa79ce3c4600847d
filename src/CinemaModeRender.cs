/*
 * While cinema mode is wanted, overrides the main render texture's original width and height
 * fields with the screen size and sets the active post-processing volume's weight to zero. When it
 * is not wanted, or no render texture exists, it writes back the values it saved. Apply is meant
 * to be called repeatedly. On each call it notices a replaced buffer, a size the game changed, or
 * a swapped volume, and re-reads the game's values before overriding again.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace REPOCinema;

internal static class CinemaModeRender
{
    /// <summary>
    /// Harmony field references read and write the size fields directly, so the override and its
    /// restore need no patching.
    /// </summary>
    private static readonly AccessTools.FieldRef<RenderTextureMain, float> WidthRef =
        AccessTools.FieldRefAccess<RenderTextureMain, float>("textureWidthOriginal");

    private static readonly AccessTools.FieldRef<RenderTextureMain, float> HeightRef =
        AccessTools.FieldRefAccess<RenderTextureMain, float>("textureHeightOriginal");

    public const float WatchDistance = 25f;

    private static RenderTextureMain _owner;
    private static float _gameWidth;
    private static float _gameHeight;
    private static float _appliedWidth;
    private static float _appliedHeight;

    private static PostProcessVolume _volume;
    private static float _gameWeight;

    public static bool Active => _owner != null;

    public static void Apply(bool want)
    {
        RenderTextureMain main = RenderTextureMain.instance;

        // The old owner is not restored, so the next wanted call captures the new buffer's own
        // values.
        if (_owner != null && _owner != main)
            _owner = null; // the game recreated the buffer
        if (!want || main == null)
        {
            if (_owner != null)
            {
                WidthRef(_owner) = _gameWidth;
                HeightRef(_owner) = _gameHeight;
                _owner = null;
                REPOCinemaPlugin.Log.LogInfo(
                    $"Cinema mode off: render size back to {_gameWidth}x{_gameHeight}.");
            }
            RestoreVolume();
            return;
        }

        float w = Screen.width, h = Screen.height;
        if (_owner == null)
        {
            _owner = main;
            _gameWidth = WidthRef(main);
            _gameHeight = HeightRef(main);
            REPOCinemaPlugin.Log.LogInfo(
                $"Cinema mode on: render size {_gameWidth}x{_gameHeight} -> {w}x{h}, post-processing off.");
        }
        else if (WidthRef(main) != _appliedWidth || HeightRef(main) != _appliedHeight)
        {
            // The game changed the size under us (resolution change): re-anchor
            // its values so unzooming restores the current ones, not stale ones.
            _gameWidth = WidthRef(main);
            _gameHeight = HeightRef(main);
        }

        // Recording the written size lets the next call tell its own write from a game change: if
        // the game sets 1280 while 1920 was applied, the game's values are re-read.
        WidthRef(main) = _appliedWidth = w;
        HeightRef(main) = _appliedHeight = h;

        PostProcessVolume vol = PostProcessing.Instance ? PostProcessing.Instance.volume : null;
        if (vol != _volume)
        {
            // Game swapped the volume (level change): restore the old one's
            // weight and remember the new one's before silencing it.
            RestoreVolume();
            _volume = vol;
            // The weight is captured before zeroing, so a restore returns the game's weight rather
            // than zero.
            if (vol != null) _gameWeight = vol.weight;
        }
        if (vol != null) vol.weight = 0f;
    }

    private static void RestoreVolume()
    {
        if (_volume != null) _volume.weight = _gameWeight;
        _volume = null;
    }
}
