using UnityEngine;

namespace MycopunkShared;

// What the game's HUD shows at the moment.
internal static class HudVisibility
{
    // True while the game's run-results screen shows.
    public static bool ResultsOpen() => Object.FindObjectsByType<RunResultsScreen>(FindObjectsInactive.Exclude).Length > 0;
}
