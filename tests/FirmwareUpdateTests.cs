using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

// Runs the example (the scene as the Unity player loads it) against the device stand-in on a
// pseudo-terminal, as a user would: each firmware file is chosen on the panel through standard input.
// The tests of one class run one after another.
public class FirmwareUpdateTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("fwupdater_test_").FullName;
    private string port { get { return Path.Combine(dir, "port"); } }
    private string outDir { get { return Path.Combine(dir, "out"); } }
    private Process device;
    private Process example;

    private static Process Run(string program, params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, program));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        return Process.Start(info);
    }

    private void StartDevice()
    {
        device = Run("Device.dll", port, outDir);
        for (int i = 0; i < 100 && !File.Exists(port); i++) Thread.Sleep(100);
    }

    private string WriteFile(string name, int size)
    {
        byte[] bytes = new byte[size];
        // Seeding with the size makes the content depend only on the size. The bundle files all
        // differ in size, so an image stored under the wrong name fails the comparison.
        new Random(size).NextBytes(bytes);
        string path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
        return path;
    }

    // Chooses the file on the panel and returns the status lines up to the first that ends so.
    private List<string> Update(string file, string lastLineEnd)
    {
        example = Run("Example.dll", port);
        example.StandardInput.WriteLine(file);
        List<string> lines = new List<string>();
        string line;
        do
        {
            // Each line gets at most 30 seconds. A timeout throws from Result, and a null line
            // means output ended before the expected status.
            line = example.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).Result;
            Assert.NotNull(line);
            lines.Add(line);
        } while (!line.EndsWith(lastLineEnd));
        return lines;
    }

    private string[] Stored()
    {
        return Directory.Exists(outDir) ? Directory.GetFiles(outDir) : new string[0];
    }

    public void Dispose()
    {
        if (example != null && !example.HasExited) example.Kill();
        if (device != null) device.Kill();
        Directory.Delete(dir, true);
    }

    [Theory]
    [InlineData("constellation_mcu_test.bin", "mcu.bin", "Firmware updated successfully!")]
    [InlineData("constellation_esp32_test.bin", "esp32.bin", "Firmware updated successfully! Device will restart.")]
    [InlineData("constellation_sat_test.bin", "satellite.bin", "Firmware updated successfully!")]
    public void OneImageIsStoredByTheDevice(string name, string storedName, string finalStatus)
    {
        StartDevice();
        string file = WriteFile(name, 130);
        Update(file, finalStatus);
        Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(outDir, storedName)));
        example.StandardInput.Close();
        Assert.True(example.WaitForExit(10000));
    }

    [Fact]
    public void FileNameOfNoTargetIsNotSent()
    {
        StartDevice();
        Update(WriteFile("firmware.bin", 130), "File name does not correspond to Constellation!");
        Assert.Empty(Stored());
    }

    [Fact]
    public void NoDeviceOnThePortIsAConnectionError()
    {
        Update(WriteFile("constellation_mcu_test.bin", 130), "USB connection error!");
        // After a connection error the example must keep running rather than exit.
        Thread.Sleep(500);
        Assert.False(example.HasExited);
    }

    [Fact]
    public void BundleUpdatesSatelliteMcuFactoryFsAndEsp32InTurn()
    {
        StartDevice();
        string[] files = { WriteFile("bundle/constellation_sat_t.bin", 130), WriteFile("bundle/sub/constellation_mcu_t.bin", 250),
            WriteFile("bundle/factoryFs.bin", 400), WriteFile("bundle/constellation_esp32_t.bin", 333) };
        string[] storedNames = { "satellite.bin", "mcu.bin", "factoryFs.bin", "esp32.bin" };
        string bundle = Path.Combine(dir, "bundle.zip");
        ZipFile.CreateFromDirectory(Path.Combine(dir, "bundle"), bundle);
        // Snapshot of extraction folders taken before the update, so the last check proves the
        // bundle's folder was removed.
        string[] extractionFolders = Directory.GetDirectories(Path.GetTempPath(), "constellation_fw_update_*");

        List<string> lines = Update(bundle, "Firmware updated successfully! Device will restart.");
        Assert.Contains("MCU updated. Waiting for device to restart...", lines);
        Assert.Contains("factoryFs updated. Waiting for device to restart...", lines);
        for (int i = 0; i < files.Length; i++)
        {
            // The device prints one line per stored image, so this checks the sending order. It
            // also checks that the image in a subfolder was found.
            Assert.StartsWith(storedNames[i] + " ", device.StandardOutput.ReadLine());
            Assert.Equal(File.ReadAllBytes(files[i]), File.ReadAllBytes(Path.Combine(outDir, storedNames[i])));
        }
        example.StandardInput.Close();
        Assert.True(example.WaitForExit(10000));
        Assert.Equal(extractionFolders, Directory.GetDirectories(Path.GetTempPath(), "constellation_fw_update_*"));
    }

    [Fact]
    public void BundleWithoutItsEsp32ImageSendsNothing()
    {
        StartDevice();
        WriteFile("bundle/constellation_sat_t.bin", 130);
        WriteFile("bundle/constellation_mcu_t.bin", 250);
        string bundle = Path.Combine(dir, "bundle.zip");
        ZipFile.CreateFromDirectory(Path.Combine(dir, "bundle"), bundle);
        Update(bundle, "ZIP is missing required files: constellation_esp32*.bin");
        Assert.Empty(Stored());
    }

    [Fact]
    public void ClosingTheApplicationStopsTheUpdate()
    {
        StartDevice();
        // Returns at the first progress line, so closing input interrupts the transfer and no
        // image may be stored.
        Update(WriteFile("constellation_mcu_big.bin", 200000), "%");
        example.StandardInput.Close();
        Assert.True(example.WaitForExit(10000));
        Assert.Empty(Stored());
    }
}
