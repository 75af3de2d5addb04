/*
 * Wraps an ICommDevice and keeps it connected from a background monitor thread. While no device is
 * connected, the thread asks the device to scan every 3 s. Once a device is connected, it re-reads
 * the firmware version whenever no command has gone through for a while. Every send and receive
 * call restarts the shared timer, so the monitor probes only when the line is idle. The probe runs
 * under _commandLock, and a failed reply or an identifier mismatch closes the device and raises
 * DeviceLost. Start must be called before Stop, and Dispose calls Stop while the thread is still
 * active.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TalmeLor
{
    public class CommInterface : IDisposable
    {
        /// <summary>
        /// Measures the time since the last command; the monitor probes once GetTimePeriod reports
        /// 5 or more, and each probe or command restarts it.
        /// </summary>
        Timer timer = new Timer();

        object _commandLock = new object();

        /// <summary>
        /// Handlers are passed straight to the device's event, so DeviceFound is raised with the
        /// device, not this object, as sender. A subscription made while there is no device is
        /// dropped.
        /// </summary>
        public event EventHandler DeviceFound
        {
            add
            {
                // Only subscribe when a device is present
                if (commDevice != null)
                {
                    commDevice.DeviceFound += value;
                }
            }
            remove
            {
                // Only unsubscribe when a device is present
                if (commDevice != null)
                {
                    commDevice.DeviceFound -= value;
                }
            }
        }

        /// <summary>
        /// Raised by this class itself: when Stop closes the device, or when the monitor's probe
        /// fails, throws NullReferenceException or finds another identifier.
        /// </summary>
        public event EventHandler DeviceLost;

        public event EventHandler<CommErrorEventArgs> CommError;

        /// <summary>
        /// Forwarded to the device the same way as DeviceFound, so it reports every frame the
        /// device sends or receives, including the monitor's own probes.
        /// </summary>
        public event EventHandler<IOReportEventArgs> IOReport
        {
            add
            {
                // Only subscribe when a device is present
                if (commDevice != null)
                {
                    commDevice.IOReport += value;
                }
            }
            remove
            {
                // Only unsubscribe when a device is present
                if (commDevice != null)
                {
                    commDevice.IOReport -= value;
                }
            }
        }

        protected virtual void OnDeviceLost()
        {
            DeviceLost?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void OnCommError(CommErrorEventArgs e)
        {
            CommError?.Invoke(this, e);
        }

        ICommDevice commDevice;


        /// <summary>
        /// Set by Start and cleared by Stop; the monitor loop checks it once per pass, so it exits
        /// only after its current wait or probe ends.
        /// </summary>
        bool active;

        Thread monitorThread;

        public bool DeviceConnected
        {
            get
            {
                if (commDevice != null)
                {
                    return commDevice.DeviceConnected;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool DiscardErrors { get; set; }

        /// <summary>
        /// Lets Stop wake the monitor thread out of its 3000 ms or 2500 ms wait at once, instead of
        /// waiting for the timeout.
        /// </summary>
        AutoResetEvent waitEvent = new AutoResetEvent(false);

        ulong errorCounter;

        public ulong ErrorCounter
        {
            get
            {
                return errorCounter;
            }
        }

        List<CommErrorEventArgs> errors = new List<CommErrorEventArgs>();

        public List<CommErrorEventArgs> Errors
        {
            get
            {
                return errors;
            }
        }

        public string Identifier
        {
            get
            {
                return commDevice.Identifier;
            }
            set
            {
                commDevice.Identifier = value;
            }
        }

        public ICommDevice CommDevice
        {
            get
            {
                return commDevice;
            }
        }

        /// <summary>
        /// The monitor thread holds this lock for its whole firmware check; callers that lock it
        /// around their own exchanges keep that check from mixing its request and reply into
        /// theirs.
        /// </summary>
        public object CommandLockObject
        {
            get { return _commandLock; }
        }

        public CommInterface(ICommDevice commDevice)
        {
            DiscardErrors = false;
            this.commDevice = commDevice;
        }

        /// <summary>
        /// Each call starts a new monitor thread. It is a background thread, so it does not keep
        /// the process alive.
        /// </summary>
        public void Start()
        {
            active = true;
            monitorThread = new Thread(new ThreadStart(MonitorThread));
            monitorThread.IsBackground = true;
            monitorThread.Start();
        }

        public void Stop()
        {
            // Clear the flag before waking the thread, so the loop sees false as soon as its wait
            // returns.
            active = false;
            waitEvent.Set();
            // Waits at most 10 seconds for the loop to finish; after that the device is closed
            // even if a probe is still running.
            monitorThread.Join(10000);
            if (commDevice != null)
            {
                commDevice.Close();
                OnDeviceLost();
            }
        }

        // Send Command and wait for response
        public CommResult SendCommand(byte[] datagram, int timeout, out byte[] receivedPacket)
        {
            // Restart the idle timer so the monitor does not send its version probe right after
            // real traffic.
            timer.Reset();
            return commDevice.SendCommand(datagram, timeout, out receivedPacket);
        }

        public void SendImmediateCommand(byte[] datagram)
        {
            timer.Reset();
            commDevice.SendOverrideCommand(datagram);
        }

        public CommResult ReceivePacket(int timeout, out byte[] receivedPacket)
        {
            timer.Reset();
            return commDevice.ReceivePacket(timeout, out receivedPacket);
        }

        public CommResult ReceivePackets(int expected, int timeout, out List<byte[]> receivedPackets)
        {
            timer.Reset();
            return commDevice.ReceivePackets(expected, timeout, out receivedPackets);
        }

        /// <summary>
        /// Runs until active is cleared. Each pass either scans and waits 3 s, probes the device,
        /// or sleeps 2.5 s until the idle time reaches 5.
        /// </summary>
        private void MonitorThread()
        {
            while (active)
            {

                if (!DeviceConnected)
                {
                    commDevice.ScanForDevice();
                    waitEvent.WaitOne(3000);
                }
                else
                {
                    double time;
                    timer.GetTimePeriod(out time);
                    if (time >= 5)
                    {
                        try
                        {
                            lock (_commandLock)
                            {
                                string firmwareVersion;
                                if (commDevice.GetFirmwareVersion(out firmwareVersion) != CommResult.Success)
                                {
                                    commDevice.Close();
                                    OnDeviceLost();
                                }
                                else
                                {
                                    // When an identifier is set, the version text must contain it;
                                    // if it does not, some other unit answered, and it is treated
                                    // as lost.
                                    if (Identifier != "")
                                    {
                                        if (!firmwareVersion.Contains(Identifier))
                                        {
                                            commDevice.Close();
                                            OnDeviceLost();
                                        }
                                    }
                                }
                            }
                        }
                        catch (NullReferenceException)
                        {
                            OnDeviceLost();
                        }
                        // Restart the timer after each probe, so the next one waits for a full
                        // idle period.
                        timer.Reset();
                    }
                    else
                    {
                        waitEvent.WaitOne(2500);
                    }
                }
            }
        }

        #region IDisposable Members
        protected bool Disposed { get; private set; }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the managed path does any work. A finalizer call just marks the object disposed and
        /// does not touch the thread or the event.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (disposing)
                {

                    if (waitEvent != null)
                    {
                        // A running monitor thread waits on this event: stop it first
                        if (active)
                        {
                            Stop();
                        }
                        // Nulling the event makes a second Dispose(true) skip this block.
                        waitEvent.Close();
                        waitEvent = null;
                    }
                }
                Disposed = true;
            }
        }

        ~CommInterface()
        {
            Dispose(false);
        }
        #endregion
    }
}
