/*
 * A custom-painted control that draws a time axis from StartTime to EndTime with minute and hour
 * ticks, a blue box for each stream file's recorded span, and two draggable cursors: lime for the
 * start and red for the end. Times map linearly to x across the width, and the mouse handlers
 * invert that mapping. A press near a cursor selects it, each move updates it and repaints, and
 * release raises StartCursorUpdated or EndCursorUpdated with the cursor's final time.
 * SetNewHeaderInfo replaces the span with the files' range and resets both cursors to its ends.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using ProfilerLib.Data;

namespace ProfilerLib
{
    public class TimeTrackbar : Control
    {
        /// <summary>
        /// Null until SetNewHeaderInfo runs. Once set it is never empty, since that method returns
        /// early on an empty array, and the mouse handlers rely on this when indexing the first and
        /// last entries.
        /// </summary>
        private PSTFile[] streamFileInfo;
        private DateTime startTime;
        private DateTime endTime;
        private DateTime startCursor;
        private DateTime endCursor;
        /// <summary>
        /// At most one of these two flags is set at a time: OnMouseDown sets it and OnMouseUp
        /// clears it.
        /// </summary>
        private bool startCursorSelected;
        private bool endCursorSelected;

        /// <summary>
        /// Setting EndTime also moves the end cursor to it but does not repaint; StartTime does the
        /// same for the start cursor.
        /// </summary>
        public DateTime EndTime
        {
            set
            {
                endTime = value;
                endCursor = endTime;
            }
            get { return endTime; }
        }

        public DateTime StartTime
        {
            set
            {
                startTime = value;
                startCursor = startTime;
            }
            get { return startTime; }
        }

        public event EventHandler<TimeStampEventArgs> StartCursorUpdated;

        public event EventHandler<TimeStampEventArgs> EndCursorUpdated;

        protected void OnStartCursorUpdated(TimeStampEventArgs args)
        {
            StartCursorUpdated?.Invoke(this, args);
        }

        protected void OnEndCursorUpdated(TimeStampEventArgs args)
        {
            EndCursorUpdated?.Invoke(this, args);
        }

        public TimeTrackbar()
        {
            InitializeComponent();

            startTime = DateTime.Now;
            endTime = DateTime.Now.AddHours(2);

            startCursor = startTime;
            endCursor = endTime;
        }

        protected override void OnPaint(PaintEventArgs pe)
        {
            Graphics g = pe.Graphics;
            // The fonts are created on each paint and disposed at the end of it.
            Font hourFont = new Font("Arial", 10, FontStyle.Bold);
            Font minuteFont = new Font("Arial", 8, FontStyle.Regular);
            TimeSpan ts = endTime - startTime;
            // Integer division rounds before the multiply, so a Height of 50 puts the axis at 36
            // and the tops of the short minute ticks at 30.
            int axisY = Height / 4 * 3;
            int minuteTickTop = Height / 8 * 5;

            int textPad = 5;

            g.FillRectangle(Brushes.White, new Rectangle(0, 0, Width, Height));

            //Create the horizontal line
            g.DrawLine(Pens.Black, 0, axisY, Width, axisY);

            // Spreads the span over Width - 1 pixels so that EndTime lands on the last pixel
            // column. For a Width of 201 and a two-hour span, that is 100 pixels per hour.
            double pixelsPerHour = ((double)Width - 1) / ts.TotalHours;

            int totalMinutes = (int)ts.TotalMinutes;

            if (totalMinutes > 0)
            {
                double pixelsPerMinute = ((double)Width - 1) / ts.TotalMinutes;
                double startMinuteToTick = (startTime.TimeOfDay.TotalMinutes - startTime.TimeOfDay.Hours * 60);
                // startMinuteToTick is the minute within the hour including seconds. So 10:23:30
                // gives 23.5, and this offset is (1 - 0.5) times pixelsPerMinute, which is the x
                // of 10:24.
                double firstTickOffsetMinutes = (1.0 - (startMinuteToTick - startTime.TimeOfDay.Minutes)) * pixelsPerMinute;

                // The first tick is always at the next whole minute, 10:24 for 10:23:00 as for
                // 10:23:30, so the first label is the minute after the start's.
                int minute = startTime.Minute + 1;
                if (minute == 60) minute = 0;

                for (int i = 0; i < totalMinutes; i++)
                {
                    // Minute 0 gets no minute tick because the hour loop draws the red hour mark
                    // at that point.
                    if (minute != 0)
                    {
                        float xPos = (float)(firstTickOffsetMinutes + i * pixelsPerMinute);
                        // Every tenth minute gets a long tick reaching up to just below its label,
                        // and the others get short ticks from minuteTickTop down to the axis.
                        if (minute % 10 == 0)
                        {
                            string label = minute.ToString();
                            SizeF size = g.MeasureString(label, minuteFont);
                            g.DrawLine(Pens.Black, xPos, size.Height + textPad, xPos, axisY);
                            g.DrawString(label, minuteFont, Brushes.Black, xPos - size.Width / 2, textPad);
                        }
                        else
                        {
                            g.DrawLine(Pens.Black, xPos, minuteTickTop, xPos, axisY);
                        }
                    }

                    minute++;
                    if (minute == 60) minute = 0;
                }
            }

            // Whole hours in the span, days included, plus one if the hour changes or the end is
            // earlier in the same hour. 10:23 to 12:10 gives 1 + 1 = 2 ticks, at 11 and 12.
            int totalHours = (int)ts.TotalHours;
            if (endTime.Hour != startTime.Hour || endTime.TimeOfDay < startTime.TimeOfDay) totalHours += 1;

            if (totalHours > 0)
            {
                double startHourToTick = (startTime.TimeOfDay.TotalHours - startTime.TimeOfDay.Hours);
                // Same idea per hour: starting at 10:15 leaves 0.75 of an hour, so the first hour
                // tick sits at 0.75 times pixelsPerHour.
                double firstTickOffsetHours = (1.0 - startHourToTick) * pixelsPerHour;

                // The first label is the next whole hour, where the first tick is; 10:23 and 10:00
                // give 11.
                int hour = startTime.Hour + 1;

                for (int i = 0; i < totalHours; i++)
                {
                    string label = hour.ToString();
                    SizeF size = g.MeasureString(label, hourFont);
                    float xPos = (float)(firstTickOffsetHours + i * pixelsPerHour);
                    g.DrawLine(Pens.Red, xPos, size.Height, xPos, axisY);
                    g.DrawString(label, hourFont, Brushes.Red, xPos - size.Width / 2, 0);

                    hour++;
                    // Labels run from 1 to 24 rather than 0 to 23. Starting at 23:10 gives 24 for
                    // midnight, and the next value, 25, wraps to 1.
                    if (hour > 24) hour -= 24;
                }
            }

            //
            // Draw in PST File Info
            //
            if (streamFileInfo != null)
            {
                // Each file becomes a box below the axis. Its left edge is its first frame's
                // offset from startTime and its width is its duration, both at the hour scale.
                for (int i = 0; i < streamFileInfo.Length; i++)
                {
                    TimeSpan diffStart = streamFileInfo[i].FirstFrameTime - startTime;
                    TimeSpan diffDuration = streamFileInfo[i].LastFrameTime - streamFileInfo[i].FirstFrameTime;

                    float start = (float)(diffStart.TotalHours * pixelsPerHour);
                    float end = (float)(diffDuration.TotalHours * pixelsPerHour);
                    g.DrawRectangle(Pens.Blue, start, axisY + 2, end, ((Height - 1) - (axisY + 2)));
                }
            }

            TimeSpan diff = startCursor - startTime;
            float pixelPosition = (float)(diff.TotalHours * pixelsPerHour);
            g.DrawLine(Pens.Lime, pixelPosition, 0, pixelPosition, Height);

            diff = endCursor - startTime;
            pixelPosition = (float)(diff.TotalHours * pixelsPerHour);
            g.DrawLine(Pens.Red, pixelPosition, 0, pixelPosition, Height);

            //
            // Dispose of resources
            //
            hourFont.Dispose();
            minuteFont.Dispose();

            base.OnPaint(pe);
        }

        /// <summary>
        /// Left empty because OnPaint fills the whole control white itself, so the default
        /// background erase is not needed.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
        }

        //
        // Function to modify header times, in the case of an extra
        // or removed stream file
        //
        public void SetNewHeaderInfo(PSTFile[] streamFileInfo)
        {
            // An empty array leaves the span, files and cursors unchanged. Otherwise the span runs
            // from the first entry's FirstFrameTime to the last entry's LastFrameTime, so the
            // array is taken to be in time order. The cursors reset to those ends without raising
            // the cursor events.
            if (streamFileInfo.Length == 0)
                return;

            startTime = streamFileInfo[0].FirstFrameTime;
            endTime = streamFileInfo[streamFileInfo.Length - 1].LastFrameTime;

            this.streamFileInfo = streamFileInfo;

            startCursor = startTime;
            endCursor = endTime;

            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            // Every tick and cursor position scales with Width, so a resize needs a full repaint.
            Invalidate();
            base.OnResize(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // A press grabs a cursor only if it is the nearer one and less than 10 pixels
                // away. On equal distances the end cursor wins. With cursors at 100 and 300, a
                // press at 105 selects the start cursor, and a press at 200 selects neither.
                var SELECTION_WINDOW = 10;

                TimeSpan diff = endTime - startTime;
                // Uses the same Width - 1 scale as OnPaint, so distances are measured against the
                // drawn cursor lines.
                double pixelsPerHour = ((double)Width - 1) / diff.TotalHours;

                diff = startCursor - startTime;
                float SCursorPosition = (float)(diff.TotalHours * pixelsPerHour);

                diff = endCursor - startTime;
                float ECursorPosition = (float)(diff.TotalHours * pixelsPerHour);

                float SDistance = Math.Abs(e.X - SCursorPosition);
                float EDistance = Math.Abs(e.X - ECursorPosition);

                if (SDistance < EDistance)
                {
                    if (SDistance < SELECTION_WINDOW)
                    {
                        startCursorSelected = true;
                    }
                }
                else
                {
                    if (EDistance < SELECTION_WINDOW)
                    {
                        endCursorSelected = true;
                    }
                }
            }

            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Listeners hear only the final position on release, not each intermediate move.
                if (startCursorSelected)
                {
                    startCursorSelected = false;
                    OnStartCursorUpdated(new TimeStampEventArgs(startCursor));
                }
                else if (endCursorSelected)
                {
                    endCursorSelected = false;
                    OnEndCursorUpdated(new TimeStampEventArgs(endCursor));
                }
            }
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Maps x back to a time. A cursor stays put if the move would reach or cross the other
        /// cursor, and is clamped to the first or last frame time of the files, or before any
        /// files to StartTime or EndTime.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (startCursorSelected)
            {
                // Inverts the pixel mapping. With a Width of 200 and a two-hour span, x = 50 is
                // 0.5 hours, which is startTime plus 30 minutes.
                TimeSpan diff = endTime - startTime;
                double pixelsPerHour = Width / diff.TotalHours;
                double hoursDifference = e.X / pixelsPerHour;
                DateTime cursorDate = startTime.AddHours(hoursDifference);
                if (cursorDate.CompareTo(endCursor) < 0)
                {
                    // With no files loaded, first is startTime, so an x below 0, which maps before
                    // the axis start, snaps the cursor to startTime.
                    DateTime first = streamFileInfo != null ? streamFileInfo[0].FirstFrameTime : startTime;
                    TimeSpan deltaDiff = cursorDate - first;
                    if (deltaDiff.TotalHours < 0)
                    {
                        startCursor = first;
                    }
                    else
                    {
                        startCursor = cursorDate;
                    }
                }
                // Repaints on every move while dragging, even when the cursor did not change.
                Invalidate();
            }
            else if (endCursorSelected)
            {
                TimeSpan diff = endTime - startTime;
                double pixelsPerHour = Width / diff.TotalHours;
                double hoursDifference = e.X / pixelsPerHour;
                DateTime cursorDate = startTime.AddHours(hoursDifference);
                if (cursorDate.CompareTo(startCursor) > 0)
                {
                    // Mirror of the start case: times after the last file's last frame, or after
                    // endTime when there are no files, snap to that bound.
                    DateTime last = streamFileInfo != null ? streamFileInfo[streamFileInfo.Length - 1].LastFrameTime : endTime;
                    TimeSpan deltaDiff = cursorDate - last;
                    if (deltaDiff.TotalHours > 0)
                    {
                        endCursor = last;
                    }
                    else
                    {
                        endCursor = cursorDate;
                    }
                }
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Disposes the designer container only on an explicit Dispose, not on the finalizer path.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion
    }
}
