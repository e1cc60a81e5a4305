/*
 * Turns device reports into FWBinaryManager's answer flags. USBManager.receiveUSBData passes each
 * complete 64-byte report to processReport. While firmwareUpgradeMode is set, processReport sets
 * receivedAck or receivedNak from the report's first byte. The Command values are the numbers sent
 * as the first byte of reports on the link.
 */
using UnityEngine;

public class CommManager : MonoBehaviour
{
    public static bool firmwareUpgradeMode = false;

    // The factoryFs commands, 0x67 and 0x68, are written as numbers by FWBinaryManager.
    public enum Command : byte
    {
        ACK = 0x06,
        NAK = 0x15,
        CMD_APP_FIRMWARE_UPDATE_STARTED = 0x50,
        CMD_APP_FIRMWARE_UPDATE_FINISHED = 0x51,
        CMD_APP_FIRMWARE_REQUEST = 0x52,
        CMD_APP_FIRMWARE_UPDATE_BIN_FILE = 0x53,
        CMD_APP_MCU_FIRMWARE_REQUEST = 0x54,
        CMD_APP_FIRMWARE_UPDATE_BIN_FILE_MCU = 0x55,
        CMD_APP_MCU_FIRMWARE_UPDATE_FINISHED = 0x56,
        CMD_APP_FIRMWARE_REQUEST_ESP32 = 0x57,
        CMD_APP_FIRMWARE_UPDATE_BIN_FILE_ESP32 = 0x58,
        CMD_APP_FIRMWARE_UPDATE_FINISHED_ESP32 = 0x59
    }

    // Handles one report from the device.
    public static void processReport(byte[] report)
    {
        // While the mode is off, every report is dropped without being looked at.
        if (!firmwareUpgradeMode) return;
        // Only the first byte is read, so a report starting with any other byte sets neither flag.
        // This method never clears a flag that is already set.
        if (report[0] == (byte)Command.ACK) FWBinaryManager.receivedAck = true;
        else if (report[0] == (byte)Command.NAK) FWBinaryManager.receivedNak = true;
    }
}
