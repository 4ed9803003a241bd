namespace MycopunkHealthNumbers;

// How the own-HUD line is anchored.
public enum AnchorMode
{
    /// <summary>
    /// Follows the game's health bar.
    /// </summary>
    HealthBar,
    Screen
}
