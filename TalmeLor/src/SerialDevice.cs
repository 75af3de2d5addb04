using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Net.Sockets;
using System.Threading;
using System.IO.Ports;


namespace TalmeLor
{
  public class SerialDevice : ICommDevice
  {
    #region Declarations

    SerialPort serialPort;
    IStreamProtocol streamProtocol;
    /// <summary>
    /// Only ScanForDevice sets this true, and only Close sets it false.
    /// </summary>
    bool deviceConnected = false;
    Parity parity = Parity.None;
    bool rtsEnable = false;
    Timer timer = new Timer();
    ulong errorCounter = 0;
    int baudRate = 128000;
    StopBits stopBits = StopBits.One;
    int dataBits = 8;
    List<CommErrorEventArgs> errors = new List<CommErrorEventArgs>();
    /// <summary>
    /// This value is in seconds, since MinimumDelay multiplies it by 1000 for a millisecond wait,
    /// so 0.004 is 4 ms.
    /// </summary>
    double txRxSpacing = 0.004;
    Timer spacingTimer = new Timer();
    string connectedDeviceID = "";

    #endregion Declarations

    #region Events and event handlers

    public event EventHandler DeviceFound;
    public event EventHandler DeviceLost;
    public event EventHandler<CommErrorEventArgs> CommError;
    public event EventHandler<IOReportEventArgs> IOReport;

    protected virtual void OnDeviceFound()
    {
      if (DeviceFound != null)
        DeviceFound(this, EventArgs.Empty);
    }

    protected virtual void OnDeviceLost()
    {
      if (DeviceLost != null)
        DeviceLost(this, EventArgs.Empty);
    }

    protected virtual void OnCommError(CommErrorEventArgs e)
    {
      if (CommError != null)
      {
        CommError(this, e);
      }
    }

    protected virtual void OnIOReport(IOReportEventArgs e)
    {
      if (IOReport != null)
        IOReport(this, e);
    }

    #endregion Events and event handlers

    #region Properties

    public string ConnectedDeviceID
    {
      get { return connectedDeviceID; }
    }

    public int BaudRate
    {
      get { return baudRate; }
      set { baudRate = value; }
    }

    public int DataBits
    {
      get { return dataBits; }
      set { dataBits = value; }
    }

    public bool DeviceConnected
    {
      get { return deviceConnected; }
    }

    /// <summary>
    /// Don't add any errors to the error log.  This is appropriate for applications where
    /// communications may not work properly initially, and the errors are expected.
    /// </summary>
    public bool DiscardErrors { get; set; }

    public ulong ErrorCounter
    {
      get { return errorCounter; }
    }

    public List<CommErrorEventArgs> Errors
    {
      get { return errors; }
    }

    public string Identifier { get; set; }

    /// <summary>
    /// Set this property to true before searching for devices to have the RF Link probe
    /// search for the 'old' Identify Firmware message.  Use this if you are attempting
    /// to communicate with radios or older 'serial links'.  This must be used in conjunction
    /// with a Serial Identification String that can be found in the old User Manual.
    /// </summary>
    public bool LegacyVersionCommand { get; set; }

    public Parity Parity
    {
      get { return parity; }
      set { parity = value; }
    }

    /// <summary>
    /// Set this < 4096 and > 255 to change the size of the Receive buffer.  This is useful when
    /// streaming large packets out the serial port
    /// </summary>
    public int ReceiveBufferSize { get; set; }

    public bool RTSEnable
    {
      get { return rtsEnable; }
      set { rtsEnable = value; }
    }

    public StopBits StopBits
    {
      get { return stopBits; }
      set { stopBits = value; }
    }

    #endregion Properties

    public SerialDevice(IStreamProtocol streamProtocol)
    {
      DiscardErrors = false;
      this.streamProtocol = streamProtocol;
      Identifier = " ";  // a single non-null (space) character simplifies the Identifier processing
      LegacyVersionCommand = false;
      ReceiveBufferSize = 4096;
    }

    /// <summary>
    /// Send a Datagram out the radio interface (when used in a radio).   Do NOT add any protocol
    /// to the Datagram before sending it.   The function will add protocol before sending.  The 
    /// radio will strip the protocol before sending out the air.   When you send a Datagram that 
    /// doesn't require any response, the timeout parameter is ignored.
    /// For Serial connections
    /// </summary>
    /// <param name="datagram">Datagram to be sent</param>
    /// <param name="timeout">Amount of time in ms to wait for a response</param>
    /// <param name="?">The received packet</param>
    public CommResult SendCommandNoChecksum(byte[] datagram, int timeout, out byte[] receivedMessage)
    {
      receivedMessage = null;       // initialize received packet to null
      CommResult result = CommResult.Failed;

      // encapsulate the datagram in a standard protocol packet
      byte[] message = streamProtocol.WrapProtocol(datagram);

      // clear rx buffers so we don't misinterpret old data
      streamProtocol.ClearPacketBuffer();
      streamProtocol.ClearRxBuffer();

      try
      {        
        serialPort.Write(message, 0, message.Length);
        result = CommResult.Success;

        OnIOReport(new IOReportEventArgs(IOType.Output, PortType.Serial, serialPort.PortName, message));
      }
      catch (InvalidOperationException ioe)
      {
        // specified port is not open
      }
      catch (NullReferenceException ne)
      {
        // specified port is not open or in use
      }
      catch (UnauthorizedAccessException uae)
      {
        // some other application is using this port.  On a base station
        // this probably means there is another instance of this program running
      }

      if (result == CommResult.Success)
      {
        result = streamProtocol.ReceivePacketNoChecksum(timeout, out receivedMessage);
      }

      if (result != CommResult.Success)
      {
        errorCounter++;
        if ((DiscardErrors == false) || (CommError != null))
        {
          // datagram is the unwrapped command, and receivedMessage may be null, or a raw frame
          // after a bad checksum.
          CommErrorEventArgs newError = new CommErrorEventArgs(result, datagram, receivedMessage);
          if (DiscardErrors == false) errors.Add(newError);
          OnCommError(newError);
        }

        // Need to pause for response timeout in case there is a retry
        // or the application requires this
        System.Threading.AutoResetEvent timeoutEvent = new System.Threading.AutoResetEvent(false);
        timeoutEvent.WaitOne(timeout);
        timeoutEvent.Close();
      }
      return result;
    }

    /// <summary>
    /// call this when you have finished using the device
    /// </summary>
    public void Close()
    {
      // Only a port from a successful scan is closed here. Ports rejected during the scan are
      // closed in ScanForDevice.
      if (serialPort != null && deviceConnected)
      {
        serialPort.DataReceived -= serialPort_DataReceived;
        serialPort.Close();
        serialPort = null;
        deviceConnected = false;
      }
    }

    /// <summary>
    /// Search for a device using the current settings.  If found, the DeviceFound event
    /// will be generated
    /// </summary>
    public void ScanForDevice()
    {
      // disconnect the current device, if any
      Close();

      string[] possiblePorts = SerialPort.GetPortNames();

      for (int i = 0; i < possiblePorts.Length; i++)
      {
        bool portUsable = false;
        try
        {
          serialPort = new SerialPort(possiblePorts[i]);
          serialPort.StopBits = stopBits;
      
          serialPort.RtsEnable = rtsEnable;
          serialPort.BaudRate = baudRate;
          serialPort.DataBits = dataBits;
          serialPort.Parity = parity;
          // Buffer sizes have to be set before Open.
          serialPort.ReadBufferSize = this.ReceiveBufferSize;
        }
        catch (System.IO.IOException)
        {
          // An IOException while setting up one port ends the whole scan, not just this port.
          break;
        }

        try
        {
          serialPort.Open();
          portUsable = true;
        }
        catch (UnauthorizedAccessException)
        { /* this is a port that Windows is using so we can't use it */  }
        catch (ArgumentOutOfRangeException)
        { /* port name isn't valid for our system */ }
        catch (ArgumentException)
        { /* port name is invalid */ }
        catch (System.IO.IOException)
        { /* I/O error */ }
        catch (InvalidOperationException)
        { /* port is already open */ }

        if (portUsable && serialPort != null)
        {
          // this looks like a potential serial port to use so let's check
          // whether a device is on it
          serialPort.DataReceived += serialPort_DataReceived;
          if (Type.GetType("Mono.Runtime") != null)
          {
            SerialPort port = serialPort;
            new Thread(() => PollPort(port)) { IsBackground = true }.Start();
          }

          // ask for the firmware version, this is the quickest way
          // to tell whether there's a device here
          string firmwareVersion;
          if (GetFirmwareVersion(out firmwareVersion) == CommResult.Success)
          {
            // An empty Identifier accepts the first device that answers, and its ID becomes the
            // first two characters of its version string. The default single space instead
            // requires the version string to contain a space.
            if (Identifier == "")
            {  // there's no unique identifier string so we accept this as a device
              deviceConnected = true;
              connectedDeviceID = firmwareVersion.Substring(0, Math.Min(2, firmwareVersion.Length));
              OnDeviceFound();
              // The port stays open and attached. Close releases it.
              return;          // this should be the one we want to interact with
            }
            else
            {
              if (firmwareVersion.Contains(Identifier))
              {
                deviceConnected = true;
                connectedDeviceID = Identifier;
                OnDeviceFound();
                return;
              }
            }
          }

          // wasn't a radio with the right Identifier string, close the port
          serialPort.DataReceived -= serialPort_DataReceived;

          // closing may throw an exception if the port is already closed
          try
          {
            serialPort.Close();
          }
          catch (IOException)
          {
          }
          serialPort = null;
        }
      }
    }

    /// <summary>
    /// Returns the version string for the firmware.  Not all devices support this
    /// so check return result for success.  This one supports the 'slim stx' protocol
    /// and should be used whenever you determine there's a device connected
    /// </summary>
    /// <param name="firmwareVersion">string</param>
    public CommResult GetFirmwareVersion(out string firmwareVersion)
    {
      byte[] command;

      if (LegacyVersionCommand)
      {
        command = new byte[] { 0x4d, 0x45, 0x0F, 0x00, 0x00, 0x00, 0x00, 0x00 };
      }
      else
      {
        command = new byte[] { 0x4d, 0x45, 0x53, 0x56, 0x00, 0x00, 0x00, 0x00 };
      }

      byte[] response;
      // Replies get 100 ms, the time each port is given during a scan.
      CommResult result = SendCommand(command, 100, out response);
      // A bad checksum also hands back a frame: only a good reply holds a version
      if (result == CommResult.Success && response != null)
      {
        if (response.Length > 0)
        {
          firmwareVersion = Encoding.ASCII.GetString(response, 0, response.Length);
          result = CommResult.Success;
        }
        else
        {
          // A reply with an empty payload counts as no version.
          result = CommResult.InvalidResponse;
          firmwareVersion = "";
        }
      }
      else
      {
        firmwareVersion = "";
      }

      return result;
    }
    
    public CommResult ReceivePacket(int timeout, out byte[] receivedPacket)
    {
      CommResult result = streamProtocol.ReceivePacket(timeout, out receivedPacket);
      if (result != CommResult.Success)
      {
        errorCounter++;
        if ((DiscardErrors == false) || (CommError != null))
        {
          CommErrorEventArgs newError = new CommErrorEventArgs(result, null, receivedPacket);
          if (DiscardErrors == false) errors.Add(newError);
          OnCommError(newError);

          // Need to pause for response timeout in case there is a retry
          // or the application requires this
          System.Threading.AutoResetEvent timeoutEvent = new System.Threading.AutoResetEvent(false);
          timeoutEvent.WaitOne(timeout);
          timeoutEvent.Close();
        }
      }
      return result;
    }

    public CommResult ReceivePackets(int expected, int timeout, out List<byte[]> receivedPackets)
    {
      CommResult result = streamProtocol.ReceivePackets(expected, timeout, out receivedPackets);
      if (result != CommResult.Success)
      {
        errorCounter++;
        if ((DiscardErrors == false) || (CommError != null))
        {
          // No pause follows a failure here, and the packets received before it are not recorded.
          CommErrorEventArgs newError = new CommErrorEventArgs(result, null, null);
          if (DiscardErrors == false) errors.Add(newError);
          OnCommError(newError);
        }
      }
      return result;
    }
    
    /// <summary>
    /// Send a Datagram out the radio interface (when used in a radio).   Do NOT add any protocol
    /// to the Datagram before sending it.   The function will add protocol before sending.  The 
    /// radio will strip the protocol before sending out the air.   When you send a Datagram that 
    /// doesn't require any response, the timeout parameter is ignored.
    /// For Serial connections
    /// </summary>
    /// <param name="datagram">Datagram to be sent</param>
    /// <param name="timeout">Amount of time in ms to wait for a response</param>
    /// <param name="?">The received packet</param>
    public CommResult SendCommand(byte[] datagram, int timeout, out byte[] receivedMessage)
    {
      receivedMessage = null;       // initialize received packet to null
      CommResult result = CommResult.Failed;

      // encapsulate the datagram in a standard protocol packet
      byte[] message = streamProtocol.WrapProtocol(datagram);

      // clear rx buffers so we don't misinterpret old data
      streamProtocol.ClearPacketBuffer();
      // Both buffers are cleared before the write, so a reply to this command cannot be cleared
      // with them. The rx-side clear still waits until the rx thread next wakes.
      streamProtocol.ClearRxBuffer();

      try
      {
        serialPort.Write(message, 0, message.Length);
        result = CommResult.Success;

        OnIOReport(new IOReportEventArgs(IOType.Output, PortType.Serial, serialPort.PortName, message));
      }
      catch (InvalidOperationException ioe)
      {
        // specified port is not open
      }
      catch (TimeoutException te)
      {
        // the port's device went away, so the write cannot complete
      }
      catch (NullReferenceException ne)
      {
        // specified port is not open or in use
      }
      catch (UnauthorizedAccessException uae)
      {
        // some other application is using this port.  On a base station
        // this probably means there is another instance of this program running
      }

      if (result == CommResult.Success)
      {
        result = streamProtocol.ReceivePacket(timeout, out receivedMessage);
      }

      // Any failure waits the full timeout again. A receive timeout therefore takes about twice
      // timeout in total.
      if (result != CommResult.Success)
      {
        errorCounter++;
        // errorCounter always counts, even when nothing is logged or reported. The error args are
        // built only if they will be stored or someone listens.
        if ((DiscardErrors == false) || (CommError != null))
        {
          CommErrorEventArgs newError = new CommErrorEventArgs(result, datagram, receivedMessage);
          if (DiscardErrors == false) errors.Add(newError);
          OnCommError(newError);
        }

        // Need to pause for response timeout in case there is a retry
        // or the application requires this
        System.Threading.AutoResetEvent timeoutEvent = new System.Threading.AutoResetEvent(false);
        timeoutEvent.WaitOne(timeout);
        timeoutEvent.Close();
      }
      return result;
    }

    /// <summary>
    /// The base station protocol defines commands using the standard protocol format.  Many developers
    /// choose to encapsulate these commands in a higher layer and this function allows the developer to
    /// control which layer the stx and checksum are added.
    /// </summary>
    /// <param name="datagram">command bytes to be sent to base station</param>
    public void SendOverrideCommand(byte[] datagram)
    {
      // encapsulate the datagram in a standard protocol packet
      byte[] message = streamProtocol.WrapProtocol(datagram);

      try
      {
        serialPort.Write(message, 0, message.Length);
        OnIOReport(new IOReportEventArgs(IOType.Output, PortType.Serial, serialPort.PortName, datagram));
      }
      catch (InvalidOperationException ioe)
      {
        // specified port is not open
      }
      catch (NullReferenceException ne)
      {
        // specified port is not open or in use
      }
      catch (UnauthorizedAccessException uae)
      {
        // some other application is using this port.  On a base station
        // this probably means there is another instance of this program running
      }
    }

    /// <summary>
    /// Some transceivers including the various radios may not be able to
    /// respond immediately after receiving a packet due to hardware or radio
    /// turnaround time issues.  The txRxSpacing value sets the minimum time
    /// that must pass since the last call before continuing.
    /// This function could be used to save power in portable units or if there's significant
    /// hardware turn-around time between transmit/receive/transmit.
    /// </summary>
    void MinimumDelay()
    {
      double time;
      spacingTimer.GetTimePeriod(out time);

      if (time < txRxSpacing)
      {
        // we haven't waited long enough
        int delta = (int)((txRxSpacing - time) * 1000)+1;
        System.Threading.AutoResetEvent delayTimer = new System.Threading.AutoResetEvent(false);
        delayTimer.WaitOne(delta);
        delayTimer.Close();
      }
      // The reset happens after the wait, so the next spacing counts from when this call returns.
      spacingTimer.Reset();
    }

    /// <summary>
    /// Mono never raises DataReceived, so there this thread calls its handler while the port is open.
    /// </summary>
    void PollPort(SerialPort port)
    {
      while (port.IsOpen)
      {
        if (port == serialPort)
        {
          try
          {
            serialPort_DataReceived(port, null);
          }
          catch (IOException)
          { /* the unit went away */ }
        }
        Thread.Sleep(1);
      }
    }

    /// <summary>
    /// The DataReceived event is fired whenever data is received from the serial port.
    /// We should be able to stream lots of data out the port.
    /// </summary>
    void serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
    {
      try
      {
        if (serialPort.BytesToRead > 0)
        {
          // This handler runs on a SerialPort worker thread. BytesToRead is read again for the
          // array size, and Read may return fewer bytes than requested.
          byte[] newData = new byte[serialPort.BytesToRead];
          serialPort.Read(newData, 0, newData.Length);
          OnIOReport(new IOReportEventArgs(IOType.Input, PortType.Serial, serialPort.PortName, newData));

          // The protocol has to be able to handle partial packets because there is no guarantee that you'll
          // get the whole packet at once depending on how the USB or Serial driver forwards data
          streamProtocol.ProcessReceivedBytes(newData);
        }
      }
      catch (InvalidOperationException ioe)
      {
        // specified port is not open
      }
      catch (NullReferenceException ne)
      {
        // specified port is not open or in use
      }
      catch (UnauthorizedAccessException uae)
      {
        // some other application is using this port.  On a base station
        // this probably means there is another instance of this program running
      }
    }
  }
}
