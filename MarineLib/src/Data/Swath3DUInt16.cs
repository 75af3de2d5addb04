/*
 * Holds a 3D grid of 16-bit samples by horizontal beam, vertical beam and range cell, stored as
 * data[rangeCell, h*vBeams + v]. SetVBeamData fills one vertical-beam slice from a flat array, and
 * GetHorizontalSwath reads a slice back out as a 2D SwathUInt16. GetPlanSwath tilts the whole beam
 * grid by pitch and roll and flattens it onto a horizontal plan. CompareParameters and Clone match
 * and copy instances of the same geometry.
 */
using System;
using System.Numerics;
using MarineLib;

namespace MarineLib.Data
{
    [Serializable]
    public class Swath3DUInt16 : ICloneable
    {
        public Distance Range
        {
            get { return range; }
            set {  range = value; }
        }
        public double HArc
        {
            get { return hArc; }
            set { hArc = value; }
        }
        public double VArc
        {
            get { return vArc; }
            set { vArc = value; }
        }
        public int HBeams
        {
            get { return hBeams; }
            set { hBeams = value; }
        }
        public int VBeams
        {
            get { return vBeams; }
            set { vBeams = value; }
        }
        public int RangeCells
        {
            get { return rangeCells; }
            set { rangeCells = value; }
        }
        public ushort[,] Data
        {
            get { return data; }
            set { data = value; }
        }
        public double VArcStartAngle
        {
            get { return vArcStartAngle; }
            set { vArcStartAngle = value; }
        }

        public double VArcStopAngle {
            get { return vArcStopAngle; }
            set { vArcStopAngle = value; }
        }
        protected double hArc;
        protected double vArc;
        protected int hBeams;
        protected int vBeams;
        protected int rangeCells;
        /// <summary>
        /// Excluded from serialization, so a deserialized instance has a null range, as does one
        /// built with the three- or five-argument constructor.
        /// </summary>
        [NonSerialized]
        protected Distance range;
        protected double vArcStartAngle;
        protected double vArcStopAngle;
        /// <summary>
        /// Column h*vBeams + v holds horizontal beam h, vertical beam v. With hBeams 4 and vBeams 3
        /// there are 12 columns, and h 2, v 1 is column 7.
        /// </summary>
        ushort[,] data;

        private Swath3DUInt16() { }
        public Swath3DUInt16(int hBeams, int vBeams, int rangeCells)
        {
            this.hBeams = hBeams;
            this.vBeams = vBeams;
            this.rangeCells = rangeCells;

            this.data = new ushort[rangeCells, vBeams * hBeams];
        }
        public Swath3DUInt16(int hBeams, int vBeams, int rangeCells, double hArc, double vArc):this(hBeams, vBeams, rangeCells)
        {
            this.hArc = hArc;
            this.vArc = vArc;
        }
        public Swath3DUInt16(int hBeams, int vBeams, int rangeCells, double hArc, double vArc, double range):this(hBeams, vBeams, rangeCells, hArc, vArc)
        {
            this.range = new Distance(range);
        }

        /// <summary>
        /// Projects every 3D cell onto the plan and keeps, in each plan cell it covers, the largest
        /// sample seen there. Each cell is bounded by four beam-grid corners. Their tilted
        /// directions give a fractional horizontal beam and a horizontal range factor. Pitch and
        /// roll are taken as radians.
        /// </summary>
        public SwathUInt16 GetPlanSwath(double startRange, double endRange, float pitch, float roll, double heave)
        {
            SwathUInt16 swath = new SwathUInt16(rangeCells, hBeams);
            swath.Arc = this.hArc;
            swath.Range = this.range;
            // Sector-major, RangeCells * beam + cell, which matches SwathUInt16's default
            // RangeSector layout.
            ushort[] data = new ushort[RangeCells * HBeams];

            double vStep = vArc / vBeams;
            double hStep = hArc / hBeams;
            double rangeStep = (range?.TotalMetres ?? 0) / rangeCells;

            // System.Numerics uses row vectors, so pitch about X is applied first and roll about Z
            // second.
            Matrix4x4 rotationsMatrix = Matrix4x4.CreateRotationX(pitch) * Matrix4x4.CreateRotationZ(roll);

            // There are vBeams + 1 edge angles, running from +vArc/2 downward; vArc 0.4 and vBeams
            // 2 give 0.2, 0 and -0.2.
            double[] cosines = new double[vBeams + 1];
            double[] sines = new double[vBeams + 1];

            for (int v = 0; v < vBeams + 1; v++)
            {
                double angle = vArc / 2 - (vStep * v);
                cosines[v] = Math.Cos(angle);
                sines[v] = Math.Sin(angle);
            }

            // Corner grids indexed v*(hBeams+1)+h. They hold each corner's fractional beam
            // position and its horizontal range factor.
            double[] ranges = new double[(hBeams + 1) * (vBeams + 1)];
            double[] beams = new double[(hBeams + 1) * (vBeams+1)];

            for (int h = 0; h<hBeams+1; h++)
            {
                double hAngle = -(hArc / 2) + (hStep * h);
                double hSin = Math.Sin(hAngle);
                double hCos = Math.Cos(hAngle);

                for (int v=0; v<vBeams+1; v++)
                {
                    Vector3 transformed = Vector3.Transform(new Vector3((float)(hSin * cosines[v]), (float)sines[v],(float)(cosines[v]*hCos)), rotationsMatrix);
                    double angleRads = Math.Atan((double)transformed.X / (double)transformed.Z);

                    // Turns the bearing into a fractional beam index with 0 at the left edge. With
                    // hBeams 4 and hArc 1.0, hStep is 0.25, so an untilted corner at -0.5 gives 2
                    // - 2 = 0 and one at +0.5 gives 4.
                    double beam = hBeams/2.0 + angleRads/hStep;
                    beams[v * (hBeams + 1) + h] = beam;
                    // Horizontal length of the unit vector. Untilted, it equals the cosine of the
                    // vertical angle, about 0.98 at 0.2.
                    ranges[v * (hBeams + 1) + h] = Math.Sqrt(Math.Pow(transformed.X, 2) + Math.Pow(transformed.Z, 2));
                }
            }

            for (int v=0; v<vBeams;v++)
            {
                for (int h=0; h<hBeams;h++)
                {
                    // Four corners of the cell lying between edges h and h+1 and between v and
                    // v+1.
                    int p1 = v * (hBeams + 1) + h;
                    int p2 = p1 + 1;
                    int p3 = p1 + (hBeams + 1);
                    int p4 = p3 + 1;

                    // maxBeam ends as the largest corner beam and minBeam as the smallest. The
                    // 0.01 nudges pull the h corners up and the h+1 corners down, so an edge lying
                    // exactly on a cell boundary does not claim the neighbouring cell.
                    double minBeam = -1;
                    double maxBeam = -1;

                    maxBeam = beams[p1] + 0.01;
                    minBeam = maxBeam;
                    double temp = beams[p2] - 0.01;
                    if (temp > maxBeam) maxBeam = temp;
                    if (temp < minBeam) minBeam = temp;
                    temp = beams[p3] + 0.01;
                    if (temp > maxBeam) maxBeam = temp;
                    if (temp < minBeam) minBeam = temp;
                    temp = beams[p4] - 0.01;
                    if (temp > maxBeam) maxBeam = temp;
                    if (temp < minBeam) minBeam = temp;

                    double r1 = ranges[p1];
                    double r2 = ranges[p2];
                    double r3 = ranges[p3];
                    double r4 = ranges[p4];                    


                    // As with the beams, min collects the nearest start and max the furthest end
                    // of this cell across the four corners. With factors 0.9 and 1.0 at r 10, the
                    // span is 9 to 10.99, which covers cells 9 and 10.
                    for (int r = 0; r < rangeCells; r++)
                    {
                        double min = 0;
                        double max = 0;
                        
                        min = r1 * (r + 0);
                        max = r1 * (r + 0.99);

                        double temp2 = r2 * (r + 0);
                        if (temp2 < min) min = temp2;
                        temp2 = r2 * (r + 0.99);
                        if (temp2 > max) max = temp2;

                        temp2 = r3 * (r + 0);
                        if (temp2 < min) min = temp2;
                        temp2 = r3 * (r + 0.99);
                        if (temp2 > max) max = temp2;

                        temp2 = r4 * (r + 0);
                        if (temp2 < min) min = temp2;
                        temp2 = r4 * (r + 0.99);
                        if (temp2 > max) max = temp2;

                        // When the span starts past the last cell, minR exceeds the clamped maxR
                        // and nothing is written.
                        int minR = (int)min;
                        int maxR = (int)max;
                        // Corner beams 1.2, 2.0, 1.3 and 2.1 are nudged to 1.21, 1.99, 1.31 and
                        // 2.09, so minB is 1 and maxB is 2.
                        int minB = (int)Math.Floor(minBeam);
                        int maxB = (int)Math.Floor(maxBeam);

                        // A footprint that straddles a fan edge is clipped to the fan. One lying
                        // wholly outside fails the test below and is skipped.
                        if (minB < 0 && maxBeam >= 0) minB = 0;
                        if (maxB > hBeams-1 && minB <= hBeams-1) maxB = hBeams - 1;
                        if (maxR >= RangeCells) maxR = RangeCells-1;

                        if (minB >= 0 && maxB <= hBeams - 1)
                        {
                            for (int ih = minB; ih <= maxB; ih++)
                            {
                                for (int ir = minR; ir <= maxR; ir++)
                                {
                                    int point = RangeCells * ih + ir;
                                    ushort newData = this.data[r, vBeams*h + v];
                                    // Max-hold: overlapping vertical beams never lower a plan
                                    // cell, and every plan cell starts at zero.
                                    if (data[point].CompareTo(newData) < 0) data[point] = newData;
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
        /// Copies vertical beam vBeam of each horizontal beam. vBeam must be below vBeams, which is
        /// not checked here.
        /// </summary>
        public SwathUInt16 GetHorizontalSwath(int vBeam)
        {
            SwathUInt16 swath;
                swath = new SwathUInt16(rangeCells, hBeams, hArc, range);
                for (int h = 0; h < hBeams; h++)
                {
                    for (int r = 0; r < rangeCells; r++)
                    {
                        swath.SetData(h, r, data[r, h*vBeams + vBeam]);
                    }
                }
            return swath;
        }
        public void ResetData()
        {
            for (int r = 0; r < data.GetLength(0); r++)
            {
                for (int p = 0; p < data.GetLength(1); p++)
                {
                    data[r, p] = 0;
                }
            }
        }
        /// <summary>
        /// The source is range-major, hBeams * r + h, and needs rangeCells * hBeams values. A vBeam
        /// at or past vBeams is ignored without error.
        /// </summary>
        public void SetVBeamData(ushort[]data, int vBeam)
        {
            if (vBeam < vBeams)
            {
                for (int r = 0; r < rangeCells; r++)
                {
                    for (int h = 0; h< hBeams;h++)
                    {
                        this.data[r, h*vBeams + vBeam] = data[hBeams * r + h];
                    }
                }
            }
        }
        /// <summary>
        /// Compares range cells, arcs and beam counts only. Range and the start and stop angles are
        /// ignored, and null gives false.
        /// </summary>
        public bool CompareParameters(Swath3DUInt16 swath)
        {
            if (swath == null) return false;

            if (rangeCells != swath.RangeCells) return false;
            if (vArc != swath.vArc) return false;
            if (hArc != swath.hArc) return false;
            if (hBeams != swath.hBeams) return false;
            if (vBeams != swath.vBeams) return false;

            return true;
        }
        /// <summary>
        /// range is shared, not copied; the sample array is a full copy.
        /// </summary>
        public Object Clone()
        {
            Swath3DUInt16 swath = new Swath3DUInt16
            {
                range = this.range,
                hArc = this.hArc,
                vArc = this.vArc,
                hBeams = this.hBeams,
                vBeams = this.vBeams,
                rangeCells = this.rangeCells,
                vArcStartAngle = this.vArcStartAngle,
                vArcStopAngle = this.vArcStopAngle,
                data = (ushort[,])this.data.Clone()
            };            
            return swath;
        }

    }
}
