namespace MarineLib
{
    /// <summary>
    /// Layout of swath data.
    /// </summary>
    public enum SwathOrder
    {
        /// <summary>
        /// Range cells of each sector lie together: index sector * RangeCells + rangeCell.
        /// </summary>
        RangeSector,
        /// <summary>
        /// Sectors of each range cell lie together: index rangeCell * Sectors + sector.
        /// </summary>
        SectorRange,
        /// <summary>
        /// One radial line (sector) after another, as a .img scan stores it: the RangeSector
        /// layout.
        /// </summary>
        Radial = RangeSector
    }
}
