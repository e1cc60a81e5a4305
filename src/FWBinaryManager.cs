/*
 * Updates a connected device's firmware over USB, either from one binary image or from a ZIP
 * bundle holding satellite, MCU, ESP32 and optional factoryFs images. Update runs on the Unity
 * main thread and polls the panel's request flag. When a request arrives it starts a worker thread
 * running FWUpdateZipSequence or FWUpdateOverUsbComm, chosen by isZipMode. Both workers drive a
 * polled state machine in the static updateState: open the image, send a size request, wait for
 * ACK, send packets one at a time with an ACK for each, then send a finish command and wait for
 * its ACK. The loops read and clear the public static ACK/NAK flags, which this class never sets
 * true, and poll receiveUSBData on every pass. Progress and errors are reported through the
 * panel's static statusText.
 */
using System;
using System.IO;
using System.Threading;
using UnityEngine.Networking;
using UnityEngine;
using UnityEngine.SceneManagement;
using Newtonsoft.Json.Linq;
using System.IO.Compression;
using System.Diagnostics;
using System.Linq;

public class FWBinaryManager : MonoBehaviour
{
    /// <summary>
    /// Path of the file to work on. In ZIP mode it first holds the bundle path for extraction, and
    /// updateSingleBinary then overwrites it with each extracted image path before
    /// openFirmwareBinary reads it.
    /// </summary>
    [HideInInspector]
    public static string firmwarePath = "";
    /// <summary>
    /// File-name part of the current image. setDeviceToUpdate uses its prefix to pick the target
    /// mode, and FWUpdateOverUsbComm uses it to pick the label shown with the progress.
    /// </summary>
    public static string localFirmwareProduct = "";
    [HideInInspector]
    public static bool receivedAck = false;
    public static bool receivedNak = false;
    // MCU Update Variables
    public enum UpdateState { idle, initUpdateProccess, waitingForAck_1, sendBinary, waitingForAck_2, finishedFWUpdate, waitingForAck_3, gotErrors };
    /// <summary>
    /// Shared by the worker thread and Update. Update starts a worker only while this is idle, and
    /// each worker leaves it idle when it exits.
    /// </summary>
    public static UpdateState updateState = UpdateState.idle;
    public MessageBox messageBoxPrefab;
    private MessageBox genericMessageBox;
    /// <summary>
    /// Count of image bytes already read. Zero means no packet has been sent yet, and sendFWBinary
    /// uses that to load the remaining count from the stream length.
    /// </summary>
    private int firmwareBinaryReadPtr;
    private int firmwareBinaryRemainingBytes;
    /// <summary>
    /// Set by sendRequestCommand and used as the divisor for the progress percentage.
    /// </summary>
    private int firmwareBinarySize;
    /// <summary>
    /// Reader shared by the packet senders. openFirmwareBinary keeps an existing reader, so callers
    /// set this to null to force the next image to be opened fresh.
    /// </summary>
    private BinaryReader firmwareBinary;
    private static FWBinaryManager _instance = null;
    /// <summary>
    /// setDeviceToUpdate sets exactly one of these three flags. They choose the request, data and
    /// finish command bytes, and the satellite case falls through to the generic commands.
    /// </summary>
    public static bool firmwareMcuUpgradeMode = false;
    public static bool firmwareEsp32UpgradeMode = false;
    public static bool firmwareSatelliteUpgradeMode = false;
    /// <summary>
    /// True only while updateFactoryFs runs. Every exit path of that method clears it again.
    /// </summary>
    public static bool firmwareFactoryFsUpgradeMode = false;
    /// <summary>
    /// Chooses the worker that Update starts, and in updateSingleBinary it suppresses the per-image
    /// finished signal. The ZIP sequence clears it in its finally block.
    /// </summary>
    public static bool isZipMode = false;
    /// <summary>
    /// Prepended to progress text so the panel shows the step, e.g. "Updating MCU (2/4)... 37%".
    /// </summary>
    public static string zipStatusPrefix = "";
    /// <summary>
    /// Progress of the current image, 0 to 100. It is reset for each image.
    /// </summary>
    public static float percentage = 0f;

    void Awake()
    {
        // Keeps the first instance as the singleton. Any later one destroys only this component,
        // not its GameObject.
        if (_instance == null)
            _instance = this;
        else
        {
            Destroy(this);
            return;
        }
    }

    void Start()
    {
        // The message box is parented to the root with worldPositionStays false, so it keeps its
        // prefab-local layout.
        genericMessageBox = Instantiate(messageBoxPrefab);
          genericMessageBox.gameObject.transform.SetParent(this.transform.root, false);
    }

    public static FWBinaryManager Instance
    {
        get { return _instance; }
    }

    void Update()
    {
        // Checked every frame. The request flag is cleared only when updateState is idle, so a
        // request made during an update stays pending until the worker finishes and is then
        // started.
        if(FWUpdaterPanel.Instance.firmwareUpdateRequest)
        {
            if(updateState == UpdateState.idle)
            {
                FWUpdaterPanel.Instance.firmwareUpdateRequest = false;
                if (isZipMode)
                {
                    // Both workers get the same token, so destroying this component stops
                    // whichever loop is running at its next cancellation check.
                    Thread thread = new Thread(() => FWUpdateZipSequence(cancellationTokenSource.Token));
                    thread.Start();
                }
                else
                {
                    Thread thread = new Thread(() => FWUpdateOverUsbComm(cancellationTokenSource.Token));
                    thread.Start();
                }
            }
        }
    }

    /// <summary>
    /// One source serves every worker. OnDestroy cancels it and then disposes it.
    /// </summary>
    private CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();

    void OnDestroy()
    {
        cancellationTokenSource?.Cancel();
        cancellationTokenSource?.Dispose();
    }

    public static void FWUpdateZipSequence(CancellationToken token)
    {
        // Builds a unique folder name from the first 8 hex digits of a GUID ("N" format has no
        // hyphens), so repeated runs do not collide. The finally block deletes it.
        string tempDir = Path.Combine(Path.GetTempPath(), "constellation_fw_update_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        try
        {
            UnityEngine.Debug.Log("Starting ZIP firmware update...");
            FWUpdaterPanel.statusText = "Extracting firmware bundle...";

            Directory.CreateDirectory(tempDir);
            // Extraction or file errors throw into the catch below, and the finally block still
            // cleans up and resets state.
            ZipFile.ExtractToDirectory(firmwarePath, tempDir);

            // The search is recursive, so images inside subfolders are found. When several files
            // share a prefix, the first one returned wins.
            string[] extractedFiles = Directory.GetFiles(tempDir, "*.*", SearchOption.AllDirectories);
            string satPath = extractedFiles.FirstOrDefault(f => Path.GetFileName(f).StartsWith("constellation_sat"));
            string mcuPath = extractedFiles.FirstOrDefault(f => Path.GetFileName(f).StartsWith("constellation_mcu"));
            string esp32Path = extractedFiles.FirstOrDefault(f => Path.GetFileName(f).StartsWith("constellation_esp32"));
            // factoryFs is optional and must match this exact name. The three prefixed images are
            // required.
            string factoryFsPath = extractedFiles.FirstOrDefault(f => Path.GetFileName(f) == "factoryFs.bin");

            // Returning here still runs the finally block, which sends the finished signal and
            // resets the flags. The finally block does not touch statusText, so the missing-files
            // message stays visible.
            if (satPath == null || mcuPath == null || esp32Path == null)
            {
                string missing = "";
                if (satPath == null) missing += "constellation_sat*.bin ";
                if (mcuPath == null) missing += "constellation_mcu*.bin ";
                if (esp32Path == null) missing += "constellation_esp32*.bin ";

                FWUpdaterPanel.statusText = "ZIP is missing required files: " + missing.Trim();
                UnityEngine.Debug.LogError("ZIP missing: " + missing);
                updateState = UpdateState.idle;
                return;
            }

            // Sets the step labels. With factoryFs they run 1/4 to 4/4 and ESP32 is step 4;
            // without it ESP32 shows as 3/3.
            int totalSteps = factoryFsPath != null ? 4 : 3;
            int currentStep = 0;

            // Step 1: Satellite
            currentStep++;
            // The started signal goes out before the first image and again after each device
            // restart, once the USB link is back.
            sendFirmwareUpdateStarted();
            zipStatusPrefix = $"Updating Satellite ({currentStep}/{totalSteps})... ";
            FWUpdaterPanel.statusText = zipStatusPrefix + "Please make sure the satellite is powered on.";
            UnityEngine.Debug.Log($"Step {currentStep}: Satellite update");
            // Passing false keeps the USB port open for the later steps. A false result ends the
            // sequence through the finally block.
            if (!updateSingleBinary(satPath, token, false))
            {
                FWUpdaterPanel.statusText = "Satellite update failed. Please make sure the satellite is powered on and in range.";
                return;
            }
            if (token.IsCancellationRequested) return;
            Thread.Sleep(2000);

            // Step 2: MCU. The device restarts after the update, so wait for the
            // USB reconnect before sending factoryFs/ESP32.
            currentStep++;
            zipStatusPrefix = $"Updating MCU ({currentStep}/{totalSteps})... ";
            UnityEngine.Debug.Log($"Step {currentStep}: MCU update");
            // Used only for the timing figures in the log lines.
            System.Diagnostics.Stopwatch mcuTimer = System.Diagnostics.Stopwatch.StartNew();
            if (!updateSingleBinary(mcuPath, token, false))
            {
                FWUpdaterPanel.statusText = "Error updating MCU firmware!";
                return;
            }
            UnityEngine.Debug.Log($"MCU binary transfer done in {mcuTimer.Elapsed.TotalSeconds:F1}s. Waiting for device to restart...");
            if (token.IsCancellationRequested) return;

            FWUpdaterPanel.statusText = "MCU updated. Waiting for device to restart...";
            // The 45000 ms budget covers both the disconnect phase and the reconnect phase
            // together.
            if (!waitForUsbReconnection(token, 45000))
            {
                FWUpdaterPanel.statusText = "Device did not reconnect after MCU update!";
                return;
            }
            UnityEngine.Debug.Log($"USB reconnected {mcuTimer.Elapsed.TotalSeconds:F1}s after MCU binary transfer finished. Waiting for SPI init...");
            Thread.Sleep(2000); // give the device time to initialize SPI

            UnityEngine.Debug.Log($"SPI init wait done ({mcuTimer.Elapsed.TotalSeconds:F1}s total since MCU transfer). Sending firmware update started.");
            sendFirmwareUpdateStarted();

            // Step 3: factoryFs, sent before ESP32
            if (factoryFsPath != null)
            {
                currentStep++;
                zipStatusPrefix = $"Updating factoryFs ({currentStep}/{totalSteps})... ";
                UnityEngine.Debug.Log($"Step {currentStep}: factoryFs update");
                // Uses its own chunked command protocol rather than the updateSingleBinary state
                // machine. It returns true once the last chunk is acknowledged.
                if (!updateFactoryFs(factoryFsPath, token))
                {
                    FWUpdaterPanel.statusText = "Error updating factoryFs!";
                    return;
                }
                if (token.IsCancellationRequested) return;

                FWUpdaterPanel.statusText = "factoryFs updated. Waiting for device to restart...";
                if (!waitForUsbReconnection(token, 45000))
                {
                    FWUpdaterPanel.statusText = "Device did not reconnect after factoryFs update!";
                    return;
                }
                // Give the device a few seconds to reboot fully before sending the next
                // update-started packet.
                Thread.Sleep(5000);
                sendFirmwareUpdateStarted();
            }

            // Step 4: ESP32 — last, after factoryFs finishes rebooting
            currentStep++;
            zipStatusPrefix = $"Updating ESP32 ({currentStep}/{totalSteps})... ";
            UnityEngine.Debug.Log($"Step {currentStep}: ESP32 update");
            // Passing true closes USB after the ESP32 image. It also lets a reset-ACK timeout or a
            // disconnect during that wait count as success.
            if (!updateSingleBinary(esp32Path, token, true))
            {
                FWUpdaterPanel.statusText = "Error updating ESP32 firmware!";
                return;
            }

            // The finished signal in the finally block is sent only if USB is still connected.
            // After the ESP32 step closed the port, that check decides whether it goes out.
            FWUpdaterPanel.statusText = "Firmware updated successfully! Device will restart.";
            UnityEngine.Debug.Log("ZIP firmware update completed successfully!");
        }
        catch (Exception e)
        {
            // Any exception ends the whole sequence. Only the message reaches the panel, while the
            // log gets the stack trace too.
            FWUpdaterPanel.statusText = "Error during firmware update: " + e.Message;
            UnityEngine.Debug.LogError("ZIP update exception: " + e.Message + "\n" + e.StackTrace);
        }
        finally
        {
            // A cleanup failure is only logged, so the state reset below always runs.
            try
            {
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("Failed to clean temp dir: " + e.Message);
            }

            // Clearing these flags and returning to idle lets Update start another worker on the
            // next request.
            sendFirmwareUpdateFinished();
            isZipMode = false;
            zipStatusPrefix = "";
            CommManager.firmwareUpgradeMode = false;
            updateState = UpdateState.idle;
        }
    }

    // Updates a single binary file. Returns true on success.
    // closeUsbOnComplete: if true, closes USB when done (use for last binary).
    private static bool updateSingleBinary(string binaryPath, CancellationToken token, bool closeUsbOnComplete)
    {
        // The product name is taken after the last '/' or '\', and setDeviceToUpdate depends on it.
        firmwarePath = binaryPath;
        // Splits on both separators so either path style works, e.g. "C:\tmp\x/sat_v2.bin" gives
        // "sat_v2.bin".
        string[] tokens = binaryPath.Split(new[] { "/", "\\" }, System.StringSplitOptions.None);
        localFirmwareProduct = tokens[tokens.Length - 1];

        // Clears per-binary state so the previous image's reader, counters and flags do not carry
        // over. The earlier reader was closed when its call left the loop.
        Instance.firmwareBinary = null;
        Instance.firmwareBinaryReadPtr = 0;
        Instance.firmwareBinaryRemainingBytes = 0;
        receivedAck = false;
        receivedNak = false;
        percentage = 0f;

        // Becomes true only on the reset ACK, or for the last image on a reset-ACK timeout or a
        // USB disconnect during that wait.
        bool isSuccessful = false;
        bool state = true;
        long timerStartInMs = 0;
        long timerInMs = 0;
        // Every ACK wait in this loop gets 500 ms.
        int toutMs = 500;
        byte sendRequestErrorCounter = 0;

        // CommManager.firmwareUpgradeMode stays set when this method returns. The ZIP sequence
        // clears it in its finally block.
        updateState = UpdateState.initUpdateProccess;
        CommManager.firmwareUpgradeMode = true;
        while (state)
        {
            // Cancellation closes the reader and returns false at once, without closing USB.
            if (token.IsCancellationRequested)
            {
                updateState = UpdateState.idle;
                if (Instance.firmwareBinary != null) { Instance.firmwareBinary.Close(); Instance.firmwareBinary = null; }
                return false;
            }
            switch (updateState)
            {
                // The exit state, reached on success, on error and on USB loss. The port is closed
                // only for the last image.
                case UpdateState.idle:
                    if (Instance.firmwareBinary != null) { Instance.firmwareBinary.Close(); Instance.firmwareBinary = null; }
                    if (closeUsbOnComplete) USBManager.Instance.Close();
                    state = false;
                    break;

                case UpdateState.initUpdateProccess:
                    // On a retry from waitingForAck_1 the reader is already open, so
                    // openFirmwareBinary keeps it. Its position is still 0, because no packet has
                    // been sent.
                    Instance.openFirmwareBinary();
                    if (Instance.firmwareBinary != null)
                    {
                        USBManager.Instance.flushFIFOs();
                        // An unknown prefix ends the update with idle, and the method returns
                        // false.
                        if (!Instance.setDeviceToUpdate())
                        {
                            FWUpdaterPanel.statusText = "File name does not correspond to Constellation!";
                            updateState = UpdateState.idle;
                            break;
                        }
                        Instance.sendRequestCommand();
                        // TickCount is in milliseconds, and each wait measures from this start
                        // mark.
                        timerStartInMs = System.Environment.TickCount;
                        timerInMs = 0;
                        updateState = UpdateState.waitingForAck_1;
                    }
                    else updateState = UpdateState.gotErrors;
                    // Waits 1 s after every init pass, including retries.
                    Thread.Sleep(1000);
                    break;

                case UpdateState.waitingForAck_1:
                    // Each request gets a 500 ms window, and a timeout increments the counter and
                    // resends. After three timeouts the counter is 3, so the fourth request fails
                    // on its first pass unless an ACK has already arrived.
                    if (timerInMs < toutMs)
                    {
                        timerInMs = System.Environment.TickCount - timerStartInMs;
                        if (Instance.getAckState()) updateState = UpdateState.sendBinary;
                        else if (Instance.getNakState() || (sendRequestErrorCounter >= 3)) updateState = UpdateState.gotErrors;
                    }
                    else
                    {
                        sendRequestErrorCounter++;
                        updateState = UpdateState.initUpdateProccess;
                    }
                    break;

                // Stop-and-wait: one packet is sent, then waitingForAck_2 must see its ACK before
                // the next one goes.
                case UpdateState.sendBinary:
                    Instance.sendFWBinary();
                    timerStartInMs = System.Environment.TickCount;
                    timerInMs = 0;
                    updateState = UpdateState.waitingForAck_2;
                    break;

                case UpdateState.waitingForAck_2:
                    timerInMs = System.Environment.TickCount - timerStartInMs;
                    if (Instance.getAckState())
                    {
                        // Example: with a 1000-byte image and 410 bytes remaining, (1000 - 410) /
                        // 1000 * 100 gives 59%.
                        percentage = (((float)(Instance.firmwareBinarySize - Instance.firmwareBinaryRemainingBytes)/ Instance.firmwareBinarySize) * 100);
                        FWUpdaterPanel.statusText = zipStatusPrefix + percentage.ToString("0") + "%";

                        if (Instance.firmwareBinaryRemainingBytes > 0) updateState = UpdateState.sendBinary;
                        else updateState = UpdateState.finishedFWUpdate;
                    }
                    else if (Instance.getNakState() || timerInMs > toutMs) updateState = UpdateState.gotErrors;
                    break;

                // The per-image finished signal is skipped for the last image and in ZIP mode. The
                // ZIP sequence sends it once from its finally block.
                case UpdateState.finishedFWUpdate:
                    // Send finished signal for FW upgrade
                    if (!closeUsbOnComplete && !isZipMode)
                        sendFirmwareUpdateFinished();
                    // Sends the target-specific finish command, and its ACK is what
                    // waitingForAck_3 waits for.
                    Instance.sendResetCmd();
                    timerStartInMs = System.Environment.TickCount;
                    timerInMs = 0;
                    updateState = UpdateState.waitingForAck_3;
                    break;

                case UpdateState.waitingForAck_3:
                    timerInMs = System.Environment.TickCount - timerStartInMs;
                    if (Instance.getAckState())
                    {
                        isSuccessful = true;
                        updateState = UpdateState.idle;
                    }
                    else if (Instance.getNakState()) updateState = UpdateState.gotErrors;
                    else if (timerInMs > toutMs)
                    {
                        if (closeUsbOnComplete)
                        {
                            // Device may have reset before we got the ACK; treat as success
                            UnityEngine.Debug.Log("Reset ACK timed out but firmware was fully transferred. Treating as success.");
                            isSuccessful = true;
                            updateState = UpdateState.idle;
                        }
                        else
                        {
                            updateState = UpdateState.gotErrors;
                        }
                    }
                    break;
            }
            // Errors become idle here and isSuccessful stays false, so the idle case on the next
            // pass closes the reader and the method returns false.
            if (updateState == UpdateState.gotErrors) updateState = UpdateState.idle;

            if (updateState != UpdateState.idle)
            {
                try
                {
                    // A result of -1 is treated as a lost link and ends the loop. It counts as
                    // success only while waiting for the reset ACK of the last image.
                    if (USBManager.Instance.receiveUSBData() == -1)
                    {
                        if (updateState == UpdateState.waitingForAck_3 && closeUsbOnComplete)
                        {
                            // USB disconnected while waiting for reset ACK — likely device restarting
                            UnityEngine.Debug.Log("USB disconnected during reset ACK wait. Device restarting as expected.");
                            isSuccessful = true;
                        }
                        updateState = UpdateState.idle;
                    }
                }
                catch (TimeoutException){}
                catch (Exception e)
                {
                    // Other receive errors are logged and polling continues, so the state timeouts
                    // still bound the loop.
                    UnityEngine.Debug.LogWarning("receiveUSBData exception: " + e.Message);
                }
            }
        }

        return isSuccessful;
    }

    // Updates factoryFs over CMD 0x67/0x68 protocol. Returns true on success.
    private static bool updateFactoryFs(string factoryFsPath, CancellationToken token)
    {
        // Uses a local reader, separate from the shared firmwareBinary used by updateSingleBinary.
        BinaryReader reader = null;
        try
        {
            firmwareFactoryFsUpgradeMode = true;
            CommManager.firmwareUpgradeMode = true;

            reader = new BinaryReader(File.OpenRead(factoryFsPath));
            // The size is packed big-endian into bytes 1 to 4, e.g. 123456 (0x0001E240) becomes 00
            // 01 E2 40.
            int fileSize = (int)reader.BaseStream.Length;

            // Send CMD_APP_FIRMWARE_FACTORYFS_REQUEST (0x67), packing total_size and filename
            string[] tokens = factoryFsPath.Split(new[] { "/", "\\" }, System.StringSplitOptions.None);
            string fileName = tokens[tokens.Length - 1];
            byte[] nameBytes = System.Text.Encoding.ASCII.GetBytes(fileName);
            // The 64-byte request holds the name length in byte 5. The name bytes start at offset
            // 6 and are cut off at the end of the buffer, so at most 58 of them are sent.
            byte[] reqCmd = new byte[64];
            reqCmd[0] = 0x67; // CMD_APP_FIRMWARE_FACTORYFS_REQUEST
            reqCmd[1] = (byte)((fileSize >> 24) & 0xFF);
            reqCmd[2] = (byte)((fileSize >> 16) & 0xFF);
            reqCmd[3] = (byte)((fileSize >> 8) & 0xFF);
            reqCmd[4] = (byte)(fileSize & 0xFF);
            reqCmd[5] = (byte)nameBytes.Length;
            for (int i = 0; i < nameBytes.Length && (i + 6) < 64; i++)
            {
                reqCmd[6 + i] = nameBytes[i];
            }

            // Wait for ACK with retry (3 attempts)
            bool requestAcked = false;
            int requestRetries = 0;
            // Up to three attempts, each waiting up to 10 s for an ACK, with a 1 s pause after
            // each failure.
            while (!requestAcked && requestRetries < 3)
            {
                if (token.IsCancellationRequested) { reader.Close(); firmwareFactoryFsUpgradeMode = false; return false; }

                // Verify USB is still connected before sending
                if (!USBManager.Instance.isConnected())
                {
                    UnityEngine.Debug.LogError("factoryFs: USB not connected");
                    reader.Close();
                    firmwareFactoryFsUpgradeMode = false;
                    return false;
                }

                // Clear any stale ACK/NAK from previous updates
                USBManager.Instance.flushFIFOs();
                receivedAck = false;
                receivedNak = false;

                UnityEngine.Debug.Log("factoryFs request attempt " + (requestRetries + 1));
                USBManager.Instance.sendDataToHardware(reqCmd);

                // waitForAckWithTimeout also returns false on a NAK, so a NAK counts as a failed
                // attempt and is retried.
                if (waitForAckWithTimeout(token, 10000))
                {
                    requestAcked = true;
                }
                else
                {
                    requestRetries++;
                    UnityEngine.Debug.LogWarning("factoryFs request attempt " + requestRetries + " not acknowledged, retrying...");
                    Thread.Sleep(1000);
                }
            }

            if (!requestAcked)
            {
                UnityEngine.Debug.LogError("factoryFs request not acknowledged after 3 attempts");
                reader.Close();
                firmwareFactoryFsUpgradeMode = false;
                return false;
            }

            // Send payload in 59-byte chunks (with CMD byte = 60-byte USB packet)
            int remaining = fileSize;
            int written = 0;

            while (remaining > 0 && !token.IsCancellationRequested)
            {
                // Example: a 130-byte file goes out as chunks of 59, 59 and 12 bytes, i.e. USB
                // packets of 60, 60 and 13 bytes.
                int chunkSize = Math.Min(remaining, 59);
                byte[] packet = new byte[chunkSize + 1];
                packet[0] = 0x68; // CMD_APP_FIRMWARE_FACTORYFS_PAYLOAD

                for (int i = 1; i <= chunkSize; i++)
                {
                    packet[i] = reader.ReadByte();
                }

                USBManager.Instance.sendDataToHardware(packet);
                remaining -= chunkSize;
                written += chunkSize;

                // Stop-and-wait again: each chunk must be acknowledged within 5 s, or the whole
                // factoryFs update fails.
                if (!waitForAckWithTimeout(token, 5000))
                {
                    UnityEngine.Debug.LogError("factoryFs payload chunk not acknowledged");
                    reader.Close();
                    firmwareFactoryFsUpgradeMode = false;
                    return false;
                }

                // Progress counts bytes acknowledged so far, e.g. 118 of 130 gives 91%.
                percentage = ((float)written / fileSize) * 100f;
                FWUpdaterPanel.statusText = zipStatusPrefix + percentage.ToString("0") + "%";
            }

            reader.Close();
            firmwareFactoryFsUpgradeMode = false;
            UnityEngine.Debug.Log("factoryFs update completed successfully");
            return true;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogError("factoryFs update exception: " + e.Message + "\n" + e.StackTrace);
            reader?.Close();
            firmwareFactoryFsUpgradeMode = false;
            return false;
        }
    }

    /// <summary>
    /// Polls receiveUSBData and then consumes whichever flag is set. It returns true on an ACK and
    /// false on a NAK, on cancellation or after timeoutMs. The int subtraction stays correct even
    /// if TickCount wraps, in C#'s default unchecked context.
    /// </summary>
    private static bool waitForAckWithTimeout(CancellationToken token, int timeoutMs)
    {
        int startTime = System.Environment.TickCount;
        while (System.Environment.TickCount - startTime < timeoutMs)
        {
            if (token.IsCancellationRequested)
                return false;

            try
            {
                // Receive errors are swallowed so the wait continues until an ACK, a NAK or the
                // deadline.
                USBManager.Instance.receiveUSBData();
            }
            catch (Exception) { }

            if (receivedAck)
            {
                receivedAck = false;
                return true;
            }
            if (receivedNak)
            {
                receivedNak = false;
                return false;
            }

            Thread.Sleep(1);
        }

        return false;
    }

    /// <summary>
    /// Both phases share one stopwatch budget. The disconnect has to be seen by a 200 ms poll; if
    /// none is seen before the budget runs out, phase 2 has no time left and the method returns
    /// false.
    /// </summary>
    private static bool waitForUsbReconnection(CancellationToken token, int timeoutMs)
    {
        System.Diagnostics.Stopwatch overallTimer = System.Diagnostics.Stopwatch.StartNew();

        // Phase 1: Wait for USB to disconnect (device restarting)
        UnityEngine.Debug.Log("waitForUsbReconnection: Phase 1 - waiting for USB disconnect...");
        while (overallTimer.ElapsedMilliseconds < timeoutMs)
        {
            if (token.IsCancellationRequested)
                return false;

            if (!USBManager.Instance.isConnected())
            {
                UnityEngine.Debug.Log($"waitForUsbReconnection: USB disconnected after {overallTimer.Elapsed.TotalSeconds:F1}s (MCUboot image swap in progress)");
                break;
            }

            Thread.Sleep(200);
        }

        // Phase 2: Wait for USB to reconnect
        UnityEngine.Debug.Log("waitForUsbReconnection: Phase 2 - waiting for USB reconnect...");
        // Checks for reconnection every 500 ms, using whatever budget phase 1 left.
        while (overallTimer.ElapsedMilliseconds < timeoutMs)
        {
            if (token.IsCancellationRequested)
                return false;

            if (USBManager.Instance.isConnected())
            {
                UnityEngine.Debug.Log($"waitForUsbReconnection: USB reconnected after {overallTimer.Elapsed.TotalSeconds:F1}s total");
                return true;
            }

            Thread.Sleep(500);
        }

        UnityEngine.Debug.LogError($"waitForUsbReconnection: timed out after {overallTimer.Elapsed.TotalSeconds:F1}s");
        return false;
    }

    /// <summary>
    /// Single-image update. Unlike updateSingleBinary it returns nothing, always closes USB on
    /// exit, and reports success or failure only through statusText.
    /// </summary>
    public static void FWUpdateOverUsbComm(CancellationToken token)
    {
        bool state = true;
        long timerStartInMs = 0;
        long timerInMs = 0;
        int toutMs = 500;
        byte sendRequestErrorCounter = 0;
        string binaryName = "firmware";
        // The label is chosen from the prefix before setDeviceToUpdate runs, and an unknown prefix
        // keeps "firmware".
        if (localFirmwareProduct.StartsWith("constellation_esp32")) binaryName = "ESP32";
        else if (localFirmwareProduct.StartsWith("constellation_mcu")) binaryName = "MCU";
        else if (localFirmwareProduct.StartsWith("constellation_sat")) binaryName = "Satellite";

        UnityEngine.Debug.Log("Starting Firmware update...");
        updateState = UpdateState.initUpdateProccess;
        while (state)
        {
            // Cancellation does not return here. It routes through the idle case so that the
            // reader and the USB port still get closed.
            if (token.IsCancellationRequested)
            {
                UnityEngine.Debug.Log("Closing the application. End FW update process!!");
                updateState = UpdateState.idle;
            }

            switch (updateState)
            {
                case UpdateState.idle:
                    UnityEngine.Debug.Log("Entered UpdateState.idle...");
                    percentage = 0;
                    if (Instance.firmwareBinary != null) { Instance.firmwareBinary.Close(); Instance.firmwareBinary = null; }
                    // USB is closed on every exit, whether the update succeeded, failed or was
                    // cancelled.
                    USBManager.Instance.Close();
                    state = false;
                    break;
      
                case UpdateState.initUpdateProccess:
                    UnityEngine.Debug.Log("Entered initUpdateProccess...");
                    Instance.openFirmwareBinary();
                    if (Instance.firmwareBinary != null)
                    {
                        UnityEngine.Debug.Log("UpdateState.initUpdateProccess: firmware file opened successfully!");
                        CommManager.firmwareUpgradeMode = true;
                        USBManager.Instance.flushFIFOs();
                        if (!Instance.setDeviceToUpdate()) // wrong target   
                        {
                            FWUpdaterPanel.statusText = "File name does not correspond to Constellation!";
                            updateState = UpdateState.idle;
                            break;
                        }

                        // Send app cmd firmware update started
                        sendFirmwareUpdateStarted();
                        // This sits in the init state, so each retry resends both the started
                        // signal and the size request.
                        Instance.sendRequestCommand();
                        timerStartInMs = System.Environment.TickCount;
                        timerInMs = 0;
                        updateState = UpdateState.waitingForAck_1;
                    }
                    else // Error opening firmware binary
                    {
                        UnityEngine.Debug.LogError("UpdateState.pingDevice: firmware file was not properly opened.");
                        updateState = UpdateState.gotErrors;
                    }
                    Thread.Sleep(1000);
                    break;

                case UpdateState.waitingForAck_1:
                    // Same retry rule as in updateSingleBinary: 500 ms per request, and after
                    // three timeouts the fourth request fails on its first pass without an ACK.
                    if (timerInMs < toutMs)
                    {
                        timerInMs = System.Environment.TickCount - timerStartInMs;
                        if (Instance.getAckState()) updateState = UpdateState.sendBinary;
                        else if (Instance.getNakState() || (sendRequestErrorCounter >= 3)) updateState = UpdateState.gotErrors;
                    }
                    else
                    {
                        sendRequestErrorCounter++;
                        updateState = UpdateState.initUpdateProccess; // Retry binary image request
                    }
                    break;

                case UpdateState.sendBinary:
                    Instance.sendFWBinary();
                    timerStartInMs = System.Environment.TickCount;
                    timerInMs = 0;
                    updateState = UpdateState.waitingForAck_2;
                    break;
                
                case UpdateState.waitingForAck_2:
                    timerInMs = System.Environment.TickCount - timerStartInMs;
                    if (Instance.getAckState())
                    {
                        // Calculate percentage update
                        percentage = (((float)(Instance.firmwareBinarySize - Instance.firmwareBinaryRemainingBytes)/ Instance.firmwareBinarySize) * 100);
                        FWUpdaterPanel.statusText = "Updating " + binaryName  + "... " + percentage.ToString("0") + "%";

                        if (Instance.firmwareBinaryRemainingBytes > 0) updateState = UpdateState.sendBinary;
                        else updateState = UpdateState.finishedFWUpdate;
                    }
                    else if (Instance.getNakState() || timerInMs > toutMs) updateState = UpdateState.gotErrors;
                    break;
                    
                case UpdateState.finishedFWUpdate:
                    // Send finished signal for FW upgrade
                    UnityEngine.Debug.Log("Entered finishedFWUpdate...");
                    // Only the MCU and satellite targets get the generic finished signal before
                    // the reset command.
                    if (firmwareMcuUpgradeMode || firmwareSatelliteUpgradeMode)
                        sendFirmwareUpdateFinished();
                    Instance.sendResetCmd();
                    timerStartInMs = System.Environment.TickCount;
                    timerInMs = 0;
                    updateState = UpdateState.waitingForAck_3;
                    break;

                case UpdateState.waitingForAck_3:
                    timerInMs = System.Environment.TickCount - timerStartInMs;
                    if (Instance.getAckState())
                    {
                        // Only the ESP32 target is told that the device will restart.
                        if (firmwareEsp32UpgradeMode)
                            FWUpdaterPanel.statusText = "Firmware updated successfully! Device will restart.";
                        else
                            FWUpdaterPanel.statusText = "Firmware updated successfully!";
                        updateState = UpdateState.idle;
                    }
                    else if (Instance.getNakState() || timerInMs > toutMs) updateState = UpdateState.gotErrors;
                    break;
            }
            if (updateState == UpdateState.gotErrors) 
            {
                // Every failure path that reaches gotErrors shows this same generic message.
                FWUpdaterPanel.statusText = "There was an error while upgrading the firmware binary!";
                updateState = UpdateState.idle;
            }

            // Read from serial port
            if (updateState != UpdateState.idle)
            {
                try
                {
                    // A result of -1 ends the update and reports a USB connection error.
                    if (USBManager.Instance.receiveUSBData() == -1)
                    {
                        updateState = UpdateState.idle;
                        FWUpdaterPanel.statusText = "USB connection error!";
                        UnityEngine.Debug.LogError("USB connection error!");
                    }
                }
                catch (System.TimeoutException){ UnityEngine.Debug.Log("System.TimeoutException in serial.ReadLine - " + System.Environment.TickCount.ToString()); }
                catch (System.Exception e)
                {
                    UnityEngine.Debug.Log("receiveUSBData(): USB exception caught!");
                    UnityEngine.Debug.LogWarning("Exception: " + e.Message + " StackTrace: " + e.StackTrace);
                }
            }
        }
        UnityEngine.Debug.Log("Finished FW thread!");
    }

    /// <summary>
    /// Clears all three modes first so the previous image's mode cannot carry over. The prefixes
    /// are checked in the order ESP32, MCU, satellite, and it returns false if none match.
    /// </summary>
    private bool setDeviceToUpdate()
    {
        firmwareMcuUpgradeMode = false;
        firmwareEsp32UpgradeMode = false;
        firmwareSatelliteUpgradeMode = false;

        if (localFirmwareProduct.StartsWith("constellation_esp32"))
        {
            UnityEngine.Debug.Log("Set ESP32 update mode");
            firmwareEsp32UpgradeMode = true;
            return true;
        }
        else if (localFirmwareProduct.StartsWith("constellation_mcu"))
        {
            UnityEngine.Debug.Log("Set MCU update mode");
            firmwareMcuUpgradeMode = true;
            return true;
        }
        else if (localFirmwareProduct.StartsWith("constellation_sat"))
        {
            UnityEngine.Debug.Log("Set Satellite update mode");
            firmwareSatelliteUpgradeMode = true;
            return true;
        }
        return false;
    }

    /// <summary>
    /// ESP32 and MCU have their own request commands. Satellite, or no flag at all, gets the
    /// generic one.
    /// </summary>
    private byte getUpdatedRequestCommand()
    {
        if (firmwareEsp32UpgradeMode) return (byte)CommManager.Command.CMD_APP_FIRMWARE_REQUEST_ESP32;
        else if (firmwareMcuUpgradeMode) return (byte)CommManager.Command.CMD_APP_MCU_FIRMWARE_REQUEST;
        else return (byte)CommManager.Command.CMD_APP_FIRMWARE_REQUEST;
    }

    private byte getFirmwareCommandToUpdate()
    {
        if (firmwareEsp32UpgradeMode) return (byte)CommManager.Command.CMD_APP_FIRMWARE_UPDATE_BIN_FILE_ESP32;
        else if (firmwareMcuUpgradeMode) return (byte)CommManager.Command.CMD_APP_FIRMWARE_UPDATE_BIN_FILE_MCU;
        else return (byte)CommManager.Command.CMD_APP_FIRMWARE_UPDATE_BIN_FILE;
    }

    private byte getFinishedFWUpdateCommand()
    {
        if (firmwareEsp32UpgradeMode) return (byte)CommManager.Command.CMD_APP_FIRMWARE_UPDATE_FINISHED_ESP32;
        else if (firmwareMcuUpgradeMode) return (byte)CommManager.Command.CMD_APP_MCU_FIRMWARE_UPDATE_FINISHED;
        else return (byte)CommManager.Command.CMD_APP_FIRMWARE_UPDATE_FINISHED;
    }

    /// <summary>
    /// Returns true for an already open reader without resetting its position. It returns false for
    /// an empty path, and also when opening throws, after logging the message.
    /// </summary>
    private bool openFirmwareBinary()
    {
        // Check if firmware file was already opened previously
        if (Instance.firmwareBinary != null)
        {
            UnityEngine.Debug.Log("The binary file was previously opened and read.");
            return (true);
        }

        // Try to open and read the firmware binary file
        try
        {
            if (firmwarePath != null && firmwarePath != "")
            {
                UnityEngine.Debug.Log("openFirmwareBinary() >> firmwarePath: "+firmwarePath);
                Instance.firmwareBinary = new BinaryReader(File.OpenRead(firmwarePath));
                if (Instance.firmwareBinary == null) return (false);
                Instance.firmwareBinaryReadPtr = 0;
                Instance.firmwareBinaryRemainingBytes = 0;
                return (true);
            }
        }
        catch (Exception e) { UnityEngine.Debug.LogError("Exception @ openFirmwareBinary(): " + e.Message); }

        return (false);
    }

    /// <summary>
    /// Sends one command byte followed by 59 image bytes, 60 in all. The read pointer and the
    /// remaining count are updated for every byte read.
    /// </summary>
    private void SendFullFWPacket()
    {
        // Sending an array of bytes (binary) to the MCU firmware (60 bytes = max packet length)
        byte[] sendData = new byte[60];
        sendData[0] = getFirmwareCommandToUpdate();
        for (int i=1; i<60; i++)
        {
            sendData[i] = firmwareBinary.ReadByte();
            firmwareBinaryReadPtr++;
            firmwareBinaryRemainingBytes--;
        }

        // Send data to output
        USBManager.Instance.sendDataToHardware(sendData);
    }

    /// <summary>
    /// Sends the tail of the image, e.g. 12 bytes left gives a 13-byte packet. Setting remaining to
    /// 0 makes waitingForAck_2 move on to finishedFWUpdate.
    /// </summary>
    private void SendRemainingFWPacket()
    {
        int packetSize = firmwareBinaryRemainingBytes+1;
        byte[] sendData = new byte[packetSize];
        sendData[0] = getFirmwareCommandToUpdate();
        for (int i=1; i<packetSize; i++)
        {
            sendData[i] = firmwareBinary.ReadByte();
            firmwareBinaryReadPtr++;
        }
        firmwareBinaryRemainingBytes = 0;

        // Send data to output
        USBManager.Instance.sendDataToHardware(sendData);
    }

    public void sendFWBinary()
    {
        // Example: for a 130-byte image the first call sets remaining to 130. It sends 59 (71
        // left), then 59 (12 left), then a 13-byte final packet.
        if (firmwareBinaryReadPtr == 0) firmwareBinaryRemainingBytes = (int)(firmwareBinary.BaseStream.Length);

        if (firmwareBinaryRemainingBytes >= (60-1)) SendFullFWPacket();
        else SendRemainingFWPacket();
    }

    /// <summary>
    /// Sends a 5-byte request: the command byte, then the image size big-endian. It also records
    /// the size used for the progress percentage.
    /// </summary>
    private void sendRequestCommand()
    {
        byte cmd = getUpdatedRequestCommand();
        firmwareBinarySize = (int)(firmwareBinary.BaseStream.Length);
        byte[] sendData = new byte[5] {cmd, (byte)((firmwareBinarySize>>24)&0xff), (byte)((firmwareBinarySize>>16)&0xff), (byte)((firmwareBinarySize>>8)&0xff), (byte)((firmwareBinarySize>>0)&0xff) };
        USBManager.Instance.sendDataToHardware(sendData);
    }

    private void sendResetCmd()
    {
        // The finish command is sent alone, and the update loops treat its ACK as the reset
        // acknowledgement.
        byte[] sendData = new byte[1] { getFinishedFWUpdateCommand() };
        USBManager.Instance.sendDataToHardware(sendData);
    }

    /// <summary>
    /// Read-and-clear, so each ACK advances the state machine only once.
    /// </summary>
    private bool getAckState()
    {
        if (receivedAck)
        {
            receivedAck = false;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Read-and-clear like getAckState, so each NAK fails only one wait.
    /// </summary>
    private bool getNakState()
    {
        if (receivedNak)
        {
            UnityEngine.Debug.Log("getNakState() WARNING!!! receivedNak = true!");
            receivedNak = false;
            return true;
        }
        return false;
    }

    // Send firmware update start/finish signals to the device
    private static void sendFirmwareUpdateStarted()
    {
        try
        {
            if (USBManager.Instance.isConnected())
            {
                byte[] sendData = { (byte)CommManager.Command.CMD_APP_FIRMWARE_UPDATE_STARTED };
                USBManager.Instance.sendDataToHardware(sendData);
                UnityEngine.Debug.Log("Sent CMD_APP_FIRMWARE_UPDATE_STARTED");
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("Failed to send firmware update started: " + e.Message);
        }
    }

    /// <summary>
    /// Always sends the generic finished command, whatever the target mode. It is a separate
    /// command from the one getFinishedFWUpdateCommand chooses.
    /// </summary>
    private static void sendFirmwareUpdateFinished()
    {
        try
        {
            if (USBManager.Instance.isConnected())
            {
                byte[] sendData = { (byte)CommManager.Command.CMD_APP_FIRMWARE_UPDATE_FINISHED };
                USBManager.Instance.sendDataToHardware(sendData);
                UnityEngine.Debug.Log("Sent CMD_APP_FIRMWARE_UPDATE_FINISHED");
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("Failed to send firmware update finished: " + e.Message);
        }
    }
}
