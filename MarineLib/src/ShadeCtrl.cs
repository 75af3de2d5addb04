/*
 * A user control with three radio buttons for choosing a window function (rectangular, Hamming or
 * triangle), plus static helpers that turn a choice into a 64-entry weight table.
 * GetSelectedWindowType and SetWindowType map between the buttons and WindowFunctionType. The two
 * CalculateShadeArray overloads compute the same shapes scaled to a maximum, as Int16 or as Int32.
 */
using System;
using System.Windows.Forms;

namespace MarineLib {
    public partial class ShadeCtrl : UserControl {
        public ShadeCtrl() {
            InitializeComponent();
        }

        /// <summary>
        /// Checks Hamming, then Rectangular; any other state, including no button checked, reports
        /// Triangle.
        /// </summary>
        public WindowFunctionType GetSelectedWindowType() {
            if (hammingRadioButton.Checked) {
                return WindowFunctionType.Hamming;
            }
            else if (rectangularRadioButton.Checked) {
                return WindowFunctionType.Rectangular;
            }
            else {
                return WindowFunctionType.Triangle;
            }
        }

        /// <summary>
        /// Values outside the three cases leave the buttons as they are.
        /// </summary>
        public void SetWindowType(WindowFunctionType windowType) {
            switch (windowType) {
                case WindowFunctionType.Hamming:
                    hammingRadioButton.Checked = true;
                    rectangularRadioButton.Checked = false;
                    triangleRadioButton.Checked = false;
                    break;

                case WindowFunctionType.Rectangular:
                    hammingRadioButton.Checked = false;
                    rectangularRadioButton.Checked = true;
                    triangleRadioButton.Checked = false;
                    break;

                case WindowFunctionType.Triangle:
                    hammingRadioButton.Checked = false;
                    rectangularRadioButton.Checked = false;
                    triangleRadioButton.Checked = true;
                    break;
            }
        }

        /// <summary>
        /// Each of the 64 entries is the maximum times the window's weight, cast toward zero; an
        /// unlisted window type returns all zeros.
        /// </summary>
        public static Int16[] CalculateShadeArray(WindowFunctionType windowType, Int16 maxShadeValue) {
            Int16[] WF = new Int16[64];
            const int scanLineCount = 64;

            switch (windowType) {
                case WindowFunctionType.Rectangular:                    
                    for (int i=0; i<scanLineCount; i++) {
                        WF[i] = maxShadeValue;
                    }
                    break;

                case WindowFunctionType.Hamming:
                    for (int i=0; i<scanLineCount; i++) {
                        // Hamming weights run from 0.08 of the maximum at both ends to nearly full
                        // in the middle; with a maximum of 1000, WF[0] and WF[63] are 80.
                        WF[i] = (Int16)((maxShadeValue * (0.54 - 0.46 * Math.Cos((2 * Math.PI * i) / (scanLineCount - 1)))));
                    }
                    break;

                case WindowFunctionType.Triangle:
                    // The ramp rises by max/32 per step, from WF[0] = max/32 to WF[31] = max. The
                    // second loop mirrors it, from WF[32] = max down to WF[63] = max/32.
                    for (int i=0; i<scanLineCount/2; i++) {
                        WF[i] = (Int16)((i + 1.0) * maxShadeValue / (scanLineCount / 2.0));
                    }
                    for (int i=scanLineCount/2; i<scanLineCount; i++) {
                        WF[i] = (Int16)((scanLineCount + 1 - (i + 1.0)) * maxShadeValue / (scanLineCount / 2.0));
                    }
                    break;
            }

            return WF;
        }

        /// <summary>
        /// Same shapes as the Int16 overload, with maxima and entries that can go beyond the Int16
        /// range.
        /// </summary>
        public static Int32[] CalculateShadeArray(WindowFunctionType windowType, Int32 maxShadeValue) {
            Int32[] WF = new Int32[64];
            const int scanLineCount = 64;

            switch (windowType) {
                case WindowFunctionType.Rectangular:
                    for (int i=0; i<scanLineCount; i++) {
                        WF[i] = maxShadeValue;
                    }
                    break;

                case WindowFunctionType.Hamming:
                    for (int i=0; i<scanLineCount; i++) {
                        WF[i] = (Int32)((maxShadeValue * (0.54 - 0.46 * Math.Cos((2*Math.PI * i) / (scanLineCount - 1)))));
                    }
                    break;

                // Example: a maximum of 3200 gives a step of 100, so WF[0] = 100, WF[31] = WF[32]
                // = 3200 and WF[63] = 100.
                case WindowFunctionType.Triangle:
                    for (int i=0; i<scanLineCount/2; i++) {
                        WF[i] = (Int32)((i + 1.0) * maxShadeValue / (scanLineCount / 2.0));
                    }
                    for (int i=scanLineCount/2; i<scanLineCount; i++) {
                        WF[i] = (Int32)((scanLineCount + 1 - (i + 1.0)) * maxShadeValue / (scanLineCount / 2.0));
                    }
                    break;
            }

            return WF;
        }
    }
}
