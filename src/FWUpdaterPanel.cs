using UnityEngine;

public class FWUpdaterPanel : MonoBehaviour
{
    // Written by the firmware update threads, shown on the panel.
    public static string statusText = "";
    public bool firmwareUpdateRequest = false;
    private static FWUpdaterPanel _instance = null;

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

    public static FWUpdaterPanel Instance
    {
        get { return _instance; }
    }

    // The Update button, for the firmware file (.bin or .zip) that the user chose.
    public void onUpdateButtonPressed(string path)
    {
        FWBinaryManager.firmwarePath = path;
        string[] tokens = path.Split(new[] { "/", "\\" }, System.StringSplitOptions.None);
        FWBinaryManager.localFirmwareProduct = tokens[tokens.Length - 1];
        FWBinaryManager.isZipMode = path.EndsWith(".zip");
        firmwareUpdateRequest = true;
    }
}
