// Does the Unity player's part, no more: builds the scene, sends Awake, Start and Update to it,
// and shows the panel's status. Each line of standard input is a firmware file that the user
// chose and pressed Update for; the end of input closes the application.
//   dotnet run --project example -- PORT
using System;
using System.Collections.Concurrent;
using System.Threading;
using UnityEngine;

class Program
{
    static void Main(string[] args)
    {
        GameObject manager = new GameObject("FWBinaryManager");
        manager.AddComponent<FWBinaryManager>().messageBoxPrefab = new GameObject("MessageBox").AddComponent<MessageBox>();
        GameObject panel = new GameObject("FWUpdaterPanel");
        panel.AddComponent<FWUpdaterPanel>();
        GameObject usb = new GameObject("USBManager");
        usb.AddComponent<USBManager>().portName = args[0];
        GameObject[] scene = { manager, panel, usb };

        BlockingCollection<string> chosenFiles = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = Console.ReadLine()) != null) chosenFiles.Add(line);
            chosenFiles.CompleteAdding();
        }) { IsBackground = true }.Start();

        foreach (GameObject gameObject in scene) gameObject.SendMessage("Awake");
        foreach (GameObject gameObject in scene) gameObject.SendMessage("Start");
        string shownStatus = FWUpdaterPanel.statusText;
        while (!chosenFiles.IsCompleted)
        {
            while (chosenFiles.TryTake(out string path)) FWUpdaterPanel.Instance.onUpdateButtonPressed(path);
            foreach (GameObject gameObject in scene) gameObject.SendMessage("Update");
            if (FWUpdaterPanel.statusText != shownStatus)
            {
                shownStatus = FWUpdaterPanel.statusText;
                Console.WriteLine(shownStatus);
            }
            Thread.Sleep(16);
        }
        // Closing the application; the program ends when the update's thread has.
        foreach (GameObject gameObject in scene) gameObject.SendMessage("OnDestroy");
    }
}
