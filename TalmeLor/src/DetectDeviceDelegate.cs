/*
 * Callback signature that receives one SharpPcap LibPcap live capture device.
 */
using SharpPcap.LibPcap;

namespace TalmeLor
{
    delegate void DetectDeviceDelegate(LibPcapLiveDevice device);
}
