// Stand-in of the USB device (its MCU, ESP32 and satellite unit): not its firmware. It serves a
// pseudo-terminal linked at PORT, takes the firmware images that the program sends in 64-byte
// reports, answers them as the device does, stores each whole image in OUTDIR, and restarts
// where the device does.
//   dotnet run --project stubs/Device -- PORT OUTDIR
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

class Device
{
    // The device's own copy of CommManager.Command's numbers.
    const byte ACK = 0x06, NAK = 0x15, CMD_APP_FIRMWARE_UPDATE_FINISHED = 0x51;
    static readonly byte[] requestCommands = { 0x52, 0x54, 0x57, 0x67 };
    static readonly byte[] binFileCommands = { 0x53, 0x55, 0x58, 0x68 };
    static readonly byte[] resetCommands = { CMD_APP_FIRMWARE_UPDATE_FINISHED, 0x56, 0x59 };
    // factoryFs's file name comes with its request.
    static readonly string[] imageFiles = { "satellite.bin", "mcu.bin", "esp32.bin", null };
    const int SATELLITE = 0, FACTORYFS = 3, REPORT_SIZE = 64, PAYLOAD_SIZE = 59;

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
    static readonly int[] sizes = new int[4];
    static readonly MemoryStream[] images = new MemoryStream[4];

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
            if (target == FACTORYFS) imageFiles[target] = Encoding.ASCII.GetString(report, 6, Math.Min((int)report[5], REPORT_SIZE - 6));
            Answer(ACK);
        }
        else if ((target = Array.IndexOf(binFileCommands, command)) >= 0)
        {
            if (images[target] == null) { Answer(NAK); return; }
            images[target].Write(report, 1, Math.Min(PAYLOAD_SIZE, sizes[target] - (int)images[target].Length));
            if (target == FACTORYFS && images[target].Length == sizes[target]) Finish(target);
            else Answer(ACK);
        }
        else if ((target = Array.IndexOf(resetCommands, command)) >= 0)
        {
            // With no satellite image under way, CMD_APP_FIRMWARE_UPDATE_FINISHED is the
            // program's "finished" signal, which gets no answer. An image not whole is dropped.
            if (target == SATELLITE && images[target] == null) return;
            if (images[target] != null && images[target].Length == sizes[target]) Finish(target);
            else
            {
                images[target] = null;
                Answer(NAK);
            }
        }
    }

    // Stores the whole image and ACKs it; the device restarts after all but the satellite's.
    static void Finish(int target)
    {
        File.WriteAllBytes(Path.Combine(outDir, imageFiles[target]), images[target].ToArray());
        Console.WriteLine(imageFiles[target] + " " + images[target].Length + " bytes");
        images[target] = null;
        Answer(ACK);
        if (target != SATELLITE) Restart();
    }

    // As the device restarts: a moment for the ACK to be read, then the link is gone for about
    // two seconds, and comes back on a new pseudo-terminal at the same PORT.
    static void Restart()
    {
        Thread.Sleep(300);
        close(master);
        close(slave);
        File.Delete(port);
        Thread.Sleep(2000);
        Connect();
    }

    static void Answer(byte reply)
    {
        byte[] report = new byte[REPORT_SIZE];
        report[0] = reply;
        write(master, report, REPORT_SIZE);
    }
}
