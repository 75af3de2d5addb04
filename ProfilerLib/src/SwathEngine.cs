using System;
using System.Text;
using System.Security.Policy;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.Runtime.ConstrainedExecution;
using Microsoft.Win32.SafeHandles;

namespace ProfilerLib
{
    /// <summary>
    /// Owns one native engine handle, created in the constructor and freed by Dispose or the
    /// finalizer. Every method passes the handle unchanged, so calls after Dispose send IntPtr.Zero
    /// to the native side.
    /// </summary>
    public class SwathEngine : IDisposable
    {
        /// <summary>
        /// A pointer to the native swath engine instance
        /// </summary>
        private IntPtr instance = IntPtr.Zero;

        //
        // Summary:
        //     Constructor, calls SwathEngine_Create, to create the native swath engine object.
        //
        // Parameters:
        //   hWnd:
        //     Handle to the native window, to be drawn to.
        //
        //   width:
        //     Width of the native window.
        //
        //   height:
        //     Height of the native window.
        public SwathEngine(IntPtr hWnd, uint width, uint height)
        {
            // The handle is passed by ref so the native call writes it into the field. The
            // returned status is not checked.
            SafeNativeMethods.SwathEngine_Create(ref instance, hWnd, width, height);
        }

        /// <summary>
        /// Calls SwathEngine_Resize, passing the new size to the native swath engine.
        /// </summary>
        /// <param name="width">
        /// Width of the native window.
        /// </param>
        /// <param name="height">
        /// Height of the native window.
        /// </param>
        public long Resize(uint width, uint height)
        {
            // The native status code is returned unchanged; its meaning is defined by the native
            // library.
            return SafeNativeMethods.SwathEngine_Resize(instance, width, height);
        }

        /// <summary>
        /// Calls SwathEngine_Render, forces the native swath engine to render
        /// </summary>
        public long Render()
        {
            return SafeNativeMethods.SwathEngine_Render(instance);
        }

        /// <summary>
        /// Calls SwathEngine_SetSwathParameters2, passing the start range, range,
        /// number of range cells and sectors, and the arc geometry of the swath.
        /// </summary>
        public void SetSwathParameters2(double startRange, double range, int rangeCells, int sectors, double arc, double offsetAngle)
        {
            // Same as SwathEngine_SetSwathParameters, plus the range at which the swath starts.
            SafeNativeMethods.SwathEngine_SetSwathParameters2(instance, startRange, range, rangeCells, sectors, arc, offsetAngle);
        }

        public void SetScanLineVisibility(bool visible)
        {
            // bool is marshalled by default as a 4-byte Win32 BOOL, the same as the explicit
            // attribute on PaintSector.
            SafeNativeMethods.SwathEngine_SetScanLineVisibility(instance, visible);
        }

        public void SetGraticuleVisibility(bool visible)
        {
            SafeNativeMethods.SwathEngine_SetGraticuleVisibility(instance, visible);
        }

        /// <summary>
        /// Calls SwathEngine_PaintSwath, passes the data to the texture wrapping
        /// it around the mesh
        /// </summary>
        /// <param name="data">
        /// Scanline data to be painted onto the mesh
        /// </param>
        public long PaintSwath(byte[] data)
        {
            return SafeNativeMethods.SwathEngine_PaintSwath(instance, data);
        }

        /// <summary>
        /// Calls SwathEngine_PaintSector, passing the data slice to the native Swath
        /// textures wrapping it around the mesh
        /// </summary>
        /// <param name="sector">
        /// Index into the Swath Texture Array to paint to
        /// </param>
        /// <param name="data">
        /// Scanline data to be painted onto the mesh
        /// </param>
        /// <param name="clockwise">
        /// Direction of travel in the sector.
        /// </param> 
        public void PaintSector(int sector, byte[] data, bool clockwise)
        {
            // sector must be non-negative; the cast to uint turns -1 into 4294967295.
            SafeNativeMethods.SwathEngine_PaintSector(instance, (uint)sector, data, clockwise);
        }

        /// <summary>
        /// Calls SwathEngine_SetPalette, sets the palette to be used
        /// </summary>
        /// <param name="filename">
        /// Filename of the Png palette
        /// </param>
        public void SetPalette(string filename)
        {
            // With no CharSet given, the StringBuilder is marshalled as an ANSI string.
            SafeNativeMethods.SwathEngine_SetPalette(instance, new StringBuilder(filename));
        }

        public void SetPaletteConstants(float startPadding, float endPadding)
        {
            SafeNativeMethods.SwathEngine_SetPaletteConstants(instance, startPadding, endPadding);
        }

        protected bool Disposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The Disposed flag makes repeated calls no-ops. The native instance is destroyed for both
        /// disposing values because it is unmanaged and the finalizer is its only other release
        /// path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.Disposed)
            {
                if (instance != IntPtr.Zero)
                {
                    SafeNativeMethods.SwathEngine_Destroy(ref instance);
                    // Reset here so the field is Zero whatever the native call writes back through
                    // the ref.
                    instance = IntPtr.Zero;
                }
                this.Disposed = true;
            }
        }

        /// <summary>
        /// Releases the native instance if Dispose was never called. Dispose suppresses this
        /// finalizer afterwards.
        /// </summary>
        ~SwathEngine()
        {
            Dispose(false);
        }

        /// <summary>
        /// Defines native methods that have a additional requirements a level
        /// of caution to use. Marked with <see cref="System.Security.SuppressUnmanagedCodeSecurityAttribute"/>,
        /// to remove the performance penalty from the runtime security check 
        /// each call to unmanaged code defined here.
        /// </summary>
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static class SafeNativeMethods
        {
            /// <summary>
            /// Function to create a new D3D11Swath object, returns native handle to the created
            /// instance where you can then call the Swath functions below
            /// </summary>
            [DllImport("D3D11Swath.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern long SwathEngine_Create(ref IntPtr engineInstance, [In] IntPtr hWnd, [In] uint clientWidth, [In] uint clientHeight);

            /// <summary>
            /// Function to Resize the Swath Engine, modifying camera settings
            /// </summary>
            [DllImport("D3D11Swath.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern long SwathEngine_Resize(IntPtr engineInstance, uint clientWidth, uint clientHeight);

            /// <summary>
            /// Function to destroy and clean up Swath Engine instance
            /// </summary>
            [DllImport("D3D11Swath.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SwathEngine_Destroy(ref IntPtr engineInstance);

            /// <summary>
            /// Function to Render the Swath
            /// </summary>
            [DllImport("D3D11Swath.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern long SwathEngine_Render(IntPtr engineInstance);

            /// <summary>
            /// Function to set the dimensions of the Swath mesh and Swath Texture
            /// </summary>
            [DllImport("D3D11Swath.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SwathEngine_SetSwathParameters(IntPtr engineInstance, double range, int rangeCells, int sectors, double arc, double offsetAngle);

            /// <summary>
            /// Like SwathEngine_SetSwathParameters, with an added start range. Every import here
            /// uses Cdecl, which must match how the native library exports it.
            /// </summary>
            [DllImport("D3D11Swath.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SwathEngine_SetSwathParameters2(IntPtr engineInstance, double startRange, double range, int rangeCells, int sectors, double arc, double offsetAngle);

            /// <summary>
            /// Function to paint an entire Swath (every row)
            /// </summary>
            [DllImport("D3D11Swath.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern long SwathEngine_PaintSwath(IntPtr engineInstance, [In] byte[] dataArray);

            /// <summary>
            /// Function to paint an entire sector (rows * rangeCells)
            /// </summary>
            [DllImport("D3D11Swath.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern long SwathEngine_PaintSector(IntPtr engineInstance, uint sector, [In] byte[] dataArray, [In, MarshalAs(UnmanagedType.Bool)] bool clockwise);

            /// <summary>
            /// Function to set the palette to be used for rendering
            /// </summary>
            [DllImport("D3D11Swath.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SwathEngine_SetPalette(IntPtr engineInstance, StringBuilder filename);

            [DllImport("D3D11Swath.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SwathEngine_SetPaletteConstants(IntPtr engineInstance, float startPadding, float endPadding);

            /// <summary>
            /// Function to set the scan line visibility
            /// </summary>
            [DllImport("D3D11Swath.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SwathEngine_SetScanLineVisibility(IntPtr engineInstance, bool visible);

            /// <summary>
            /// Function to set the graticule visibility
            /// </summary>
            [DllImport("D3D11Swath.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SwathEngine_SetGraticuleVisibility(IntPtr engineInstance, bool visible);

            /// <summary>
            /// Converts a mouse position; the results come back through the two ref floats.
            /// </summary>
            [DllImport("D3D11Swath.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void SwathEngine_GetCoordinates(IntPtr engineInstance, float mouseX, float mouseY, ref float outX, ref float outY);

            //
            // Ortho Things
            //

            [DllImport("D3D11Swath.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void OrthoCamera_CreateInstance(ref IntPtr cameraInstance);

            /// <summary>
            /// Same create/destroy-by-ref pattern as the engine, for a separate camera handle.
            /// </summary>
            [DllImport("D3D11Swath.dll", CallingConvention = CallingConvention.Cdecl)]
            public static extern void OrthoCamera_Destroy(ref IntPtr cameraInstance);
        }
    }
}
