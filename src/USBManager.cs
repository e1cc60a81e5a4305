using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using UnityEngine;

// The device's USB serial link. Every packet goes out as one 64-byte report, and the device
// answers in 64-byte reports.
public class USBManager : MonoBehaviour
{
    private const int REPORT_SIZE = 64;
    public string portName = "";
    private SerialPort serialPort;
    private byte[] receivedReport = new byte[REPORT_SIZE];
    private int receivedCount = 0;
    private static USBManager _instance = null;

    void Awake()
    {
        if (_instance == null)
            _instance = this;
        else
        {
            Destroy(this);
            return;
        }
    }

    public static USBManager Instance
    {
        get { return _instance; }
    }

    // Opens the port when it is not open. A port whose far end has gone (BytesToRead turns -1)
    // is closed, so it can be opened again when the device is back.
    public bool isConnected()
    {
        if (serialPort != null)
        {
            if (serialPort.IsOpen && serialPort.BytesToRead >= 0) return true;
            Close();
            return false;
        }
        try
        {
            serialPort = new SerialPort(portName, 115200);
            serialPort.ReadTimeout = 10;
            serialPort.WriteTimeout = 500;
            serialPort.Open();
            // What the device sent to an earlier connection is not this one's.
            serialPort.DiscardInBuffer();
            receivedCount = 0;
            return true;
        }
        catch (Exception)
        {
            serialPort = null;
            return false;
        }
    }

    public void flushFIFOs()
    {
        if (serialPort == null || !serialPort.IsOpen) return;
        serialPort.DiscardInBuffer();
        serialPort.DiscardOutBuffer();
        receivedCount = 0;
    }

    public void sendDataToHardware(byte[] data)
    {
        if (serialPort == null || !serialPort.IsOpen)
        {
            UnityEngine.Debug.LogError("sendDataToHardware(): USB port is not open.");
            return;
        }
        byte[] report = new byte[REPORT_SIZE];
        Array.Copy(data, report, data.Length);
        try
        {
            serialPort.Write(report, 0, REPORT_SIZE);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("sendDataToHardware(): " + e.Message);
        }
    }

    // Reads what arrives within the read timeout and hands a complete report to CommManager.
    // Returns the count of bytes read, or -1 when the port is not open or the link has dropped.
    // The wait is timed here, since SerialPort.Read on Linux waits some 30 ms at the least.
    public int receiveUSBData()
    {
        if (serialPort == null || !serialPort.IsOpen || serialPort.BytesToRead < 0) return -1;
        Stopwatch waited = Stopwatch.StartNew();
        while (serialPort.BytesToRead == 0)
        {
            if (waited.ElapsedMilliseconds >= serialPort.ReadTimeout) throw new TimeoutException();
            Thread.Sleep(1);
        }
        int count = serialPort.Read(receivedReport, receivedCount, REPORT_SIZE - receivedCount);
        receivedCount += count;
        if (receivedCount == REPORT_SIZE)
        {
            receivedCount = 0;
            CommManager.processReport((byte[])receivedReport.Clone());
        }
        return count;
    }

    public void Close()
    {
        if (serialPort != null) serialPort.Close();
        serialPort = null;
    }
}
