/*
 * Holds a volume of samples indexed by range cell and by a combined horizontal and vertical beam
 * column, and turns it into 2D swaths. Columns are laid out as hBeam * VBeams + vBeam, the layout
 * SetVBeamData writes and both GetPlanSwath and GetHorizontalSwath read. GetPlanSwath rotates each
 * beam cell's edges by pitch and roll, projects them onto the horizontal plane and keeps the
 * largest sample per output cell, while GetHorizontalSwath slices out one vertical beam.
 * CompareParameters checks whether two volumes share geometry, and ResetData clears samples
 * between fills.
 */
using System;
using System.Numerics;

namespace MarineLib.Data
{
    [Serializable]
    public class Swath3D<T> where T : IConvertible, IComparable
    {
        /// <summary>
        /// Excluded from serialization, so a deserialized instance has a null range; GetPlanSwath
        /// treats that as zero metres when computing sampleDistance.
        /// </summary>
        [NonSerialized]
        protected Distance range;        
        protected double hArc;
        protected int hBeams;
        protected int rangeCells;
        protected double vArcStartAngle;
        protected double vArcStopAngle;
        
        public double VArc { get; set; }
        public int VBeams { get; set; }
        /// <summary>
        /// Indexed [rangeCell, hBeam * VBeams + vBeam]; with VBeams 4, hBeam 2 and vBeam 1 the
        /// column is 9.
        /// </summary>
        public T[,] Data { get; set; }

        /// <summary>
        /// Leaves hArc and VArc at 0 and range null; the longer constructors set them.
        /// </summary>
        public Swath3D(int hBeams, int vBeams, int rangeCells)
        {
            this.hBeams = hBeams;
            this.VBeams = vBeams;
            this.rangeCells = rangeCells;
            this.Data = new T[rangeCells, vBeams * hBeams];
        }

        public Swath3D(int hBeams, int vBeams, int rangeCells, double hArc, double vArc) : this(hBeams, vBeams, rangeCells)
        {   
            this.hArc = hArc;
            this.VArc = vArc;
        }

        public Swath3D(int hBeams, int vBeams, int rangeCells, double hArc, double vArc, double range) : this(hBeams, vBeams, rangeCells, hArc, vArc)
        {
            this.range = new Distance(range);
        }

        /// <summary>
        /// Builds a plan-view swath of rangeCells by hBeams. Beam edges become unit vectors rotated
        /// about X by pitch and then about Z by roll, in radians. Each (vBeam, hBeam) cell's four
        /// corners give a span of output beams and, per range cell, a span of horizontal sample
        /// indices, and every output cell in that span takes the source value if it is larger.
        /// Output starts at default(T), so only values above it are written.
        /// </summary>
        public Swath<T> GetPlanSwath(double startRange, double endRange, float pitch, float roll, double heave)
        {
            Swath<T> swath = new Swath<T>(rangeCells, hBeams);
            swath.Arc = hArc;
            swath.Range = range;
            // Output layout is beam-major: index = rangeCells * hBeam + sample.
            T[] data = new T[rangeCells * hBeams];

            double vBeamDeltaRads = VArc / VBeams;
            double hBeamDeltaRads = hArc / hBeams;            

            double sampleDistance = (range?.TotalMetres ?? 0) / rangeCells;

            Matrix4x4 rotationMatrix = Matrix4x4.CreateRotationX(pitch) * Matrix4x4.CreateRotationZ(roll);

            //Calculate the unit vectors to each beam index
            double[] cosVBeamVectors = new double[VBeams + 1];
            double[] sinVBeamVectors = new double[VBeams + 1];
            double vBeamAngle;

            // There are VBeams + 1 edges so each cell has an upper and lower edge; angles run from
            // +VArc/2 down to -VArc/2 in steps of VArc / VBeams.
            for(int v = 0; v < (VBeams + 1); v++)
            {
                vBeamAngle = ((VArc / 2) - (vBeamDeltaRads * v));
                cosVBeamVectors[v] = Math.Cos(vBeamAngle);
                sinVBeamVectors[v] = Math.Sin(vBeamAngle);
            }

            double[] distanceFromSensor = new double[(hBeams + 1) * (VBeams + 1)];
            double[] transformBeamID = new double[(hBeams + 1) * (VBeams + 1)];
            double hBeamAngle;
            double hBeamCosAngle;
            double hBeamSinAngle;
            double hOffsetBeamID;

            // Horizontal edges run from -hArc/2 up to +hArc/2; results for edge pair (h, v) are
            // stored at v * (hBeams + 1) + h.
            for(int h = 0; h < (hBeams + 1); h++)
            {
                hBeamAngle = (- (hArc / 2) + (h * hBeamDeltaRads));
                hBeamSinAngle = Math.Sin(hBeamAngle);
                hBeamCosAngle = Math.Cos(hBeamAngle);

                for(int v = 0; v < (VBeams + 1); v++)
                {                    
                    // Unit direction of this edge pair, with x across, y up and z forward, then
                    // rotated by pitch and roll.
                    Vector3 vec = Vector3.Transform(new Vector3((float)(hBeamSinAngle * cosVBeamVectors[v]), 
                                                                (float)(sinVBeamVectors[v]), 
                                                                (float)(cosVBeamVectors[v] * hBeamCosAngle)), rotationMatrix);
                    
                    // Horizontal angle of the rotated ray, turned into a fractional beam ID. With
                    // hBeams 10 and hArc 1 rad the step is 0.1; unrotated, the edge at -0.5 rad
                    // gives 5 + (-0.5 / 0.1) = 0 and the edge at +0.5 rad gives 10.
                    double newAngleRads = Math.Atan(((double)vec.X) / (((double)vec.Z)));

                    hOffsetBeamID = ((hBeams / 2.0) + (newAngleRads / hBeamDeltaRads));
                    transformBeamID[(v * (hBeams + 1)) + h] = hOffsetBeamID;
                    
                    // Length of the ray's horizontal projection, at most 1, so a sample at slant
                    // index s lands at horizontal index s * d; for a vertical angle of 0.3 rad
                    // unrotated d is about 0.955, putting sample 100 near 95.5.
                    distanceFromSensor[(v * (hBeams + 1)) + h] = Math.Sqrt(Math.Pow(vec.X, 2) + Math.Pow(vec.Z, 2));                    
                }
            }

            for(int v = 0; v < (VBeams); v++)
            {
                for(int h = 0; h < hBeams; h++)
                {                    
                    // Corners 0 and 1 are the left and right edges on this vertical edge row, and
                    // corners 2 and 3 the same edges one row further down.
                    int beamIndex0 = (v * (hBeams + 1)) + h;
                    int beamIndex1 = beamIndex0 + 1;
                    int beamIndex2 = ((v + 1) * (hBeams + 1)) + h;
                    int beamIndex3 = beamIndex2 + 1;

                    double maxBeamID = -1;
                    double minBeamID = -1;

                    //Beam index 0
                    double currentBeamID = transformBeamID[beamIndex0] + 0.01;
                    // Left corners are nudged by +0.01 and right corners by -0.01 so a cell whose
                    // edges land exactly on whole beam IDs stays in one beam: edges 3.0 and 4.0
                    // become 3.01 and 3.99, and both floor to beam 3.
                    maxBeamID = currentBeamID;
                    minBeamID = maxBeamID;

                    //Beam index 1
                    currentBeamID = transformBeamID[beamIndex1] - 0.01;
                    if(currentBeamID > maxBeamID)
                    {
                        maxBeamID = currentBeamID;
                    }
                    if (currentBeamID < minBeamID)
                    {
                        minBeamID = currentBeamID;
                    }
                    
                    //Beam index 2
                    currentBeamID = transformBeamID[beamIndex2] + 0.01;
                    if (currentBeamID > maxBeamID)
                    {
                        maxBeamID = currentBeamID;
                    }
                    if (currentBeamID < minBeamID)
                    {
                        minBeamID = currentBeamID;
                    }

                    //Beam index 3
                    currentBeamID = transformBeamID[beamIndex3] - 0.01;
                    if (currentBeamID > maxBeamID)
                    {
                        maxBeamID = currentBeamID;
                    }
                    if (currentBeamID < minBeamID)
                    {
                        minBeamID = currentBeamID;
                    }

                    double d0 = distanceFromSensor[beamIndex0];
                    double d1 = distanceFromSensor[beamIndex1];
                    double d2 = distanceFromSensor[beamIndex2];
                    double d3 = distanceFromSensor[beamIndex3];               
                    
                    // For each range cell, the horizontal sample span runs from the smallest d * s
                    // over the four corners to the largest d * (s + 0.99); the 0.99 keeps the span
                    // inside sample s's own width, as the 0.01 beam nudge does.
                    for(int currentSampleID = 0; currentSampleID < rangeCells; currentSampleID++)
                    {                        
                        double maxSampleID = 0;
                        double minSampleID = 0;
                        minSampleID = d0 * currentSampleID;
                        maxSampleID = d0 * (currentSampleID + 0.99);
                        
                        //Sample index 1                        
                        double sampleID = d1 * currentSampleID;
                        if (sampleID < minSampleID)
                        {
                            minSampleID = sampleID;
                        }
                        sampleID = d1 * (currentSampleID + 0.99);
                        if (sampleID > maxSampleID)
                        {
                            maxSampleID = sampleID;
                        }

                        //Sample index 2
                        sampleID = d2 * currentSampleID;
                        if (sampleID < minSampleID)
                        {
                            minSampleID = sampleID;
                        }
                        sampleID = d2 * (currentSampleID + 0.99);
                        if (sampleID > maxSampleID)
                        {
                            maxSampleID = sampleID;
                        }

                        //Sample index 3
                        sampleID = d3 * currentSampleID;
                        if (sampleID < minSampleID)
                        {
                            minSampleID = sampleID;
                        }
                        sampleID = d3 * (currentSampleID + 0.99);
                        if (sampleID > maxSampleID)
                        {
                            maxSampleID = sampleID;
                        }

                        // Casts truncate, and every d is non-negative, so startSampleID is never
                        // below 0.
                        int startSampleID = (int)minSampleID;
                        int endSampleID = (int)maxSampleID;
                        int startHBeamID = (int)Math.Floor(minBeamID);
                        int endHBeamID = (int)Math.Floor(maxBeamID);

                        // Spans that straddle an edge of the swath are clipped to it, while spans
                        // wholly outside keep an out-of-range start or end and fail the test
                        // below, so they write nothing.
                        if (startHBeamID < 0 && (maxBeamID >= 0))
                            startHBeamID = 0;

                        if (endHBeamID > (hBeams - 1) && startHBeamID <= (hBeams - 1))
                            endHBeamID = hBeams - 1;
                        if (endSampleID >= rangeCells)
                            endSampleID = rangeCells - 1;

                        if (startHBeamID >= 0 && endHBeamID <= (hBeams - 1))
                        {
                            for (int currentHBeamID = startHBeamID; currentHBeamID <= endHBeamID; currentHBeamID++)
                            {
                                for (int currentSampleIndex = startSampleID; currentSampleIndex <= endSampleID; currentSampleIndex++)
                                {
                                    int index = (rangeCells * currentHBeamID) + currentSampleIndex;
                                    // Reads the source cell in the column layout SetVBeamData
                                    // writes; keeping the larger value means overlapping cells
                                    // show their strongest sample.
                                    T value = Data[currentSampleID, (VBeams * h) + v];
                                    if (data[index].CompareTo(value) < 0)
                                    {
                                        data[index] = value;
                                    }
                                }
                            }
                        }
                    }                    
                }
            }
            
            swath.Data = data;            

            return swath;
        }

        /// <summary>
        /// Copies vertical beam vBeam into a swath of hBeams by rangeCells, passing beam index i
        /// and range cell j to SetData, with the arc and range carried over.
        /// </summary>
        public Swath<T> GetHorizontalSwath(int vBeam)
        {
            Swath<T> swath = new Swath<T>(rangeCells, hBeams, hArc, range);

            for(int i = 0; i < hBeams; i++)
            {
                for(int j = 0; j < rangeCells; j++)
                {
                    swath.SetData(i, j, Data[j, i * VBeams + vBeam]);
                }
            }

            return swath;
        }

        /// <summary>
        /// Sets every sample to default(T), which is 0 for numeric types.
        /// </summary>
        public void ResetData()
        {
            for(int i = 0; i < Data.GetLength(0); i++)
            {
                for(int j = 0; j < Data.GetLength(1); j++)
                {
                    Data[i, j] = default(T);
                }
            }
        }

        /// <summary>
        /// Input is range-major, data[hBeams * rangeCell + hBeam], so it must hold at least
        /// rangeCells * hBeams values; a vBeam of VBeams or more is ignored without error.
        /// </summary>
        public void SetVBeamData(T[] data, int vBeam)
        {
            if(vBeam < VBeams)
            {
                for(int i = 0; i < rangeCells; i++)
                {
                    for(int j = 0; j < hBeams; j++)
                    {
                        Data[i, j * VBeams + vBeam] = data[hBeams * i + j];
                    }
                }
            }
        }

        /// <summary>
        /// True only when range cells, both arcs (exact double equality) and both beam counts
        /// match; range and sample values are not compared, and null gives false.
        /// </summary>
        public bool CompareParameters(Swath3D<T> swath)
        {
            if (swath == null)
            {
                return false;
            }
            else if(rangeCells != swath.rangeCells)
            {
                return false;
            }
            else if(VArc != swath.VArc)
            {
                return false;
            }
            else if(hArc != swath.hArc)
            {
                return false;
            }
            else if(hBeams != swath.hBeams)
            {
                return false;
            }
            else if(VBeams != swath.VBeams)
            {
                return false;
            }

            return true;
        }
    }
}
