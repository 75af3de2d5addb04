/*
 * Names integer codes for window and mouse messages, and provides helpers that pack two 16-bit
 * words into one value and unpack them. MakeLong and MakeLParam put the low word in bits 0 to 15
 * and the high word in bits 16 to 31, and LoWord and HiWord reverse that.
 */
using System;

namespace MarineLib
{
    public class WM
    {
        #region Variables
        #region Window Messages 1-100
        public const int Create             = 0x01;
        public const int Destroy            = 0x02;
        public const int Move               = 0x03;
        public const int Size               = 0x05;
        public const int Activate           = 0x06;
        public const int SetFocus           = 0x07;
        public const int KillFocus          = 0x08;
        public const int Enable             = 0x0A;
        public const int SetRedraw          = 0x0B;
        public const int SetText            = 0x0C;
        public const int GetText            = 0x0D;
        public const int GetTextLength      = 0x0E;
        public const int Paint              = 0x0F;
        public const int Close              = 0x10;
        public const int QueryEndSession    = 0x11;
        public const int Quit               = 0x12;
        public const int QueryOpen          = 0x13;
        public const int EraseBackground    = 0x14;
        public const int SysColourChange    = 0x15;
        public const int EndSession         = 0x16;
        public const int ShowWindow         = 0x18;
        public const int WinSettingChange   = 0x1A;
        public const int DevModeChange      = 0x1B;
        public const int ActivateApp        = 0x1C;
        public const int FontChange         = 0x1D;
        public const int TimeChange         = 0x1E;
        public const int CancelMode         = 0x1F;
        public const int SetCursor          = 0x20;
        public const int MouseActivate      = 0x21;
        public const int ChildActivate      = 0x22;
        public const int QueueSync          = 0x23;
        public const int GetMinMaxInfo      = 0x24;
        public const int PaintIcon          = 0x26;
        public const int IconEraseBackground = 0x27;
        public const int NextDlgCtrl        = 0x28;
        public const int SpoolerStatus      = 0x2A;
        public const int DrawItem           = 0x2B;
        public const int MeasureItem        = 0x2C;
        public const int DeleteItem         = 0x2D;
        public const int VKeyToItem         = 0x2E;
        public const int CharToItem         = 0x2F;
        public const int SetFont            = 0x30;
        public const int GetFont            = 0x31;
        public const int SetHotkey          = 0x32;
        public const int GetHotkey          = 0x33;
        public const int QueryDragItem      = 0x37;
        public const int CompareItem        = 0x39;
        public const int GetObject          = 0x3D;
        public const int Compacting         = 0x41;
        public const int COMNotify          = 0x44;
        public const int WindowPosChanging  = 0x46;
        public const int WindowPosChanged   = 0x47;
        public const int Power              = 0x48;
        public const int Notify             = 0x4E;
        public const int InputLangChangeRequest = 0x50;
        #endregion Window Messages 1-100
        #region Mouse Messages
        /// <summary>
        /// The mouse codes run without gaps from 0x0200 to 0x0209.
        /// </summary>
        public const int MouseMove      = 0x0200;
        public const int LButtonDown    = 0x0201;
        public const int LButtonUp      = 0x0202;
        public const int LButtonDBLCLK  = 0x0203;
        public const int RButtonDown    = 0x0204;
        public const int RButtonUp      = 0x0205;
        public const int RButtonDBLCLK  = 0x0206;
        public const int MButtonDown    = 0x0207;
        public const int MButtonUp      = 0x0208;
        public const int MButtonDBLCLK  = 0x0209;
        #endregion Mouse Messages
        #endregion Variables

        #region Methods
        /// <summary>
        /// loWord is masked to 16 bits, so a negative low word can't reach the high half:
        /// MakeLong(-1, 1) is 0x0001FFFF, or 131071. hiWord is not masked, so its bits above 15
        /// shift out and its bit 15 becomes the sign bit: MakeLong(0, 0x8000) is negative.
        /// </summary>
        public static int MakeLong(int loWord, int hiWord)
        {
            return (hiWord << 16) | (loWord & 0xffff);
        }

        /// <summary>
        /// Packs the same way as MakeLong, then converts the int to IntPtr. That conversion
        /// sign-extends in a 64-bit process, so a high word of 0x8000 or more gives a negative
        /// pointer-sized value.
        /// </summary>
        public static IntPtr MakeLParam(int loWord, int hiWord)
        {
            return (IntPtr)((hiWord << 16) | (loWord & 0xffff));
        }

        /// <summary>
        /// Right shift on an int is arithmetic, so the mask is what keeps the result in 0 to 65535:
        /// HiWord(-1) is 65535, not -1.
        /// </summary>
        public static int HiWord(int param)
        {
            return (param >> 16) & 0xffff;
        }

        /// <summary>
        /// For example, LoWord(0x56781234) is 0x1234.
        /// </summary>
        public static int LoWord(int param)
        {
            return param & 0xffff;
        }
        #endregion Methods
    }
}
