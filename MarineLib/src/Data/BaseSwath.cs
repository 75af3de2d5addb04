/*
 * Gives a swath a flat sample array plus its range-cell and sector counts.
 */
namespace MarineLib.Data
{
    public abstract class BaseSwath<T>
    {
        public int RangeCells { get; set; }
        public int Sectors { get; set; }
        public T[] Data { get; set; }
    }
}
