namespace Perimetro.Gameplay
{
    /// <summary>
    /// The codes GameState.Status adds to UpgradeTree.State once the tree allows a node: 0 when it
    /// can be bought now, 3 when the coins do not reach its price. They share the numbering of
    /// UI.UpgradeStatus (1 owned, 2 prerequisite missing, 4 excluded come from the tree).
    /// </summary>
    public enum UpgradeState
    {
        Available = 0,
        Locked = 3,
    }
}
