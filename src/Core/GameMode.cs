namespace Perimetro.Core
{
    /// <summary>
    /// The two ways to play. GameModes stores the mode as a PlayerPrefs int, 1 for Endless, and
    /// RunSave keeps one save per mode.
    /// </summary>
    public enum GameMode
    {
        Campaign = 0,
        Endless = 1,
    }
}
