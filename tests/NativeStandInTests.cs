/*
 * Drives ProfilerLib's SwathEngine against the handle of a real WinForms window, and MatrixManager
 * with no USB dongle connected. The engine test writes its palette to a temporary file and deletes
 * it afterwards.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using MarineLib.Security;
using ProfilerLib;
using Xunit;

namespace Tests
{
    public class NativeStandInTests
    {
        [Fact]
        public void SwathEngineRendersASwathIntoAWindow()
        {
            // A palette file in MarineLib's layout: 256 lines of red, green and blue, 0 to 63.
            string palette = Path.Combine(Path.GetTempPath(), "swath" + Guid.NewGuid().ToString("N") + ".pal");
            // Each line repeats i / 4 three times, so index 255 gives "63 63 63".
            File.WriteAllLines(palette, Enumerable.Range(0, 256).Select(i => string.Format("{0:00} {0:00} {0:00}", i / 4)));
            try
            {
                using (Form form = new Form())
                using (SwathEngine engine = new SwathEngine(form.Handle, 320, 240))
                {
                    // The 100 and 200 here match the 100 × 200 byte buffer that PaintSwath is
                    // given below.
                    engine.SetSwathParameters2(0.5, 4.0, 100, 200, 360, 0);
                    engine.SetPalette(palette);
                    engine.SetPaletteConstants(0.1f, 0.1f);
                    engine.SetScanLineVisibility(true);
                    engine.SetGraticuleVisibility(true);
                    // PaintSwath and Render report success with 0.
                    Assert.Equal(0, engine.PaintSwath(new byte[100 * 200]));
                    // Index 199 with 100 bytes fits the same 100 × 200 layout.
                    engine.PaintSector(199, new byte[100], true);
                    Assert.Equal(0, engine.Render());
                    Assert.Equal(0, engine.Resize(640, 480));
                }
            }
            finally
            {
                // The palette file is deleted even if an assertion above failed.
                File.Delete(palette);
            }
        }

        [Fact]
        public void MatrixManagerFindsNoDongle()
        {
            // The using block disposes the manager even if an assertion fails.
            using (MatrixManager matrix = new MatrixManager())
            {
                Assert.NotNull(matrix.APIVersion);
                Assert.NotNull(matrix.USBDriverVersion);
                matrix.FindUSBDongles();
                // A search with no dongle present leaves ConnectedDongles empty.
                Assert.Empty(matrix.ConnectedDongles);
                // With no dongle plugged in, reading a serial number fails.
                Assert.True(matrix.ReadSerialNumber(1) < 0);
            }
        }
    }
}
