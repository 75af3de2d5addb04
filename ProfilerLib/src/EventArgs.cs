/*
 * Defines the EventArgs types that carry one event's payload: a time stamp, a pipe profiler
 * device, a UWUType with firmware version, sensor data, file-processing progress, a data frame,
 * motor positions and a network ID. Each type only stores what its constructor receives and
 * exposes it read-only, so a handler cannot reassign what other handlers of the same event
 * receive.
 */
using System;
using ProfilerLib.Data;
using ProfilerLib.Device;
using ProfilerLib.PipeProfiler;

namespace ProfilerLib
{
    /// <summary>
    /// Raised by TimeTrackbar when a dragged cursor is released, carrying that cursor's new time.
    /// </summary>
    public class TimeStampEventArgs : EventArgs
    {
        /// <summary>
        /// A readonly field rather than a get-only property, unlike the other types here; either
        /// way it is fixed after construction.
        /// </summary>
        public readonly DateTime TimeStamp;

        public TimeStampEventArgs(DateTime timeStamp)
        {
            TimeStamp = timeStamp;
        }
    }

    public class ProfilerDeviceEventArgs : EventArgs
    {
        public PipeProfilerDevice ProfilerDevice { get; }

        public ProfilerDeviceEventArgs(PipeProfilerDevice profilerDevice)
        {
            ProfilerDevice = profilerDevice;
        }
    }

    public class UWUEventArgs : EventArgs
    {
        public UWUType UWUType { get; }

        public Version FirmwareVersion { get; }

        public UWUEventArgs(UWUType uwuType, Version firmwareVersion)
        {
            this.UWUType = uwuType;
            this.FirmwareVersion = firmwareVersion;
        }
    }

    public class SensorDataEventArgs : EventArgs
    {
        public SensorData SensorData { get; }

        public SensorDataEventArgs(SensorData sensorData)
        {
            SensorData = sensorData;
        }
    }

    public class FileProcessEventArgs : EventArgs
    {
        public int TotalFiles { get; }

        public int CurrentFile { get; }

        public FileProcessEventArgs(int totalFiles, int currentFile)
        {
            TotalFiles = totalFiles;

            CurrentFile = currentFile;
        }
    }

    public class DataUpdateEventArgs : EventArgs
    {
        public DataFrame DataFrame { get; }

        public DataUpdateEventArgs(DataFrame dataFrame)
        {
            DataFrame = dataFrame;
        }
    }

    public class MotorPositionEventArgs : EventArgs
    {
        public ushort TiltMotor { get; }

        public ushort RotateMotor { get; }

        public MotorPositionEventArgs(ushort tiltMotor, ushort rotateMotor)
        {
            TiltMotor = tiltMotor;
            RotateMotor = rotateMotor;
        }
    }

    public class IDEventArgs : EventArgs
    {
        public NetworkID NetworkID { get; }

        public IDEventArgs(NetworkID networkID)
        {
            NetworkID = networkID;
        }
    }
}
