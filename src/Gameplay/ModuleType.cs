namespace Perimetro.Gameplay
{
    /// <summary>
    /// The six module kinds. Arrays across the game are indexed by (int)ModuleType, and Economy
    /// loops over Enum.GetValues, so the values run from zero without gaps.
    /// </summary>
    public enum ModuleType
    {
        Cannon = 0,
        Shield = 1,
        Collector = 2,
        Laser = 3,
        Mortar = 4,
        Slower = 5,
    }
}
