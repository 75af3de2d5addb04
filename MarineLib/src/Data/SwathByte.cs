/*
 * Holds a 2D swath of byte samples by sector and range cell, along with filters that derive new
 * images from it, a running averager and a plain display-window record. SetData and GetData follow
 * SwathOrder: RangeSector stores sector*RangeCells + rangeCell, and the other order stores
 * rangeCell*Sectors + sector. Apart from RisingEdgeDetection, the filters index Data with a fixed
 * layout rather than following SwathOrder. Convolute and Median replace Data with a new array,
 * FilterRangeRings rewrites it in place, and the detection methods return new arrays.
 * SwathByteAveraging clones each incoming swath so its running sums stay valid.
 */
using System;
using MarineLib;

namespace MarineLib.Data
{
    public class SwathByte : ICloneable
    {
        public int RangeCells
        {
            get;
            set;
        }
        public int RangeCellOffset
        {
            get;
            set;
        }
        public int Sectors
        {
            get;
            set;
        }
        public byte[] Data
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
        public Distance MinRange
        {
            get { return minRange; }
        }
        public Distance StartRange
        {
            get;
            set;
        } = new Distance(0);
        public double Range
        {
            get;
            set;
        } = 100;
        public SwathOrder SwathOrder
        {
            get;
            set;
        } = SwathOrder.RangeSector;

        Distance minRange = new Distance(0);

        public SwathByte()
        {
        }

        /// <summary>
        /// Both swaths must be non-null. Compares arc, offset angle, order, range and the cell and
        /// sector counts; StartRange, RangeCellOffset and the data are not compared.
        /// </summary>
        public static bool CompareParameters(SwathByte swath1, SwathByte swath2)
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
        /// With RangeSector, sector 2, cell 5 of a 100-cell swath is index 205. In the other order
        /// with 8 sectors, it is 5*8 + 2 = 42.
        /// </summary>
        public void SetData(int sector, int rangeCell, byte value)
        {
            if (SwathOrder == SwathOrder.RangeSector)
            {
                Data[sector*RangeCells + rangeCell] = value;
            }
            else
            {
                Data[rangeCell*Sectors + sector] = value;
            }
         }
        public void SetData(SwathPoint point, byte value)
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
        public byte GetData(int sector, int rangeCell)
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

        /// <summary>
        /// Keeps only increases over the previous range cell in the same sector, following
        /// SwathOrder. Cells 40 then 100 give 60; cells 100 then 40 give 0. The first cell of each
        /// sector stays 0 because the loop starts at r = 1.
        /// </summary>
        public byte[] RisingEdgeDetection()
        {
            byte[] diffArray = new byte[Data.Length];

            if (SwathOrder == SwathOrder.RangeSector)
            {
                for (int s = 0; s<Sectors; s++)
                {
                    for (int r=1; r<RangeCells; r++)
                    {
                        diffArray[s * RangeCells + r] = (byte) Math.Max(Data[s * RangeCells + r] - Data[s * RangeCells + r - 1], 0);
                    }
                }
            }
            else
            {
                for (int s = 0; s < Sectors; s++)
                {
                    for (int r = 1; r < RangeCells; r++)
                    {
                        diffArray[r * Sectors + s] = (byte)Math.Max(Data[r * Sectors + s] - Data[(r-1)*Sectors + s], 0);
                    }
                }
            }

            return diffArray;
        }
        /// <summary>
        /// Uses the range-major layout, r * Sectors + s. In each sector, a 10-sample rolling mean
        /// seeded with cell 0 tracks the background. Each cell's distance from that mean is
        /// doubled, and the cell joins the mean only if the distance is below the mean itself, so
        /// strong returns do not drag the baseline. Results are scaled so the largest becomes 255.
        /// Cells whose doubled difference is not above threshold stay 0.
        /// </summary>
        public byte[] EdgeDetection(int threshold)
        {
            int[] diffArray = new int[Data.Length];
            int maxValue = 0;

            for (int s = 0; s<Sectors; s++)
            {
                RollingMean<byte> mean = new RollingMean<byte>(10);
                mean.Push(Data[s]);

                for (int r =1; r<RangeCells; r++)
                {
                    int index = r * Sectors + s;
                    int difference = Math.Abs(Data[index] - mean.Mean);
                    // Doubled differences can reach 510, so the result is scaled to 0..255 below.
                    diffArray[index] = difference * 2;
                    if (diffArray[index] > maxValue) maxValue = diffArray[index];
                    // With a mean of 50, a cell of 120 is 70 away and stays out of the mean, while
                    // a cell of 80 is 30 away and is pushed.
                    if (Math.Abs(Data[index] - mean.Mean) < mean.Mean)
                    {
                        mean.Push(Data[index]);
                    }
                }             
            }

            // A largest doubled difference of 340 gives a scaling of 0.75, so a stored 140 becomes
            // 105.
            double scaling = 255.0 / maxValue;
            byte[] scaledArray = new byte[Data.Length];

            for (int index = 0; index < scaledArray.Length; index++)
            {
                if (diffArray[index] > threshold)
                {
                    scaledArray[index] = (byte)(diffArray[index] * scaling);
                }
            }

            return scaledArray;
        }

        /// <summary>
        /// Uses the sector-major layout, sector * RangeCells + r. Each sector needs at least 20
        /// cells because the mean is seeded from the first 20. A cell more than threshold above the
        /// rolling mean opens a run, which keeps adding cells until one falls below the mean. That
        /// closing cell is included, and the run's total is written to every cell of the run.
        /// Totals are scaled so the largest run total becomes 255.
        /// </summary>
        public byte[] AreaDetection(int rollingMeanLength, byte threshold)
        {
            int[] totalArray = new int[Data.Length];
            int maxvalue = 0;

            for (int sector = 0; sector<Sectors; sector++)
            {
                int offset = sector * RangeCells;
                RollingMean<byte> mean = new RollingMean<byte>(rollingMeanLength);
                for (int i=0; i< 20; i++)
                {
                    mean.Push(Data[offset + i]);
                }
                int maxTotal = 0;
                for (int r = 0; r<RangeCells; r++)
                {                    
                    bool isAboveMean = Data[offset + r] > mean.Mean + threshold;
                    mean.Push(Data[offset + r]);
                    int index = offset + r;
                    if (isAboveMean)
                    {
                        int stop = 0;
                        int total = Data[offset + r];
                        int value = total;
                        int count = r;
                        // r advances inside the run. After the break, the outer loop's r++ moves
                        // past the closing cell, so the next run can start no earlier than the
                        // cell after it.
                        r++;

                        // A run that reaches the last cell without falling below the mean writes
                        // nothing to totalArray, but its total still counts toward the scale.
                        for (; r<RangeCells;r++)
                        {
                            if (Data[offset + r] < mean.Mean)
                            {
                                mean.Push(Data[offset + r]);
                                total += Data[offset + r];
                                stop = offset + r;
                                // If the mean stays near 30 with threshold 20, cells 60, 70 and 20
                                // open a run at 60, continue at 70 and close at 20, writing 150 to
                                // all three.
                                for (int index2=index; index2<=stop; index2++)
                                {
                                    totalArray[index2] = total;
                                }
                                break;
                            }
                            else
                            {
                                mean.Push(Data[offset + r]);
                                total += Data[offset + r];
                            }
                        }
                        // maxTotal is kept per sector; only maxvalue, taken across all sectors,
                        // sets the scale.
                        if (total > maxTotal)
                        {
                            maxTotal = total;
                            if (total > maxvalue) maxvalue = total; 
                        }

                    }
                }
            }

            byte[] scaledTotals = new byte[Data.Length];
            for (int i=0; i<totalArray.Length; i++)
            {
                scaledTotals[i] = (byte)(((double)totalArray[i] / (double)maxvalue) * 255);
            }

            return scaledTotals;
        }

        /// <summary>
        /// Applies a 3 by 3 box mean on the range-major layout: nine neighbours summing 450 give
        /// 50. Edge rows and columns are not visited, so they are 0 in the new array that replaces
        /// Data.
        /// </summary>
        public void Convolute()
        {
            byte[] tempArray = new byte[Data.Length];
            for (int r=1; r<RangeCells-1; r++)
            {
                for (int s=1; s<Sectors - 1; s++)
                {
                    int total = 0;
                    total += Data[(s - 1) + ((r - 1) * Sectors)];
                    total += Data[(s + 0) + ((r - 1) * Sectors)];
                    total += Data[(s + 1) + ((r - 1) * Sectors)];
                    total += Data[(s - 1) + ((r + 0) * Sectors)];
                    total += Data[(s + 0) + ((r + 0) * Sectors)];
                    total += Data[(s + 1) + ((r + 0) * Sectors)];
                    total += Data[(s - 1) + ((r + 1) * Sectors)];
                    total += Data[(s + 0) + ((r + 1) * Sectors)];
                    total += Data[(s + 1) + ((r + 1) * Sectors)];
                    tempArray[r * Sectors + s] = (byte)(total / 9);
                }
            }
            this.Data = tempArray;
        }

        /// <summary>
        /// Applies a 3 by 3 median on the range-major layout, with the same zeroed border and the
        /// same replacement of Data as Convolute.
        /// </summary>
        public void Median()
        {
            byte[] tempArray = new byte[Data.Length];
            int[] values = new int[9];   // to hold the values of the pixel neighbors
            int[] flags = new int[9];    // flag so we don't use the same value more than once
            int[] sortedValues = new int[9]; // Holds the ordered values from smallest to largest in the 3 x 3 window
            int min, minIndex;

            for (int r = 1; r < RangeCells-1; r++)
            {
                for (int s = 1; s < Sectors-1; s++)
                {
                    for (int k = 0; k < 9; k++)   // reset the flag
                        flags[k] = 0;
                    // get the neighbor values
                    values[0] = Data[(s - 1) + ((r - 1) * Sectors)];
                    values[1] = Data[(s + 0) + ((r - 1) * Sectors)];
                    values[2] = Data[(s + 1) + ((r - 1) * Sectors)];
                    values[3] = Data[(s - 1) + ((r + 0) * Sectors)];
                    values[4] = Data[(s + 0) + ((r + 0) * Sectors)];
                    values[5] = Data[(s + 1) + ((r + 0) * Sectors)];
                    values[6] = Data[(s - 1) + ((r + 1) * Sectors)];
                    values[7] = Data[(s + 0) + ((r + 1) * Sectors)];
                    values[8] = Data[(s + 1) + ((r + 1) * Sectors)];

                    min = 0;
                    minIndex = 0;
                    // Selection sort over the nine values: each pass takes the smallest unflagged
                    // one, so sortedValues[4] ends as the fifth smallest, the median. Values never
                    // exceed 255, so starting at 256 always finds one.
                    for (int k = 0; k < 9; k++)
                    {
                        min = 256;
                        minIndex = 10;

                        for (int j = 0; j < 9; j++)
                        {
                            if (flags[j] == 0 && values[j] < min)
                            {
                                min = values[j];
                                minIndex = j;
                            }
                        }
                        sortedValues[k] = min;
                        flags[minIndex] = 1;    // ensure we don't use the same value twice
                    }
                    tempArray[r * Sectors + s] = (byte)sortedValues[4];
                }
            }
            this.Data = tempArray;
        }

        /// <summary>
        /// Works on each range ring, a range-major row, scaling every value by value over the
        /// ring's max, which gives value squared over max. With max 200, 100 becomes 50 and 200
        /// stays 200, so weak returns shrink more than strong ones in the same ring.
        /// </summary>
        public void FilterRangeRings()
        {
            for (int r=0; r<RangeCells;r++)
            {
                ushort max = 0;
                for (int s=0; s<Sectors;s++)
                {
                    int index = r * Sectors + s;
                    if (Data[index] > max) max = Data[index];
                }

                for (int s = 0; s < Sectors; s++)
                {
                    int index = r * Sectors + s;
                    Data[index] = (byte)(((double)Data[index] / (double)max) * Data[index]);
                }
            }
        }

        /// <summary>
        /// Raises the sector count to Sectors * 2 - 1 on the range-major layout. Even new sectors
        /// copy original sector s / 2, and odd ones take the mean of their two neighbours. With 3
        /// sectors the result has 5, and sector 1 is the floor of the mean of original sectors 0
        /// and 1.
        /// </summary>
        public SwathByte Interpolate()
        {
            int sectors = Sectors * 2 - 1;
            byte[] interpolatedData = new byte[sectors * RangeCells];
            for (int s = 0; s < sectors; s++)
            {
                if (s % 2 == 0)
                {
                    for (int r = 0; r < RangeCells; r++)
                    {
                        interpolatedData[r * sectors + s] = Data[s / 2 + r * Sectors];
                    }
                }
                else
                {
                    for (int r = 0; r < RangeCells; r++)
                    {
                        int value = Data[(s - 1) / 2 + r * Sectors] + Data[(s + 1) / 2 + r * Sectors];
                        interpolatedData[r * sectors + s] = (byte)(value / 2);
                    }
                }
            }
            return new SwathByte()
            {
                RangeCells = this.RangeCells,
                Sectors = sectors,
                Arc = this.Arc,
                Range = this.Range,
                SwathOrder = this.SwathOrder,
                OffsetAngle = this.OffsetAngle,
                Data = interpolatedData
            };
        }
        
        /// <summary>
        /// StartRange and RangeCellOffset are not copied, so the clone has StartRange 0. The data
        /// is a full copy.
        /// </summary>
        public object Clone()
        {
            SwathByte swath = new SwathByte();
            swath.RangeCells = this.RangeCells;
            swath.Sectors = this.Sectors;
            swath.Arc = this.Arc;
            swath.Range = this.Range;
            swath.OffsetAngle = this.OffsetAngle;
            swath.SwathOrder = this.SwathOrder;
            swath.Data = new byte[this.Data.Length];
            Buffer.BlockCopy(this.Data, 0, swath.Data, 0, this.Data.Length);
            return swath;
        }
    }

    /// <summary>
    /// Averages the last NumberOfAverages + 1 swaths cell by cell using a running int sum. Each
    /// Update adds the new swath and subtracts any that leave the queue. With NumberOfAverages 2,
    /// the fourth update drops the first swath and divides by 3. A swath whose data length differs
    /// clears the history.
    /// </summary>
    public class SwathByteAveraging
    {
        public int NumberOfAverages
        {
            get { return numberOfAverages; }
            set { numberOfAverages = value; }
        }

        int[] summedData;
        int numberOfAverages = 2;
        System.Collections.Generic.Queue<SwathByte> swathQueue = new System.Collections.Generic.Queue<SwathByte>(); 

        public SwathByte Update(SwathByte swath)
        {
            // Count is tested first, so summedData, which is null before the first call, is never
            // read.
            if (swathQueue.Count > 0 && summedData.Length != swath.Data.Length)
            {
                swathQueue.Clear();
                summedData = null;
            }
            if (summedData == null)
            {
                summedData = new int[swath.Data.Length];
            }

            // A clone is queued, so later changes to the caller's array cannot upset the
            // subtraction when this swath is dequeued.
            swathQueue.Enqueue((SwathByte)swath.Clone());
            for (int i=0; i<summedData.Length; i++)
            {
                summedData[i] += swath.Data[i];

            }
            
            while (swathQueue.Count > numberOfAverages + 1)
            {
                SwathByte oldSwath = swathQueue.Dequeue();
                for (int i=0; i<summedData.Length; i++)
                {
                    summedData[i] -= oldSwath.Data[i];
                }
            }

            if (swathQueue.Count > 0)
            {
                byte[] data = new byte[swath.Sectors * swath.RangeCells];
                for (int i=0; i<data.Length; i++)
                {
                    data[i] = (byte)(summedData[i] / swathQueue.Count);
                }
                return new SwathByte()
                {
                    Arc = swath.Arc,
                    OffsetAngle = swath.OffsetAngle,
                    Range = swath.Range,
                    RangeCells = swath.RangeCells,
                    Sectors = swath.Sectors,
                    SwathOrder = swath.SwathOrder,
                    Data = data
                };
            }
            return swath;
        }
        /// <summary>
        /// Does the same averaging as the other Update but writes the result into the caller's data
        /// array, which must be no longer than summedData.
        /// </summary>
        public void Update(SwathByte swath, byte[] data)
        {
            if (swathQueue.Count > 0 && summedData.Length != swath.Data.Length)
            {
                swathQueue.Clear();
                summedData = null;
            }
            if (summedData == null)
            {
                summedData = new int[swath.Data.Length];
            }

            swathQueue.Enqueue((SwathByte)swath.Clone());
            for (int i = 0; i < summedData.Length; i++)
            {
                summedData[i] += swath.Data[i];

            }

            while (swathQueue.Count > numberOfAverages + 1)
            {
                SwathByte oldSwath = swathQueue.Dequeue();
                for (int i = 0; i < summedData.Length; i++)
                {
                    summedData[i] -= oldSwath.Data[i];
                }
            }

            if (swathQueue.Count > 0)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = (byte)(summedData[i] / swathQueue.Count);
                }
            }
        }
    }

    /// <summary>
    /// Plain record of a range window and its cell and sector bounds; nothing here keeps them
    /// consistent.
    /// </summary>
    public class SwathDisplayWindow
    {
        public Distance StartRange
        {
            get;
            set;
        }
        public Distance StopRange
        {
            get;
            set;
        }
        public int StartCell
        {
            get;
            set;
        }
        public int StopCell
        {
            get;
            set;
        }
        public int StartSector
        {
            get;
            set;
        }
        public int StopSector
        {
            get;
            set;
        }
    }
}
