/*
 * Holds a 2D grid of 16-bit samples by sector and range cell. SetData and GetData read and write
 * it according to SwathOrder, while its two filters index Data range-major. Swath3DUInt16 produces
 * instances of it. SwathUInt16Averaging keeps a running mean over the latest swaths without
 * copying them.
 */
using System;
using System.Collections.Generic;
using MarineLib;


namespace MarineLib.Data
{ 
    public class SwathUInt16 : ICloneable
    {
        public int RangeCells
        {
            get;
            set;
        }
        public int Sectors
        {
            get;
            set;
        }
        public ushort[] Data
        {
            get;
            set;
        }
        public double Arc
        {
            get;
            set;
        }
        public double OffsetAngle
        {
            get;
            set;
        }
        public Distance Range
        {
            get;
            set;
        } = new Distance(100);
        public SwathOrder SwathOrder
        {
            get;
            set;
        } = SwathOrder.RangeSector;

        /// <summary>
        /// Lets Clone set every property itself without allocating Data twice.
        /// </summary>
        private SwathUInt16()
        {
        }
        /// <summary>
        /// Data is sized rangeCells * sectors and zeroed. Range keeps its default of Distance(100)
        /// unless an overload sets it.
        /// </summary>
        public SwathUInt16(int rangeCells, int sectors)
        {
            RangeCells = rangeCells;
            Sectors = sectors;
            Data = new ushort[rangeCells * sectors];
        }
        public SwathUInt16(int rangeCells, int sectors, double arc)
            :this(rangeCells, sectors)
        {
            Arc = arc;
        }
        public SwathUInt16(int rangeCells, int sectors, double arc, double range) 
            :this(rangeCells, sectors, arc)
        {
            Range = new Distance(range);
        }
        public SwathUInt16(int rangeCells, int sectors, double arc, Distance range) 
            :this(rangeCells, sectors, arc)
        {
            Range = range;
        }

        /// <summary>
        /// Both swaths must be non-null. Range is compared with Distance's != operator, and the
        /// data is not compared.
        /// </summary>
        public static bool CompareParameters(SwathUInt16 swath1, SwathUInt16 swath2)
        {
            bool areEqual = true;

            if (swath1.Arc != swath2.Arc) areEqual = false;
            if (swath1.OffsetAngle != swath2.OffsetAngle) areEqual = false;
            if (swath1.SwathOrder != swath2.SwathOrder) areEqual = false;
            if (swath1.Range != swath2.Range) areEqual = false;
            if (swath1.RangeCells != swath2.RangeCells) areEqual = false;
            if (swath1.Sectors != swath2.Sectors) areEqual = false;

            return areEqual;
        }

        /// <summary>
        /// RangeSector keeps each sector's cells together at sector * RangeCells + rangeCell; the
        /// other order interleaves the sectors within each cell.
        /// </summary>
        public void SetData(int sector, int rangeCell, ushort value)
        {
            if (SwathOrder == SwathOrder.RangeSector)
            {
                Data[sector * RangeCells + rangeCell] = value;
            }
            else
            {
                Data[rangeCell * Sectors + sector] = value;
            }
        }
        public void SetData(SwathPoint point, ushort value)
        {
            if (SwathOrder == SwathOrder.RangeSector)
            {
                Data[point.Sector * RangeCells + point.RangeCell] = value;
            }
            else
            {
                Data[point.RangeCell * Sectors + point.Sector] = value;
            }
        }

        public ushort GetData(int sector, int rangeCell)
        {
            if (SwathOrder == SwathOrder.RangeSector)
            {
                return Data[sector * RangeCells + rangeCell];
            }
            else
            {
                return Data[rangeCell * Sectors + sector];
            }
        }

        #region "Image Processing"
        /// <summary>
        /// Works in place on each range-major ring: every value becomes its square over the ring
        /// max, so with max 1000, 500 becomes 250.
        /// </summary>
        public void FilterRangeRings()
        {
            for (int r = 0; r < RangeCells; r++)
            {
                ushort max = 0;
                for (int s = 0; s < Sectors; s++)
                {
                    int index = r * Sectors + s;
                    if (Data[index] > max) max = Data[index];
                }

                for (int s = 0; s < Sectors; s++)
                {
                    int index = r * Sectors + s;
                    Data[index] = (ushort)(((double)Data[index] / (double)max) * Data[index]);
                }
            }
        }

        /// <summary>
        /// Builds a new swath of Sectors * 2 - 1 sectors that shares Arc and Range. Even sectors
        /// copy s / 2, and odd ones take the floor of their neighbours' mean. The sum is held as an
        /// int, so two values of 65535 do not wrap.
        /// </summary>
        public SwathUInt16 Interpolate()
        {
            SwathUInt16 interpSwath = new SwathUInt16(RangeCells, Sectors * 2 - 1, Arc, Range);
            interpSwath.SwathOrder = this.SwathOrder;
            interpSwath.OffsetAngle = this.OffsetAngle;
            int rc = interpSwath.RangeCells;
            for (int s = 0; s < interpSwath.Sectors; s++)
            {
                if (s % 2 == 0)
                {
                    for (int r = 0; r < interpSwath.RangeCells; r++)
                    {
                        interpSwath.Data[r * interpSwath.Sectors + s] = this.Data[s / 2 + r * Sectors];
                    }
                }
                else
                {
                    for (int r = 0; r < interpSwath.RangeCells; r++)
                    {
                        int value = this.Data[(s - 1) / 2 + r * Sectors] + this.Data[(s + 1) / 2 + r * Sectors];
                        interpSwath.Data[r * interpSwath.Sectors + s] = (ushort)(value / 2);
                    }
                }
            }
            return interpSwath;
        }
        #endregion
        /// <summary>
        /// The clone shares Range and gets a full copy of the data.
        /// </summary>
        public object Clone()
        {
            SwathUInt16 swath = new SwathUInt16()
            {
                RangeCells = this.RangeCells,
                Sectors = this.Sectors,
                Arc = this.Arc,
                Range = this.Range,
                Data = (ushort[])this.Data.Clone(),
                OffsetAngle = this.OffsetAngle,
                SwathOrder = this.SwathOrder
            };
            return swath;
        }
    }

    /// <summary>
    /// Keeps the last NumberOfAverages + 1 swaths and their per-cell int sum. The swath objects are
    /// queued as given, so their Data must not change before they leave the queue or the
    /// subtraction no longer matches. NumberOfAverages defaults to 0, which keeps a single swath
    /// and returns a copy of its values.
    /// </summary>
    public class SwathUInt16Averaging
    {
        public int NumberOfAverages
        {
            get;
            set;
        }

        int[] summedData;
        System.Collections.Generic.Queue<SwathUInt16> swathQueue = new System.Collections.Generic.Queue<SwathUInt16>();

        public SwathUInt16 Update(SwathUInt16 swath)
        {
            // Count is tested first, so the null summedData before the first call is never read. A
            // change in data length drops all history.
            if (swathQueue.Count > 0 && summedData.Length != swath.Data.Length)
            {
                swathQueue.Clear();
                summedData = null;
            }
            if (summedData == null)
            {
                summedData = new int[swath.Data.Length];
            }

            swathQueue.Enqueue(swath);
            for (int i = 0; i < summedData.Length; i++)
            {
                summedData[i] += swath.Data[i];

            }

            while (swathQueue.Count > NumberOfAverages + 1)
            {
                SwathUInt16 oldSwath = swathQueue.Dequeue();
                for (int i = 0; i < summedData.Length; i++)
                {
                    summedData[i] -= oldSwath.Data[i];
                }
            }

            if (swathQueue.Count > 0)
            {
                SwathUInt16 response = new SwathUInt16(swath.RangeCells, swath.Sectors);
                response.Arc = swath.Arc;
                response.OffsetAngle = swath.OffsetAngle;
                response.Range = swath.Range;
                response.SwathOrder = swath.SwathOrder;

                for (int i = 0; i < response.Data.Length; i++)
                {
                    // With three queued swaths summing 3000 in a cell, that cell becomes 1000.
                    response.Data[i] = (ushort)(summedData[i] / swathQueue.Count);
                }
                return response;
            }
            return swath;
        }
    }
}
