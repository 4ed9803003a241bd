/*
 * Finds the local player's HUD health bar and turns its corners into an IMGUI-style screen
 * rectangle each frame. The bar's RectTransform and its enclosing Canvas are looked up and cached
 * per player object. They are looked up again only when a different player is passed, or when a
 * bar found earlier has since been destroyed. The rectangle starts from the bar's local rect and
 * goes through a matrix that drops the bar's own X scale. It is used directly for overlay canvases
 * and projected through the canvas camera otherwise, then flipped to a top-left origin.
 */
using UnityEngine;

namespace MycopunkHealthNumbers;

/// <summary>
/// Finds the screen rect of the local player's HUD health bar from the bar's RectTransform and
/// its canvas. Screen space is IMGUI-style: top-left origin, y down.
/// </summary>
internal sealed class HealthBarLocator
{
    /// <summary>
    /// NotFound lets the caller fall back to a fixed position. Hidden means the bar exists but is
    /// inactive or disabled, or a corner projects behind the camera.
    /// </summary>
    public enum Result { NotFound, Hidden, Found }

    /// <summary>
    /// Reused buffer for the four world-space corners, so a call allocates no array.
    /// </summary>
    readonly Vector3[] _corners = new Vector3[4];
    Pigeon.Movement.Player _player;
    RectTransform _bar;
    Canvas _canvas;
    bool _found;

    public Result TryGetScreenRect(Pigeon.Movement.Player player, out Rect screenRect)
    {
        screenRect = default;
        // The lookup runs again when the player changes, or when the bar and canvas were found
        // before but Unity has destroyed one of them. A failed lookup for the same player is not
        // retried, so its log line appears once.
        bool resolve = !ReferenceEquals(player, _player) ||
                       (_found && (_bar == null || _canvas == null));
        if (resolve)
        {
            _found = false;
            _player = player;
            _bar = null;
            _canvas = null;
            // The extra != null uses Unity's overloaded equality, which rejects destroyed
            // components that the type test alone would accept.
            if (player.healthbar is Component component && component != null)
            {
                // If the health bar's transform is not a RectTransform, _bar stays null and the
                // result is NotFound.
                _bar = component.transform as RectTransform;
                if (_bar != null)
                    _canvas = _bar.GetComponentInParent<Canvas>(true);
            }
            _found = _canvas != null;
            if (_found)
                Plugin.Log.LogInfo($"Health bar: {_bar.name}, canvas {_canvas.rootCanvas.name} ({_canvas.rootCanvas.renderMode}), rect {_bar.rect}");
            else
                Plugin.Log.LogInfo("Health bar not found for the local player; using the Screen position.");
        }
        if (_bar == null || _canvas == null) return Result.NotFound;
        if (!_bar.gameObject.activeInHierarchy || !_canvas.isActiveAndEnabled) return Result.Hidden;

        // Project through the camera for canvases that are not screen-space overlay.
        Canvas root = _canvas.rootCanvas;
        Camera camera = null;
        if (root.renderMode != RenderMode.ScreenSpaceOverlay)
        {
            camera = MycopunkShared.HudCoordinates.CameraFor(root);
            // A non-overlay canvas without a camera cannot be projected, so it is reported like a
            // missing bar and the caller falls back.
            if (camera == null) return Result.NotFound;
        }

        // Bar-local -> world, with the bar's own X scale left out.
        var parent = _bar.parent;
        Vector3 localScale = _bar.localScale;
        // The parent-relative matrix is rebuilt with X scale 1, so the rect keeps its full width.
        // For example, with localScale.x = 0.4 and a 200-unit rect, the width stays 200 units
        // (times the parent scale) instead of 80.
        Matrix4x4 localToParent = Matrix4x4.TRS(
            _bar.localPosition, _bar.localRotation, new Vector3(1f, localScale.y, localScale.z));
        Matrix4x4 localToWorld = parent != null ? parent.localToWorldMatrix * localToParent : localToParent;
        Rect rect = _bar.rect;
        _corners[0] = localToWorld.MultiplyPoint3x4(new Vector3(rect.xMin, rect.yMin, 0f));
        _corners[1] = localToWorld.MultiplyPoint3x4(new Vector3(rect.xMin, rect.yMax, 0f));
        _corners[2] = localToWorld.MultiplyPoint3x4(new Vector3(rect.xMax, rect.yMax, 0f));
        _corners[3] = localToWorld.MultiplyPoint3x4(new Vector3(rect.xMax, rect.yMin, 0f));

        // The axis-aligned bounds of the four projected corners cover the whole bar even when it
        // is rotated.
        float minX = float.MaxValue, maxX = float.MinValue, minY = float.MaxValue, maxY = float.MinValue;
        for (int i = 0; i < 4; i++)
        {
            Vector3 point = camera == null ? _corners[i] : camera.WorldToScreenPoint(_corners[i]);
            // A negative depth means the corner is behind a perspective camera, so the whole rect
            // is treated as hidden.
            if (camera != null && point.z < 0f) return Result.Hidden; // behind the camera
            minX = Mathf.Min(minX, point.x);
            maxX = Mathf.Max(maxX, point.x);
            minY = Mathf.Min(minY, point.y);
            maxY = Mathf.Max(maxY, point.y);
        }

        // Canvas pixels have a bottom-left origin; IMGUI uses top-left.
        screenRect = Rect.MinMaxRect(minX, Screen.height - maxY, maxX, Screen.height - minY);
        return Result.Found;
    }
}
