namespace Perimetro.UI
{
    /// <summary>
    /// Names for the int codes of UpgradeTree.State and GameState.Status, which the shop switches
    /// on. Plain ints rather than an enum, so a status compares without a cast.
    /// </summary>
    public static class UpgradeStatus
    {
        public const int Available = 0;   // can be bought now
        public const int Owned = 1;
        public const int Blocked = 2;     // a prerequisite is missing
        public const int NoCoins = 3;     // allowed, but the coins do not reach the price
        public const int Excluded = 4;    // its counterpart in a fork is owned
    }
}
