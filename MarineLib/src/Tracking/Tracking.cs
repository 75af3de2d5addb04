using System;
using System.Collections.Generic;
using System.Drawing;

namespace MarineLib.Tracking
{
    /// <summary>
    /// Groups above-threshold swath cells into targets, one frame per call, and keeps the target
    /// lists of the most recent frames.
    /// </summary>
    public class Tracking
    {
        #region Variables
        // How many frames a target must be in to be tracked
        private int frames = 2;
        // A list of possible targets (to-be-targets) for each frame
        private List<List<Target>> targetList = new List<List<Target>>();
        // The swath containing the latest found targets
        private Data.Swath<ushort> swath = new Data.Swath<ushort>(540, 30);
        // Unique identifier for each Target
        private long idCounter;
        // Threshold above which to become a target
        private ushort threshold;
        // The size of target (in SwathPoint size) that is required to demonstrate a clear obstacle.
        private int minTargetSize;
        // The angle off of the 0-degree line the boat points. For example, when pointing directly West, this would be 180.
        private double offsetAngle;
        #endregion Variables

        #region Properties
        public double OffsetAngle { get { return offsetAngle; } set { offsetAngle = value; } }
        public MarineLib.Data.Swath<ushort> TargetSwath { get { return swath; } }
        /// <summary>
        /// Null until FindTargets has run once.
        /// </summary>
        public List<Target> LatestTargetList { get { if (targetList.Count > 0) { return (targetList[targetList.Count - 1]); } else { return null; } } }
        public ushort Threshold { get { return threshold; } set { threshold = value; } }
        #endregion Properties

        /// <summary>
        /// One-pass grouping of connected points. Range cells are the rows and sectors the columns.
        /// Each point joins an already visited neighbour, checked in this order: the same row's
        /// previous sector, then the previous row at sectors -1, 0 and +1.
        /// </summary>
        public void FindTargets(Data.Swath<ushort> data)
        {
            swath = new MarineLib.Data.Swath<ushort>(data.RangeCells, data.Sectors);

            // Targets
            List<List<SwathPoint>> targets = new List<List<SwathPoint>>();
            // Group 0 stays empty, so every real group index is at least 1. The size filter below
            // drops group 0.
            targets.Add(new List<SwathPoint>());

            bool[] currentSectors;
            int[] currentMaterials;

            // The previous row's flags and group indexes. They are all false on the first row, so
            // nothing joins backwards there.
            bool[] lastDataArea = new bool[data.Sectors];
            int[] lastDataMaterial = new int[data.Sectors];

            SwathPoint currentArea = new SwathPoint();

            // Find Vertical Areas that are similar
            for (int cell = 0; cell < data.RangeCells; cell++)
            {
                // This row's above-threshold flags and group indexes, per sector.
                currentMaterials = new int[data.Sectors];
                currentSectors = new bool[data.Sectors];

                for (int sector = 0; sector < data.Sectors; sector++)
                {
                    // Strictly greater: a reading equal to threshold belongs to no target.
                    if (data.GetData(sector, cell) > threshold)
                    {
                        currentArea.Sector = sector;
                        currentArea.RangeCell = cell;
                        currentSectors[sector] = true;

                        // Area above is joinable
                        if (sector > 0 && currentSectors[sector - 1])
                        {
                            targets[currentMaterials[sector - 1]].Add(new SwathPoint(currentArea));
                            currentMaterials[sector] = currentMaterials[sector - 1];

                            // Area below is joinable (a "U" shape)
                            if (sector < data.Sectors - 1 && lastDataArea[sector + 1] && !lastDataArea[sector] && cell > 0 && lastDataMaterial[sector + 1] != currentMaterials[sector])
                            {
                                // Reached when the point joins its same-row group and also touches
                                // a different group at sector + 1 of the previous row. The two
                                // groups are merged.
                                int lower;
                                int upper;
                                // Keep the lower index. Removing the higher one shifts only the
                                // indexes above it, so the kept group's index stays valid.
                                if (currentMaterials[sector] < lastDataMaterial[sector + 1])
                                {
                                    lower = currentMaterials[sector];
                                    upper = lastDataMaterial[sector + 1];
                                }
                                else
                                {
                                    lower = lastDataMaterial[sector + 1];
                                    upper = currentMaterials[sector];
                                }

                                // Join the below area with the current area
                                targets[lower].AddRange(targets[upper]);
                                // remove the below area
                                targets[upper].Clear();
                                targets.RemoveAt(upper);

                                // change the indexes of the sectors in the currentMaterials array accordingly
                                for (int i = 0; i < data.Sectors; i++)
                                {
                                    // Both rows' index arrays must be renumbered, or later lookups
                                    // reach the wrong group or run past the list. When 2 and 5
                                    // merge, entries of 5 become 2, and 6 and 7 become 5 and 6.
                                    if (currentMaterials[i] == upper)
                                    {
                                        currentMaterials[i] = lower;
                                    }
                                    else if (currentMaterials[i] > upper)
                                    {
                                        currentMaterials[i]--;
                                    }

                                    if (lastDataMaterial[i] == upper)
                                    {
                                        lastDataMaterial[i] = lower;
                                    }
                                    else if (lastDataMaterial[i] > upper)
                                    {
                                        lastDataMaterial[i]--;
                                    }
                                }
                            }
                        }
                        // Area below is joinable
                        else if (sector > 0 && lastDataArea[sector - 1] && cell > 0)
                        {
                            // Diagonal link to the previous row at sector - 1.
                            targets[lastDataMaterial[sector - 1]].Add(new SwathPoint(currentArea));
                            currentMaterials[sector] = lastDataMaterial[sector - 1];

                            // Area here is at the bottom of a "U" shape
                            if (sector < data.Sectors - 1 && lastDataArea[sector + 1] && !lastDataArea[sector] && sector < data.Sectors - 1 && lastDataMaterial[sector + 1] != currentMaterials[sector])
                            {
                                // Same merge as above, for a point that first joined the previous
                                // row diagonally.
                                int lower;
                                int upper;
                                if (currentMaterials[sector] < lastDataMaterial[sector + 1])
                                {
                                    lower = currentMaterials[sector];
                                    upper = lastDataMaterial[sector + 1];
                                }
                                else
                                {
                                    lower = lastDataMaterial[sector + 1];
                                    upper = currentMaterials[sector];
                                }

                                //Combine the upper and lower areas with the current area
                                targets[lower].AddRange(targets[upper]);
                                // Remove upper area
                                targets[upper].Clear();
                                targets.RemoveAt(upper);

                                // Change indexes in the currentMaterials array as neccessary
                                for (int i = 0; i < data.Sectors; i++)
                                {
                                    if (currentMaterials[i] == upper)
                                    {
                                        currentMaterials[i] = lower;
                                    }
                                    else if (currentMaterials[i] > upper)
                                    {
                                        currentMaterials[i]--;
                                    }

                                    if (lastDataMaterial[i] == upper)
                                    {
                                        lastDataMaterial[i] = lower;
                                    }
                                    else if (lastDataMaterial[i] > upper)
                                    {
                                        lastDataMaterial[i]--;
                                    }
                                }
                            }
                        }
                        // Area to the left is not joinable, but there is a joinable area below it
                        else if (lastDataArea[sector] && cell > 0)
                        {
                            targets[lastDataMaterial[sector]].Add(new SwathPoint(currentArea));
                            currentMaterials[sector] = lastDataMaterial[sector];
                        }
                        // Area to the right is not joinable, but there is a joinable area below it
                        else if (sector < data.Sectors - 1 && lastDataArea[sector + 1] && cell > 0)
                        {
                            targets[lastDataMaterial[sector + 1]].Add(new SwathPoint(currentArea));
                            currentMaterials[sector] = lastDataMaterial[sector + 1];
                        }
                        // No joinable areas
                        else
                        {
                            // A new group is appended, so its index is the last one in the list.
                            targets.Add(new List<SwathPoint>());
                            targets[targets.Count - 1].Add(new SwathPoint(currentArea));
                            currentMaterials[sector] = targets.Count - 1;
                        }
                    }
                }

                // Save the data of current area
                lastDataArea = (bool[])currentSectors.Clone();
                // This row becomes the previous row for the next range cell.
                lastDataMaterial = (int[])currentMaterials.Clone();
            }

            // This call's targets go into the newly added last list. Once there are more than
            // frames lists, the oldest is removed.
            targetList.Add(new List<Target>());
            if (targetList.Count > frames)
            {
                targetList[0].Clear();
                targetList.RemoveAt(0);
            }

            double[] dx = new double[swath.Sectors];
            double arcRad = swath.Arc * Math.PI / 180.0;
            for (int f = 0; f < swath.Sectors; f++)
            {
                dx[f] = Math.Cos(offsetAngle);
            }

            // Keep only targets with more than minTargetSize points
            for (int i = 0; i < targets.Count; i++)
            {
                // Strict comparison: a group needs at least minTargetSize + 1 points.
                if (targets[i].Count > minTargetSize)
                {
                    Target currentTarget = new Target();

                    SwathPoint currentCentre = new SwathPoint();
                    // Starts at the group's first point with zero size. A point left of X or above Y
                    // moves it and widens or heightens the rectangle, so its right and bottom edges
                    // stay.
                    Rectangle currentRectangle = new Rectangle(targets[i][0].Sector, targets[i][0].RangeCell, 0, 0);
                    // Every real range cell is below int.MaxValue. The closest point is the one
                    // with the smallest range cell, and the first one wins a tie.
                    SwathPoint currentClosest = new SwathPoint(int.MaxValue, int.MaxValue);

                    // Find rectangle that encapsulates all of our SwathPoints
                    for (int j = 0; j < targets[i].Count; j++)
                    {
                        if (targets[i][j].RangeCell < currentClosest.RangeCell)
                        {
                            currentClosest = targets[i][j];
                        }

                        if (targets[i][j].Sector < currentRectangle.X)
                        {
                            currentRectangle.Width += currentRectangle.X - targets[i][j].Sector;
                            currentRectangle.X = targets[i][j].Sector;
                        }
                        else if (targets[i][j].Sector > currentRectangle.Right)
                        {
                            currentRectangle.Width = targets[i][j].Sector - currentRectangle.X;
                        }

                        if (targets[i][j].RangeCell < currentRectangle.Y)
                        {
                            currentRectangle.Height += currentRectangle.Y - targets[i][j].RangeCell;
                            currentRectangle.Y = targets[i][j].RangeCell;
                        }
                        else if (targets[i][j].RangeCell > currentRectangle.Bottom)
                        {
                            currentRectangle.Height = targets[i][j].RangeCell - currentRectangle.Y;
                        }

                        currentCentre.Sector += targets[i][j].Sector;
                        currentCentre.RangeCell += targets[i][j].RangeCell;

                        swath.SetData(targets[i][j].Sector, targets[i][j].RangeCell, 255);
                    }

                    currentTarget.ClosestPoint = new SwathPoint(currentClosest);
                    // Integer mean, truncated: sectors 3, 4 and 4 give 11 / 3 = 3. Count is above
                    // zero here because the group passed the size check.
                    currentCentre.Sector = currentCentre.Sector / targets[i].Count;
                    currentCentre.RangeCell = currentCentre.RangeCell / targets[i].Count;
                    currentTarget.Centre = new SwathPoint(currentCentre);
                    currentTarget.Rect = currentRectangle;
                    currentTarget.Size = targets[i].Count;
                    targetList[targetList.Count - 1].Add(currentTarget);
                }
            }
        }
    }
}
