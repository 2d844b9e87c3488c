// Stand-in for the companion program briribex.exe, whose main program is not in this
// repository. It does only the hand-off part that czsmcap calls: it prints its arguments,
// reads an image (ib), or copies the frames of the file hand-off (hb ... F). It drives no
// device. Copy the built briribex.exe into czsmcap's working folder to use it.
using System;
using System.Drawing;
using System.IO;
using System.Threading;

namespace briribex
{
    public class Program
    {
        private static int Main(string[] args)
        {
            Console.WriteLine("briribex " + string.Join(" ", args));
            // Started with no window of its own, the companion is not stopped by czsmcap's
            // Ctrl+C: in the file hand-off it stops on the end file.
            Console.CancelKeyPress += (sender, e) => e.Cancel = true;

            if (args.Length == 4 && args[0] == "ib")
            {
                using (Image image = Image.FromFile(args[3]))
                    Console.WriteLine("image " + image.Width + "x" + image.Height);
                return 0;
            }
            if (args.Length == 5 && args[0] == "hb" && args[4] == "T")
            {
                // Mono keeps named memory maps inside the process that made them.
                Console.WriteLine("cannot reach the maps ssndimagefmt and ssndimagedata");
                return 1;
            }
            if (args.Length == 7 && args[0] == "hb" && args[4] == "F")
            {
                Console.WriteLine("frames copied: " + copyFrames(args[5], args[6]));
                return 0;
            }
            Console.WriteLine("usage: briribex ib 0 0 image | hb 0 0 {A|M} {T|F image copy}");
            return 1;
        }

        /// <summary>
        /// Copies each new frame written to imagefilename into imagecopyfilename until
        /// imagefilename + ".end" exists. A frame counts once it reads back as a whole image.
        /// </summary>
        private static int copyFrames(string imagefilename, string imagecopyfilename)
        {
            int frames = 0;
            DateTime lastwrite = DateTime.MinValue;
            while (!File.Exists(imagefilename + ".end"))
            {
                Thread.Sleep(5);
                try
                {
                    DateTime write = File.GetLastWriteTimeUtc(imagefilename);
                    if (!File.Exists(imagefilename) || write == lastwrite)
                        continue;
                    byte[] data;
                    using (var fs = new FileStream(imagefilename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var ms = new MemoryStream())
                    {
                        fs.CopyTo(ms);
                        data = ms.ToArray();
                    }
                    using (Image.FromStream(new MemoryStream(data)))
                    {
                    }
                    File.WriteAllBytes(imagecopyfilename, data);
                    lastwrite = write;
                    frames++;
                }
                catch (Exception)
                {
                    // A frame still being written; it is read again on the next turn.
                }
            }
            return frames;
        }
    }
}
