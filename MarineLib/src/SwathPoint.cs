namespace MarineLib
{
    /// <summary>
    /// A cell of a swath, by sector and range cell.
    /// </summary>
    public class SwathPoint
    {
        public int Sector { get; set; }
        public int RangeCell { get; set; }

        public SwathPoint()
        {
        }

        public SwathPoint(int sector, int rangeCell)
        {
            Sector = sector;
            RangeCell = rangeCell;
        }

        public SwathPoint(SwathPoint point)
            : this(point.Sector, point.RangeCell)
        {
        }
    }
}
