/*
 * Shows a motion sensor state in read-only text boxes, with accelerations and heave rounded and
 * pitch and roll turned from radians into degrees. The general overload sends states whose type is
 * exactly TeledyneMRUState to the specific overload. Any other state shows "N/A" for the status
 * flag.
 */
using System;
using System.Windows.Forms;

namespace MarineLib.Peripherals.MRU
{
    public partial class TeledyneMRUDisplay : UserControl
    {
        public TeledyneMRUDisplay()
        {
            InitializeComponent();
        }

        public void UpdateMRUState(TeledyneMRUState mruState)
        {
            statusTextBox.Text = mruState.StatusFlag.ToString();
            horizonalAccTextBox.Text = mruState.HorizontalAcceleration.ToString("0.###");
            verticalAccTextBox.Text = mruState.VerticalAcceleration.ToString("0.###");
            heaveTextBox.Text = mruState.Heave.ToString("0.##");
            // This converts radians to degrees, so π/2 becomes 90.
            pitchTextBox.Text = (mruState.Pitch / Math.PI * 180).ToString("0.###");
            rollTextBox.Text = (mruState.Roll / Math.PI * 180).ToString("0.###");
            timestampTextBox.Text = mruState.Timestamp.ToString();
        }

        public void UpdateMRUState(MRUState mruState)
        {
            // The match is on the exact runtime type, so a subclass of TeledyneMRUState takes the
            // general path and shows N/A for status.
            if (mruState.GetType() == typeof(TeledyneMRUState))
            {
                UpdateMRUState((TeledyneMRUState)mruState);
                return;
            }

            statusTextBox.Text = "N/A";
            horizonalAccTextBox.Text = mruState.HorizontalAcceleration.ToString("0.###");
            verticalAccTextBox.Text = mruState.VerticalAcceleration.ToString("0.###");
            heaveTextBox.Text = mruState.Heave.ToString("0.##");
            pitchTextBox.Text = (mruState.Pitch / Math.PI * 180).ToString("0.###");
            rollTextBox.Text = (mruState.Roll / Math.PI * 180).ToString("0.###");
            timestampTextBox.Text = mruState.Timestamp.ToString();
        }
    }
}
