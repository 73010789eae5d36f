namespace Perimetro.Gameplay
{
    /// <summary>
    /// Branches of the upgrade tree. UpgradeTreeView indexes BranchKeys by (int)Branch, so the
    /// values run from zero without gaps.
    /// </summary>
    public enum Branch
    {
        Core = 0,
        Cannon = 1,
        Laser = 2,
        Shield = 3,
        Collector = 4,
        Mortar = 5,
        Slower = 6,
    }
}
