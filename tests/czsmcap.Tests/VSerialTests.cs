/*
 * Tests briribex.VSerial on a real pair of pseudo-terminals. The constructor starts socat to link
 * ttyA and ttyB in the test's folder, and Dispose kills it; since xUnit builds a new instance for
 * each test, each test gets its own pair. The tests check that bytes written at one end are read
 * at the other, that Clear drops bytes already waiting, and when the log czsmlog.txt gets written.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using briribex;
using Xunit;

namespace czsmcap.Tests
{
    /// <summary>
    /// VSerial on both ends of a socat pair of pseudo-terminals, with stubs/serial preloaded
    /// (the README's test command sets LD_PRELOAD). Each test works in a folder of its own,
    /// where VSerial keeps czsmlog.txt.
    /// </summary>
    public class VSerialTests : IDisposable
    {
        readonly string dir = Czsmcap.NewFolder();
        readonly Process socat;

        public VSerialTests()
        {
            // This changes the current directory for the whole process, which holds only because
            // the assembly turns off parallel tests.
            Environment.CurrentDirectory = dir;
            socat = Process.Start(new ProcessStartInfo("socat",
                "pty,raw,echo=0,link=" + port("A") + " pty,raw,echo=0,link=" + port("B")) { UseShellExecute = false });
            // Waits up to 100 times 50 ms, about 5 s, for socat to create both links; if they
            // never appear, the test goes on without them.
            for (int i = 0; i < 100 && !(File.Exists(port("A")) && File.Exists(port("B"))); i++)
                Thread.Sleep(50);
        }

        public void Dispose()
        {
            // WaitForExit after Kill ensures socat has ended before the next test starts its own
            // pair.
            socat.Kill();
            socat.WaitForExit();
        }

        string port(string end)
        {
            return Path.Combine(dir, "tty" + end);
        }

        VSerial open(string end)
        {
            // Both ends use the same line settings, 9600 baud, 8 data bits, no parity, one stop
            // bit and no handshake, as the byte tests need.
            var serial = new VSerial(port(end), "\n", false, false, 1000, 5000, 9600, Parity.None, 8, StopBits.One, Handshake.None);
            serial.Open();
            return serial;
        }

        static void write(VSerial serial, string text)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);
            serial.Write(data, 0, data.Length);
        }

        static string read(VSerial serial, int count)
        {
            var text = new StringBuilder();
            for (int i = 0; i < count; i++)
                text.Append((char)serial.ReadByte());
            return text.ToString();
        }

        [Fact]
        public void BytesCrossTheLineBothWays()
        {
            VSerial a = open("A"), b = open("B");
            write(a, "hello\n");
            Assert.Equal("hello\n", read(b, 6));
            write(b, "ok");
            Assert.Equal("ok", read(a, 2));
            a.Close();
            b.Close();
        }

        [Fact]
        public void ClearDropsWhatWasWaiting()
        {
            VSerial a = open("A"), b = open("B");
            write(b, "stale");
            // The pause gives the stale bytes time to reach end A, so Clear has something to drop.
            Thread.Sleep(300);
            a.Clear();
            write(b, "N");
            // Only the byte written after Clear arrives, which shows that "stale" was dropped.
            Assert.Equal("N", read(a, 1));
            a.Close();
            b.Close();
        }

        [Fact]
        public void LogHoldsEveryBlockButAFirstOneBeginningWithB()
        {
            string log = Path.Combine(dir, "czsmlog.txt");
            VSerial b = open("B");

            // When a log exists, opening A starts it over, dropping "old". A first block that
            // begins with B is left out, while every later block is kept, whether or not it begins
            // with B.
            File.WriteAllText(log, "old");
            VSerial a = open("A");
            write(a, "Bfirst");
            write(a, "second");
            write(a, "Bthird");
            a.Close();
            Assert.Equal("secondBthird", File.ReadAllText(log));

            a = open("A");
            write(a, "Afirst");
            write(a, "Bsecond");
            a.Close();
            Assert.Equal("AfirstBsecond", File.ReadAllText(log));

            // With no log present, VSerial does not create one.
            File.Delete(log);
            a = open("A");
            write(a, "Afirst");
            a.Close();
            Assert.False(File.Exists(log));
            b.Close();

            // Closed without being opened, it still lets go of the log.
            File.WriteAllText(log, "old");
            new VSerial(port("A"), "\n", false, false, 1000, 5000, 9600, Parity.None, 8, StopBits.One, Handshake.None).Close();
            // Opening with FileShare.None succeeds only if no handle to the log is still open.
            File.Open(log, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
        }
    }
}
