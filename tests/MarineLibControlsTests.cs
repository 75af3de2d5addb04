/*
 * Renders the Windows Forms controls into bitmaps and checks chosen pixels. It drives the controls
 * by calling their protected mouse handlers through reflection, and it answers their context menus
 * and dialogs from inside the modal loops those open. Draw, Mouse, Drag, RightClick and Px are
 * shared by every test, and each test feeds data first, then draws, then reads pixels. Other tests
 * check palette colour mapping, shade and TVG tables, timers stopping on Dispose, saving the log
 * and the time trackbar over recorded files on disk.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using System.Windows.Forms;
using MarineLib;
using MarineLib.Controls;
using MarineLib.Data.Processing;
using MarineLib.Graph;
using MarineLib.Logger;
using MarineLib.Palette;
using MarineLib.Peripherals.MRU;
using ProfilerLib;
using ProfilerLib.Data;
using ProfilerLib.PipeProfiler;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The Windows Forms controls drawn to bitmaps and driven through their mouse handlers (under xvfb-run).
    /// </summary>
    public class MarineLibControlsTests
    {
        /// <summary>
        /// Grey palette file expected beside the test assembly under Palettes; several tests load
        /// it, so its colours fix the grey levels asserted.
        /// </summary>
        static readonly string GreyPal = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Palettes", "Grey.pal");
        /// <summary>
        /// Colours kept as ARGB integers so they compare directly with what Px returns.
        /// </summary>
        static readonly int Red = Color.Red.ToArgb(), Black = Color.Black.ToArgb();

        /// <summary>
        /// Renders the control at its current size into a new bitmap without showing it on screen.
        /// </summary>
        static Bitmap Draw(Control c)
        {
            Bitmap b = new Bitmap(c.Width, c.Height);
            c.DrawToBitmap(b, new Rectangle(0, 0, c.Width, c.Height));
            return b;
        }

        /// <summary>
        /// Calls the named protected handler, such as OnMouseDown, directly with a one-click event,
        /// so it runs synchronously on the calling thread without passing through the message
        /// queue.
        /// </summary>
        static void Mouse(Control c, string handler, int x, int y, MouseButtons button = MouseButtons.Left)
        {
            typeof(Control).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(c, new object[] { new MouseEventArgs(button, 1, x, y, 0) });
        }

        // Under Mono ContextMenu.Show runs the menu's own message loop. A message posted before the right-click is
        // handled inside it: it reads the items, closes the menu and chooses one as a click on it does.
        static string[] RightClick(Control c, int x, int y, string choose)
        {
            // Stays null if no menu loop runs the posted delegate before the method returns.
            string[] items = null;
            // BeginInvoke needs a window handle, so the handle is created first.
            c.CreateControl();
            c.BeginInvoke((Action)(() =>
            {
                BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                // ActiveTracker, TopMenu and Deactivate are not public, so they are reached by
                // reflection with every instance binding flag.
                object tracker = typeof(Control).GetProperty("ActiveTracker", all).GetValue(c);
                Menu menu = (Menu)tracker.GetType().GetField("TopMenu", all).GetValue(tracker);
                items = menu.MenuItems.Cast<MenuItem>().Select(i => i.Text).ToArray();
                // The menu is closed before the click so ContextMenu.Show can return once the
                // click handler has run; a choice of null, or a text no item has, clicks nothing.
                tracker.GetType().GetMethod("Deactivate", all).Invoke(tracker, null);
                menu.MenuItems.Cast<MenuItem>().FirstOrDefault(i => i.Text == choose)?.PerformClick();
            }));
            // One of these handlers opens the menu, and its loop runs the posted delegate, so the
            // items are filled in by the time both calls return.
            Mouse(c, "OnMouseDown", x, y, MouseButtons.Right);
            Mouse(c, "OnMouseUp", x, y, MouseButtons.Right);
            return items;
        }

        /// <summary>
        /// Passes through the midpoint before the end, so a handler that tracks movement step by
        /// step sees the drag; from 153,106 to 153,156 it passes 153,131.
        /// </summary>
        static void Drag(Control c, int x, int y, int toX, int toY)
        {
            Mouse(c, "OnMouseDown", x, y);
            Mouse(c, "OnMouseMove", (x + toX) / 2, (y + toY) / 2);
            Mouse(c, "OnMouseMove", toX, toY);
            Mouse(c, "OnMouseUp", toX, toY);
        }

        static int Px(Bitmap b, int x, int y) { return b.GetPixel(x, y).ToArgb(); }

        [Fact]
        public void GaugesAndLabelsDrawTheirValues()
        {
            // 12..40 on a 240 px tube: 8.57 px a degree, the large ticks at 20, 30, 40, the column at 26.
            Bitmap t = Draw(new TemperatureGuage { Min = 12, Max = 40, Value = 26, Size = new Size(80, 290) });
            // The red at row 125 and the dark grey at row 115 bracket the top of the column at 26
            // degrees.
            Assert.Equal(new[] { Black, Color.White.ToArgb(), Red, Color.DarkGray.ToArgb() },
                new[] { Px(t, 8, 171), Px(t, 8, 222), Px(t, 19, 125), Px(t, 19, 115) });

            Bitmap l = Draw(new LevelGuage { NeedleAngle = 30, NeedleColor = Color.Red, Size = new Size(200, 100) });
            // Searches a 4 by 3 block where the needle at 30 degrees passes rather than one pixel,
            // so the check survives a pixel's shift in the drawn line.
            Assert.Contains(Red, from x in Enumerable.Range(117, 4) from y in Enumerable.Range(66, 3) select Px(l, x, y));

            ColorGroupBox box = new ColorGroupBox { Text = "Level", BorderColor = Color.Blue, Size = new Size(200, 100) };
            // The border colour is looked for at the left edge of the display rectangle, 60 px
            // down.
            Assert.Equal(Color.Blue.ToArgb(), Px(Draw(box), box.DisplayRectangle.X, 60));

            // Turned by 270 degrees the text stands upright.
            Bitmap a = Draw(new AdvancedLabel { Text = "Depth (m)", Size = new Size(40, 100) });
            // Ink is every pixel whose red channel is below 100; its spread is over three times
            // taller than wide only if the text runs vertically.
            var ink = (from x in Enumerable.Range(0, 40) from y in Enumerable.Range(0, 100) where a.GetPixel(x, y).R < 100 select new Point(x, y)).ToList();
            Assert.True(ink.Max(p => p.Y) - ink.Min(p => p.Y) > 3 * (ink.Max(p => p.X) - ink.Min(p => p.X)));
            // At 135 degrees the text's box, w by h, needs 0.707 (w + h) each way.
            Size flat = new AdvancedLabel { Text = "Depth (m)", Angle = 0 }.GetPreferredSize(Size.Empty);
            Size turned = new AdvancedLabel { Text = "Depth (m)", Angle = 135 }.GetPreferredSize(Size.Empty);
            // The bounds of 0.7 and 0.75 of (w + h), less a pixel for rounding, bracket 0.707 (w +
            // h), and the height must match the width within a pixel.
            Assert.InRange(turned.Width, (flat.Width + flat.Height) * 7 / 10 - 1, (flat.Width + flat.Height) * 3 / 4);
            Assert.InRange(turned.Height, turned.Width - 1, turned.Width + 1);
        }

        [Fact]
        public void GraphsPlotValuesAgainstTheirAxes()
        {
            // A y axis of 10..30 puts the value 20 half way up.
            AScan aScan = new AScan { Size = new Size(300, 200) };
            // On 200 px rows, 0 to 199, the range 10..30 puts 20 on row 99.
            aScan.SetYAxis(10, 30);
            aScan.UpdateData(Enumerable.Repeat(20.0, 50).ToArray());
            Assert.Equal(Red, Px(Draw(aScan), 150, 99));

            SysTimestampedGraph graph = new SysTimestampedGraph();
            // Two points at 20, 30 s apart, so both scrolling graphs draw through the middle of a
            // 10..30 axis, where x 220 lies.
            graph.AddPoint(20, DateTime.Now.AddSeconds(-30));
            graph.AddPoint(20, DateTime.Now);
            Assert.Equal(Red, Px(Draw(new ScrollingTimeGraph { Size = new Size(300, 200), YAxisMin = 10, YAxisMax = 30, GraphList = { graph } }), 220, 100));
            Assert.Equal(Red, Px(Draw(new ScrollingSysTimeGraph { Size = new Size(300, 200), YAxisMin = 10, YAxisMax = 30, GraphList = { graph } }), 220, 100));
            // A graph with its points goes through binary serialization.
            using (MemoryStream m = new MemoryStream())
            {
                new BinaryFormatter().Serialize(m, graph);
                m.Position = 0;
                Assert.Equal(graph.Points, ((SysTimestampedGraph)new BinaryFormatter().Deserialize(m)).Points);
            }

            // Two pings through the grey palette: the newest is row 0.
            ScrollingSideScanDisplay sideScan = new ScrollingSideScanDisplay { Size = new Size(200, 300), Palette = BasePalette.FromFile(GreyPal) };
            // With a range of 10 across 200 px, x = -5 maps to (-5 + 10) / 20 * 200 = 50 and x = 5
            // to 150; the second ping takes row 0 and pushes the first to row 1.
            sideScan.SetPoints(new[] { new PointF(-5, 0) }, new ushort[] { 16384 }, 10);
            sideScan.SetPoints(new[] { new PointF(5, 0) }, new ushort[] { 32767 }, 10);
            Bitmap s = Draw(sideScan);
            Assert.Equal(new[] { Color.FromArgb(252, 252, 252).ToArgb(), Color.FromArgb(124, 124, 124).ToArgb() }, new[] { Px(s, 150, 0), Px(s, 50, 1) });
            // 300 pings, the oldest ten white, on a 150 px display: stretched, they fill its bottom rows.
            ScrollingSideScanDisplay half = new ScrollingSideScanDisplay { Size = new Size(200, 150), Palette = BasePalette.FromFile(GreyPal) };
            // 300 pings over 150 rows is two pings a row, so the ten oldest fill the last five
            // rows, 145 to 149, and row 147 shows white.
            for (int i = 0; i < 300; i++)
                half.SetPoints(new[] { new PointF(5, 0) }, new[] { (ushort)(i < 10 ? 32767 : 0) }, 10);
            Assert.Equal(Color.FromArgb(252, 252, 252).ToArgb(), Px(Draw(half), 150, 147));

            XYSpaceGraph xy = new XYSpaceGraph { Size = new Size(200, 200) };
            // Point (0, -50) with ranges of 100 lands at 99,100 on the 200 px graph; 16384 takes
            // colour 127, as in the PaletteUInt16 check.
            xy.SetPoints(new[] { new PointF(0, -50) }, new ushort[] { 16384 }, 100, 100);
            Assert.Equal(new BasePalette().Colours[127].ToArgb(), Px(Draw(xy), 99, 100));

            Waterfall waterfall = new Waterfall { Size = new Size(200, 100), XAxisMax = 10 };
            // Minimized to no size and restored.
            waterfall.Size = Size.Empty;
            waterfall.Size = new Size(200, 100);
            waterfall.SetData(new double[1, 10]);
            Assert.Equal(Black, Px(Draw(waterfall), 0, 85));
        }

        [Fact]
        public void TVGCtrlPointDraggedRecomputesTheTable()
        {
            // 281 px less the 25 px margin: one pixel a table unit on both axes.
            TVGCtrl tvg = new TVGCtrl { Size = new Size(281, 281) };
            // A point's pixel is 25 + x across and 256 - y down: (128, 150) sits at 153,106, and
            // 156 down means y = 100.
            tvg.SetPoints(new List<Point> { new Point(0, 40), new Point(128, 150), new Point(255, 220) });
            int modified = 0;
            // Counts GraphModified raises, so the drag must raise it exactly once.
            tvg.GraphModified += (s, e) => modified++;

            Drag(tvg, 153, 106, 153, 156);
            Assert.Equal(new Point(128, 100), tvg.Points[1]);
            Assert.Equal(1, modified);
            Assert.Equal(100, tvg.TvgArray[127]);
            // The table is recomputed from all three points and must match CalculateTVGArray on
            // the moved set.
            Assert.Equal(TVGCtrl.CalculateTVGArray(new List<Point> { new Point(0, 40), new Point(128, 100), new Point(255, 220) }), tvg.TvgArray);

            // After a right-click on a point and no menu choice, a right-click or a press on empty space takes no point.
            RightClick(tvg, 153, 156, null);
            // Only Add Point is offered, with no Remove Point, so the earlier right-click left no
            // point held.
            Assert.Equal(new[] { "Add Point" }, RightClick(tvg, 200, 200, null));
            RightClick(tvg, 153, 156, null);
            // Dragging from empty space must leave point 1 where it was.
            Drag(tvg, 200, 200, 210, 150);
            Assert.Equal(new Point(128, 100), tvg.Points[1]);

            // A GraphModified handler reads the table of the points after the menu's change.
            byte[] seen = null;
            tvg.GraphModified += (s, e) => seen = (byte[])tvg.TvgArray.Clone();
            // 89 = 25 + 64 and 156 = 256 - 100, so Add Point puts (64, 100) there, appended after
            // the three existing points as index 3.
            RightClick(tvg, 89, 156, "Add Point");
            Assert.Equal(new Point(64, 100), tvg.Points[3]);
            Assert.Equal(TVGCtrl.CalculateTVGArray(tvg.Points), seen);
            // Removing it at the same place leaves three points, and the handler again sees the
            // table already recomputed.
            RightClick(tvg, 89, 156, "Remove Point");
            Assert.Equal(3, tvg.Points.Count);
            Assert.Equal(TVGCtrl.CalculateTVGArray(tvg.Points), seen);
        }

        [Fact]
        public void ScrollingGraphsRepaintOnTheirThreadUntilDisposed()
        {
            // Each second's tick invalidates the graph on the thread that made it.
            ConcurrentQueue<string> ticks = new ConcurrentQueue<string>();
            Control[] graphs = { new ScrollingTimeGraph(), new ScrollingSysTimeGraph() };
            foreach (Control graph in graphs)
            {
                // CreateControl gives each graph a handle made on this thread.
                graph.CreateControl();
                graph.Invalidated += (s, e) => ticks.Enqueue(s.GetType().Name + " " + Thread.CurrentThread.ManagedThreadId);
            }
            // Pumps this thread's messages every 10 ms for at most 5 s, stopping once both graph
            // types have been invalidated.
            for (DateTime end = DateTime.Now.AddSeconds(5); DateTime.Now < end && ticks.Select(t => t.Split(' ')[0]).Distinct().Count() < 2; Thread.Sleep(10))
                Application.DoEvents();
            string me = " " + Thread.CurrentThread.ManagedThreadId;
            // The distinct entries must be exactly the two types with this thread's id, so no
            // invalidation ran on another thread.
            Assert.Equal(new[] { "ScrollingSysTimeGraph" + me, "ScrollingTimeGraph" + me }, ticks.Distinct().OrderBy(t => t));

            // Disposed, they stop their timers.
            foreach (Control graph in graphs)
            {
                graph.Dispose();
                // The private timer field is read by reflection; a timer still enabled after
                // Dispose fails the check.
                Assert.False(((System.Timers.Timer)graph.GetType().GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(graph)).Enabled);
            }
        }

        [Fact]
        public void PalettesLoadFilesAndMapAmplitudes()
        {
            BasePalette loaded = new BasePalette();
            loaded.Load(GreyPal);
            Assert.Equal(Color.FromArgb(100, 100, 100), loaded.Colours[100]);
            Assert.Equal(Color.FromArgb(252, 252, 252), BasePalette.FromFile(GreyPal).Colours[255]);
            // A file cut short leaves the palette, its name and its Updated event alone.
            string shortPal = Path.Combine(Path.GetTempPath(), "MarineLibControlsTests.pal");
            // Only the first 100 lines are copied, too few for a whole palette.
            File.WriteAllLines(shortPal, File.ReadAllLines(GreyPal).Take(100));
            BasePalette kept = new BasePalette();
            int updated = 0;
            kept.Updated += (s, e) => updated++;
            kept.Load(shortPal);
            Assert.Equal(new BasePalette().Colours, kept.Colours);
            Assert.Equal("Auto Generated Palette", kept.Filename);
            Assert.Equal(0, updated);
            DepthPalette depth = DepthPalette.FromFile(GreyPal);
            Assert.Equal(Color.FromArgb(124, 124, 124).ToArgb(), depth.GetDepthColour(0));

            // 8-bit data with 10 % padding at each end and a colour step of 4.
            PaletteByte bytes = new PaletteByte { MaximumAmplitude = 255, StartPadding = 0.1, EndPadding = 0.1, ColourStep = 4 };
            // Padding is 25.5 at each end of 0..255: 10 falls in the lower band and takes colour
            // 0, 250 falls in the upper band and takes 252, the top colour on a step of 4, and 128
            // keeps its own colour.
            Assert.Equal(new[] { bytes.Colours[0], bytes.Colours[128], bytes.Colours[252] }, bytes.GetColourArray(new byte[] { 10, 128, 250 }));
            PaletteUInt16 words = new PaletteUInt16();
            // 16384 takes colour 127, the same index XYSpaceGraph draws for it.
            Assert.Equal(words.Colours[127].ToArgb(), words.GetColourIntArray(new ushort[] { 16384 })[0]);
            ALawPalette aLaw = new ALawPalette();
            Assert.Equal(new[] { 228, 19, 0 }.Select(i => aLaw.Colours[i].ToArgb()), aLaw.GetColourIntArray(new ushort[] { 16384, 64, 65535 }));

            // Dragging down from the top widens the end padding, up from the bottom the start padding.
            BasePaletteCtrl ctrl = new BasePaletteCtrl { Size = new Size(40, 300) };
            // On a 300 px control the 60 px drag is 0.2 of the height and the 30 px drag 0.1.
            Drag(ctrl, 20, 10, 20, 70);
            Drag(ctrl, 20, 290, 20, 260);
            Assert.Equal(0.2, ctrl.Palette.EndPadding, 3);
            Assert.Equal(0.1, ctrl.Palette.StartPadding, 3);
            Bitmap b = Draw(ctrl);
            // Row 50 lies inside the top 60 px of end padding and shows the top colour; row 280
            // lies inside the bottom 30 px and shows colour 0.
            Assert.Equal(new[] { ctrl.Palette.Colours[255].ToArgb(), ctrl.Palette.Colours[0].ToArgb() }, new[] { Px(b, 20, 50), Px(b, 20, 280) });

            // On a 256 px control the top row shows the last colour.
            Assert.Equal(loaded.Colours[255].ToArgb(), Px(Draw(new PaletteCtrl { Palette = loaded, Size = new Size(40, 256) }), 30, 0));

            // All depths 0 fall on colour 127, whose bar then spans the width.
            DepthPaletteHistogram histogram = new DepthPaletteHistogram { Palette = depth, Size = new Size(200, 282) };
            // A 10 by 10 array of zeros puts every depth in one bin.
            histogram.CalculateDistribution(new float[10, 10]);
            Assert.Equal(depth.Colours[127].ToArgb(), Px(Draw(histogram), 195, 129));
        }

        [Fact]
        public void ShadeCtrlWindowTypeAndShadeTables()
        {
            ShadeCtrl shade = new ShadeCtrl();
            // A new control starts with the rectangular window.
            Assert.Equal(WindowFunctionType.Rectangular, shade.GetSelectedWindowType());
            shade.SetWindowType(WindowFunctionType.Triangle);
            Assert.Equal(WindowFunctionType.Triangle, shade.GetSelectedWindowType());

            Assert.All(ShadeCtrl.CalculateShadeArray(WindowFunctionType.Rectangular, 500), w => Assert.Equal(500, w));
            short[] hamming = ShadeCtrl.CalculateShadeArray(WindowFunctionType.Hamming, (short)1000);
            Assert.Equal(new short[] { 80, 999, 999, 80 }, new[] { hamming[0], hamming[31], hamming[32], hamming[63] });
            // The triangle rises by max/32 a line to max at lines 31 and 32, then falls back.
            short[] triangle = ShadeCtrl.CalculateShadeArray(WindowFunctionType.Triangle, (short)32767);
            Assert.Equal(new short[] { 1023, 31743, 32767, 32767, 31743, 1023 }, new[] { 0, 30, 31, 32, 33, 63 }.Select(i => triangle[i]));
            Assert.Equal(int.MaxValue, ShadeCtrl.CalculateShadeArray(WindowFunctionType.Triangle, int.MaxValue)[31]);
        }

        [Fact]
        public void SPGraphEditorPlacesDragsAndRemovesNodes()
        {
            SPGraphEditor editor = new SPGraphEditor { Size = new Size(800, 400), BackColor = Color.White };
            // On empty canvas both Add items are offered; Add Filter makes the start node at
            // 400,200 of 800 by 400, stored as 0.5, 0.5 of the size.
            Assert.Equal(new[] { "Add Arithmetic Operation", "Add Filter" }, RightClick(editor, 400, 200, "Add Filter"));
            SPNode node = editor.SPGraph.StartNode;
            Assert.Equal(new PointF(0.5f, 0.5f), node.Position);

            // Dragging by 80 and 40 px moves the node to 480 / 800 = 0.6 and 240 / 400 = 0.6.
            Drag(editor, 400, 200, 480, 240);
            Assert.Equal(0.6, node.Position.X, 4);
            Assert.Equal(0.6, node.Position.Y, 4);
            Bitmap b = Draw(editor);
            Assert.Equal(new[] { Black, Black }, new[] { Px(b, 380, 240), Px(b, 240, 220) });

            // A right-click on a node offers Remove Node, which takes it out of the graph and the drawing.
            RightClick(editor, 600, 100, "Add Arithmetic Operation");
            // The new node draws blue at its click point, and white shows there again once it is
            // removed.
            Assert.Equal(Color.Blue.ToArgb(), Px(Draw(editor), 600, 100));
            Assert.Contains("Remove Node", RightClick(editor, 600, 100, "Remove Node"));
            // Only the start node remains in NodeList.
            Assert.Equal(new[] { node }, editor.SPGraph.NodeList);
            Assert.Equal(Color.White.ToArgb(), Px(Draw(editor), 600, 100));
        }

        [Fact]
        public void LogFormShowsLinesLiveAndSavesTheLog()
        {
            string file = Path.Combine(Path.GetTempPath(), "MarineLibControlsTests.log.txt");
            // Deleted first so a file from an earlier run cannot pass the final comparison.
            File.Delete(file);
            LogForm form = new LogForm();
            form.Show();
            // The form shows a line written to the shared Logger.Instance while it is open, with
            // no refresh called.
            Logger.Instance.WriteLine("sonar head found");
            Assert.EndsWith(" sonar head found" + Environment.NewLine, form.Controls.OfType<RichTextBox>().Single().Text);

            // A timer answers the save dialog: it types the name and presses Save.
            System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 200 };
            // The timer ticks on this thread inside the dialog's modal loop; it waits for a form
            // titled Save As, fills the empty file name box, presses Save and stops itself so it
            // acts only once.
            answer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Save As");
                if (dialog == null)
                    return;
                answer.Stop();
                dialog.Controls.OfType<ComboBox>().First(c => c.Text == "").Text = file;
                dialog.Controls.OfType<Button>().First(c => c.Text == "Save").PerformClick();
            };
            answer.Start();
            // When this click returns the dialog has closed, and the file is expected on disk.
            form.Controls.OfType<Button>().Single(c => c.Text == "Save").PerformClick();
            form.Close();
            // The saved file holds the whole log, exactly as GetLog returns it.
            Assert.Equal(Logger.Instance.GetLog(), File.ReadAllText(file));
        }

        [Fact]
        public void TeledyneMRUDisplayShowsTheState()
        {
            TeledyneMRUDisplay display = new TeledyneMRUDisplay();
            // Angles in radians show as degrees, pi/2 as 90 and -pi/4 as -45; accelerations and
            // heave show rounded to the digits listed below.
            display.UpdateMRUState((MRUState)new TeledyneMRUState { StatusFlag = 'A', HorizontalAcceleration = 0.0123, VerticalAcceleration = -0.5, Heave = 1.234, Pitch = Math.PI / 2, Roll = -Math.PI / 4 });
            // The expected texts need only be among the boxes' texts, whatever the other boxes
            // hold.
            Assert.Subset(new HashSet<string>(display.Controls.OfType<TextBox>().Select(t => t.Text)), new HashSet<string> { "A", "0.012", "-0.5", "1.23", "90", "-45" });
            display.UpdateMRUState(new MRUState());
            // A base MRUState rather than a TeledyneMRUState shows N/A.
            Assert.Contains("N/A", display.Controls.OfType<TextBox>().Select(t => t.Text));
        }

        [Fact]
        public void TimeTrackbarCursorsOverRecordedFiles()
        {
            // Two files, 10:00-10:20 and 11:00-11:40: 6 px a minute on a 601 px bar.
            string dir = Path.Combine(Path.GetTempPath(), "MarineLibControlsTests.pst");
            // Starts from an empty directory so only this test's files are found.
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            PSTFileSave save = new PSTFileSave { AutosaveEnabled = true, AutosavePath = dir, SerialNumber = 1234, DeviceInfo = new PipeProfilerDeviceInfo() };
            DateTime t0 = new DateTime(2026, 3, 1, 10, 0, 0);
            // Frames at 0 and 20 min, a stop, then 60 and 100 min make two files of two frames
            // each, 10:00-10:20 and 11:00-11:40.
            foreach (int minute in new[] { 0, 20, -1, 60, 100 })
            {
                if (minute < 0)
                    save.StopSaving();
                else
                    save.SaveData(new FullDataFrame(t0.AddMinutes(minute), new ScanningParameters(), new byte[16]));
            }
            save.StopSaving();
            // Only files whose header reads are kept, ordered by first frame time.
            PSTFile[] files = new DirectoryInfo(dir).GetFiles("*.pst").Select(f => new PSTFile(f)).Where(f => f.ReadHeader()).OrderBy(f => f.FirstFrameTime).ToArray();
            Assert.Equal(new[] { 2, 2 }, files.Select(f => f.FrameCount));

            TimeTrackbar bar = new TimeTrackbar { Size = new Size(601, 100) };
            // Cursors dragged before any files are given.
            Drag(bar, 0, 50, 60, 50);
            Drag(bar, 600, 50, 540, 50);
            bar.SetNewHeaderInfo(files);
            List<DateTime> moved = new List<DateTime>();
            bar.StartCursorUpdated += (s, e) => moved.Add(e.TimeStamp);
            bar.EndCursorUpdated += (s, e) => moved.Add(e.TimeStamp);
            // 100 minutes over 600 px is 6 px a minute, so the start cursor at 180 px is 10:30 and
            // the end cursor at 300 px is 10:50.
            Drag(bar, 0, 50, 180, 50);
            Drag(bar, 600, 50, 300, 50);
            Bitmap b = Draw(bar);
            // A start cursor dragged before the first frame stops on it.
            Drag(bar, 180, 50, -30, 50);

            Assert.Equal(new[] { 30, 50, 0 }, moved.Select(m => (int)Math.Round((m - t0).TotalMinutes)));
            Assert.Equal(t0, moved[2]);
            Assert.Equal(new[] { Color.Blue.ToArgb(), Color.Lime.ToArgb(), Red }, new[] { Px(b, 360, 90), Px(b, 180, 40), Px(b, 299, 40) });

            // A third file the next day, 10:00 to 11:00: 25 hours at 24 px an hour, an hour tick at each.
            save.SaveData(new FullDataFrame(t0.AddHours(24), new ScanningParameters(), new byte[16]));
            save.SaveData(new FullDataFrame(t0.AddHours(25), new ScanningParameters(), new byte[16]));
            save.StopSaving();
            bar.SetNewHeaderInfo(new DirectoryInfo(dir).GetFiles("*.pst").Select(f => new PSTFile(f)).Where(f => f.ReadHeader()).OrderBy(f => f.FirstFrameTime).ToArray());
            b = Draw(bar);
            // Ticks checked at 24, 240 and 576 px are the 1st, 10th and 24th hours.
            Assert.Equal(new[] { Red, Red, Red }, new[] { Px(b, 24, 40), Px(b, 240, 40), Px(b, 576, 40) });
        }
    }
}
