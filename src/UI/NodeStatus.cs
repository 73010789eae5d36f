namespace Perimetro.UI
{
    /// <summary>
    /// How the tree view reads the same int codes as UpgradeStatus, compared through (int).
    /// Locked is what a node counts as when there is no game state to ask; it takes the owned
    /// code, so its edge mark gets the neutral colour.
    /// </summary>
    public enum NodeStatus
    {
        Free = 0,          // can be bought now
        Locked = 1,
        Prereq = 2,        // a prerequisite is missing
        Ready = 3,         // reachable, but the coins do not reach the price
        Unavailable = 4,   // excluded by its counterpart
    }
}
