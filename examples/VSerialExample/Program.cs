// Example of briribex.VSerial: opens the serial port named on the command line, writes a
// line, reads one byte back and closes the port.
using System;
using System.IO.Ports;
using System.Text;
using briribex;

namespace VSerialExample
{
    public class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("usage: VSerialExample.exe portname");
                return 1;
            }
            VSerial serial = new VSerial(args[0], "\n", false, false,
                1000, 10000, 9600, Parity.None, 8, StopBits.One, Handshake.None);
            serial.Open();
            byte[] line = Encoding.ASCII.GetBytes("hello\n");
            serial.Write(line, 0, line.Length);
            Console.WriteLine("sent: hello");
            int b = serial.ReadByte();
            Console.WriteLine("received: " + (char)b);
            serial.Close();
            return 0;
        }
    }
}
