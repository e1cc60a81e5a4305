// Stand-in of the USB device (its MCU, ESP32 and satellite unit): not its firmware. It serves a
// pseudo-terminal linked at PORT, takes the firmware images that the program sends in 64-byte
// reports, answers them as the device does, and stores each whole image in OUTDIR.
//   dotnet run --project stubs/Device -- PORT OUTDIR
using System;
using System.IO;
using System.Runtime.InteropServices;

class Device
{
    // The device's own copy of CommManager.Command's numbers.
    const byte ACK = 0x06, NAK = 0x15, CMD_APP_FIRMWARE_UPDATE_FINISHED = 0x51;
    static readonly byte[] requestCommands = { 0x52, 0x54, 0x57 };
    static readonly byte[] binFileCommands = { 0x53, 0x55, 0x58 };
    static readonly byte[] resetCommands = { CMD_APP_FIRMWARE_UPDATE_FINISHED, 0x56, 0x59 };
    static readonly string[] imageFiles = { "satellite.bin", "mcu.bin", "esp32.bin" };
    const int SATELLITE = 0, REPORT_SIZE = 64, PAYLOAD_SIZE = 59;

    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
    [DllImport("libc", SetLastError = true)] static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc", SetLastError = true)] static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] static extern int close(int fd);
    [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] static extern int tcsetattr(int fd, int optionalActions, byte[] termios);
    const int O_RDWR = 2, O_NOCTTY = 0x100;

    static string port, outDir;
    static int master, slave;
    static readonly int[] sizes = new int[3];
    static readonly MemoryStream[] images = new MemoryStream[3];

    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Device PORT OUTDIR");
            return 2;
        }
        port = Path.GetFullPath(args[0]);
        outDir = args[1];
        Directory.CreateDirectory(outDir);
        Connect();
        byte[] report = new byte[REPORT_SIZE];
        int count = 0;
        while (true)
        {
            nint n = read(master, report, REPORT_SIZE - count);
            if (n <= 0) throw new IOException("read from the pseudo-terminal failed: errno " + Marshal.GetLastWin32Error());
            count += (int)n;
            if (count < REPORT_SIZE) continue;
            count = 0;
            Handle(report);
        }
    }

    // A new pseudo-terminal, with the device's own raw slave end kept open, linked at PORT.
    static void Connect()
    {
        master = posix_openpt(O_RDWR | O_NOCTTY);
        if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0)
            throw new IOException("no pseudo-terminal: errno " + Marshal.GetLastWin32Error());
        string slaveName = Marshal.PtrToStringAnsi(ptsname(master));
        slave = open(slaveName, O_RDWR | O_NOCTTY);
        byte[] termios = new byte[256];
        tcgetattr(slave, termios);
        cfmakeraw(termios);
        tcsetattr(slave, 0, termios);
        File.Delete(port);
        File.CreateSymbolicLink(port, slaveName);
        Console.Error.WriteLine("Device: " + port + " -> " + slaveName);
    }

    static void Handle(byte[] report)
    {
        byte command = report[0];
        int target;
        if ((target = Array.IndexOf(requestCommands, command)) >= 0)
        {
            sizes[target] = report[1] << 24 | report[2] << 16 | report[3] << 8 | report[4];
            images[target] = new MemoryStream();
            Answer(ACK);
        }
        else if ((target = Array.IndexOf(binFileCommands, command)) >= 0)
        {
            if (images[target] == null) { Answer(NAK); return; }
            images[target].Write(report, 1, Math.Min(PAYLOAD_SIZE, sizes[target] - (int)images[target].Length));
            Answer(ACK);
        }
        else if ((target = Array.IndexOf(resetCommands, command)) >= 0)
        {
            // With no satellite image under way, CMD_APP_FIRMWARE_UPDATE_FINISHED is the
            // program's "finished" signal, which gets no answer.
            if (target == SATELLITE && images[target] == null) return;
            if (images[target] == null || images[target].Length != sizes[target]) { Answer(NAK); return; }
            Store(imageFiles[target], images[target]);
            images[target] = null;
            Answer(ACK);
        }
    }

    static void Store(string name, MemoryStream image)
    {
        File.WriteAllBytes(Path.Combine(outDir, name), image.ToArray());
        Console.WriteLine(name + " " + image.Length + " bytes");
    }

    static void Answer(byte reply)
    {
        byte[] report = new byte[REPORT_SIZE];
        report[0] = reply;
        write(master, report, REPORT_SIZE);
    }
}
