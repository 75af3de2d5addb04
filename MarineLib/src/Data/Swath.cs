#region
using System;

#endregion

namespace MarineLib.Data
{
    /// <summary>
    /// A collection of sector scans or range-cells.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class Swath<T> : BaseSwath<T>
    {
        /// <summary>
        /// Creates a new Swath object.
        /// </summary>
        /// <param name="rangeCells"></param>
        /// <param name="sectors"></param>
        public Swath(int rangeCells, int sectors)
        {
            // Data always holds rangeCells * sectors entries, each starting at default(T).
            RangeCells = rangeCells;
            Sectors = sectors;
            Data = new T[rangeCells * sectors];
        }
        /// <summary>
        /// Creates a new Swath object.
        /// </summary>
        /// <param name="rangeCells"></param>
        /// <param name="sectors"></param>
        /// <param name="arc"></param>
        public Swath(int rangeCells, int sectors, double arc)
            : this(rangeCells, sectors)
        {
            Arc = arc;
        }
        /// <summary>
        /// Creates a new Swath object.
        /// </summary>
        /// <param name="rangeCells"></param>
        /// <param name="sectors"></param>
        /// <param name="arc"></param>
        /// <param name="range"></param>
        public Swath(int rangeCells, int sectors, double arc, double range)
            : this(rangeCells, sectors, arc)
        {
            // A plain number is wrapped in a Distance.
            Range = new Distance(range);
        }
        /// <summary>
        /// Creates a new Swath object.
        /// </summary>
        /// <param name="rangeCells"></param>
        /// <param name="sectors"></param>
        /// <param name="arc"></param>
        /// <param name="range"></param>
        public Swath(int rangeCells, int sectors, double arc, Distance range)
            : this(rangeCells, sectors, arc)
        {
            Range = range;
        }
        /// <summary>
        /// Angular arc represented by the swath (in radians, CCW).
        /// </summary>
        public double Arc { get; set; }
        /// <summary>
        /// Offset angle starting at current sector and rotating counter-clockwise (usually start mechanical angle)
        /// </summary>
        public double OffsetAngle { get; set; }
        /// <summary>
        /// The range of the swath (default 100).
        /// </summary>
        public Distance Range { get; set; } = new Distance(100);
        /// <summary>
        /// The order of the swath (default Range then Sector).
        /// </summary>
        public SwathOrder SwathOrder { get; set; } = SwathOrder.RangeSector;


        /// <summary>
        /// Returns true only when all six layout values match. The contents of Data are not
        /// compared.
        /// </summary>
        public static bool CompareParameters(Swath<T> swath1, Swath<T> swath2)
        {
            bool retVal = true;

            if (swath1.Arc != swath2.Arc)
                retVal = false;
            if (swath1.OffsetAngle != swath2.OffsetAngle)
                retVal = false;
            if (swath1.SwathOrder != swath2.SwathOrder)
                retVal = false;
            if (swath1.Range != swath2.Range)
                retVal = false;
            if (swath1.RangeCells != swath2.RangeCells)
                retVal = false;
            if (swath1.Sectors != swath2.Sectors)
                retVal = false;

            return retVal;
        }
        /// <summary>
        /// Set data point using range cell and sector values.
        /// </summary>
        /// <param name="sector"></param>
        /// <param name="rangeCell"></param>
        /// <param name="value"></param>
        public void SetData(int sector, int rangeCell, T value)
        {
            // In RangeSector order each sector's range cells are contiguous; otherwise each range
            // cell's sectors are. For example, with 476 cells and 120 sectors, sector 2 cell 10 is
            // index 962 in RangeSector order and 1202 otherwise.
            if (SwathOrder == SwathOrder.RangeSector)
                Data[sector * RangeCells + rangeCell] = value;
            else
                Data[rangeCell * Sectors + sector] = value;
        }
        /// <summary>
        /// Set data point using SwathPoint structure.
        /// </summary>
        /// <param name="point"></param>
        /// <param name="value"></param>
        public void SetData(SwathPoint point, T value)
        {
            // Uses the same index mapping as SetData(int, int, T).
            if (SwathOrder == SwathOrder.RangeSector)
                Data[point.Sector * RangeCells + point.RangeCell] = value;
            else
                Data[point.RangeCell * Sectors + point.Sector] = value;
        }
        /// <summary>
        /// Gets data value as T (based on input sector, rangeCell).
        /// </summary>
        /// <param name="sector"></param>
        /// <param name="rangeCell"></param>
        /// <returns></returns>
        public T GetData(int sector, int rangeCell)
        {
            // Only the flat index is bounds-checked, so an out-of-range sector or cell that still
            // fits inside Data reads another entry without throwing.
            if (SwathOrder == SwathOrder.RangeSector)
                return Data[sector * RangeCells + rangeCell];

            return Data[rangeCell * Sectors + sector];
        }
    }
}
