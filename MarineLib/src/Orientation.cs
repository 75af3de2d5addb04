namespace MarineLib
{
    /// <summary>
    /// Which way up a head is mounted, as seen from the sign of gravity on its vertical axis.
    /// </summary>
    public enum Orientation
    {
        BottomUp,
        TopUp
    }
}
