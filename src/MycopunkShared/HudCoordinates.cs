using UnityEngine;

namespace MycopunkShared;

// The camera that screen points go through for a canvas.
internal static class HudCoordinates
{
    // An overlay canvas needs no camera; others use their own camera, else the main one.
    public static Camera CameraFor(Canvas canvas) =>
        canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
}
