/*
 * Wraps a SerialPort configured entirely in the constructor and copies outgoing writes into a
 * binary log file. The log is only used when czsmlog.txt already exists, and its old contents are
 * emptied; otherwise data goes only to the port. Open must be called before Write, ReadByte or
 * Clear, and Close releases both the port and the log.
 */
using System;
using System.IO.Ports;
using System.IO;

namespace briribex
{
    public class VSerial
    {
        private BinaryWriter bw;
        private SerialPort sp;

        /// <summary>
        /// True until the first Write; if that first call's wbuf[0] is 'B', its bytes are sent but
        /// not logged.
        /// </summary>
        bool first = true;
        //コンストラクタ
        public VSerial(string portname, String newline, bool dtr, bool rts,
            int wtmout, int rtmout, int baud, Parity parity, int databits, StopBits stopbits, Handshake handshake)
        {
            sp = new SerialPort();
            sp.PortName = portname;
            sp.NewLine = newline;
            sp.DtrEnable = dtr;
            sp.RtsEnable = rts;
            sp.WriteTimeout = wtmout;
            sp.ReadTimeout = rtmout;
            sp.BaudRate = baud;
            sp.Parity = parity;
            sp.DataBits = databits;
            sp.StopBits = stopbits;
            sp.Handshake = handshake;

            String fname = "czsmlog.txt";
            if (System.IO.File.Exists(fname))
            {
                try
                {
                    // If opening fails, bw stays null and logging is simply off.
                    bw = new BinaryWriter(new FileStream(fname, FileMode.Truncate));
                }
                catch (Exception) { Console.WriteLine("logfile open error"); }
            }
            else
            {
                bw = null;
            }


        }


        public void Clear()
        {
            if (sp != null)
            {
                sp.DiscardInBuffer();
                sp.DiscardOutBuffer();
            }
        }
        //close
        public void Close()
        {
            if (sp != null)
            {
                // Discarding buffers on a closed port throws InvalidOperationException, so it is
                // only done while open.
                if (sp.IsOpen)
                {
                    sp.DiscardInBuffer();
                    sp.DiscardOutBuffer();
                }
                sp.Close();
                sp.Dispose();
            }
            if (bw != null)
            {
                try
                {
                    bw.Close();
                    bw.Dispose();
                }
                catch (Exception) { Console.WriteLine("logfile close error"); }
                // Clearing bw makes a second Close skip the log.
                bw = null;
            }

        }
        //シリアル送受信ポートオープン
        public void Open()
        {
            sp.Open();
        }
        //シリアルポートに送信
        public void Write(byte[] wbuf, int offset, int wbufi)
        {
            sp.Write(wbuf, offset, wbufi);
            if (bw != null)
            {
                try
                {
                    if (!first || wbuf[0] != 'B')
                    {
                        bw.Write(wbuf, offset, wbufi);
                    }
                    // Cleared after the first logged-or-skipped write, so later writes starting
                    // with 'B' are logged.
                    first = false;
                }
                catch (Exception) { Console.WriteLine("logfile write error"); }
            }

        }

        public int ReadByte()
        {
            // Throws TimeoutException if no byte arrives within ReadTimeout milliseconds.
            return sp.ReadByte();
        }


    }
}
