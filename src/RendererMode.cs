namespace MycopunkHealthNumbers;

// Which renderer draws the own-HUD line.
public enum RendererMode
{
    /// <summary>
    /// Drawn by the game's own UI.
    /// </summary>
    Game,
    OnGUI
}
