/*
 * Checks the commands that need no screen. With no argument or an unknown one, czsmcap prints its
 * usage; s shows or sets the display scale; p shows or stores the capture parameters; and r
 * deletes both settings files. Each test uses its own new folder, so settings stored by one test
 * stay out of the others. Most checks compare only the first printed line, after trimming its end.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace czsmcap.Tests
{
    /// <summary>The commands that print the usage or keep the settings: none, s, p and r.</summary>
    public class SettingsTests
    {
        /// <summary>
        /// One line of the usage text; finding it shows that the usage was printed.
        /// </summary>
        const string usageLine = "(Execute)           czsmcap e";

        static string firstLine(string output)
        {
            // TrimEnd drops a trailing carriage return or spaces, so a line that ends in \r\n
            // still compares equal.
            return output.Split('\n').First().TrimEnd();
        }

        [Fact]
        public void NoArgumentOrUnknownCommandPrintsUsage()
        {
            string dir = Czsmcap.NewFolder();
            Assert.Contains(usageLine, Czsmcap.Run(dir));
            Assert.Contains(usageLine, Czsmcap.Run(dir, "x"));
        }

        [Fact]
        public void DisplayScaleIsSavedAndShown()
        {
            string dir = Czsmcap.NewFolder();
            // A new folder has no displayscale.txt, so s reports the automatic default.
            Assert.Equal("AutoDisplayScale", firstLine(Czsmcap.Run(dir, "s")));
            Assert.Equal("Done.", firstLine(Czsmcap.Run(dir, "s", "M", "125")));
            Assert.Equal("ManualDisplayScale displayscalepercent = 125 [%]", firstLine(Czsmcap.Run(dir, "s")));
            Czsmcap.Run(dir, "s", "A");
            Assert.Equal("AutoDisplayScale", firstLine(Czsmcap.Run(dir, "s")));
        }

        [Fact]
        public void CaptureParameterIsSavedInEachFormAndShown()
        {
            string dir = Czsmcap.NewFolder();
            // The three accepted counts: 9 values ending in a plain file name, 11 ending in
            // BRIRIBEX, a mode and T, and 13 ending in BRIRIBEX, a mode, F and two file names. The
            // region name is not limited to DESKTOP or CURSOR, as "editor" shows.
            string[][] forms =
            {
                new[] { "DESKTOP", "1", "2", "30", "40", "2", "0.5", "100", "out.png" },
                new[] { "CURSOR", "-5", "-6", "70", "80", "1", "1", "50", "BRIRIBEX", "M", "T" },
                new[] { "editor", "0", "0", "10", "10", "1", "1", "0", "BRIRIBEX", "A", "F", "a.png", "b.png" },
            };
            foreach (string[] form in forms)
            {
                Assert.Contains("Saved Capture Parameter", Czsmcap.Run(dir, new[] { "p" }.Concat(form).ToArray()));
                // The first eight values after the region name are shown with labels, and the rest
                // are joined as typed. For example, the first form gives "DESKTOP posx=1 ...
                // scaley=0.5 delaymsec=100 out.png".
                string shown = form[0] + " posx=" + form[1] + " posy=" + form[2] + " width=" + form[3]
                    + " height=" + form[4] + " scalex=" + form[5] + " scaley=" + form[6]
                    + " delaymsec=" + form[7] + " " + string.Join(" ", form.Skip(8));
                Assert.Equal(shown, firstLine(Czsmcap.Run(dir, "p")));
            }
        }

        [Fact]
        public void CaptureParameterWithWrongCountShowsStoredAndSavesNothing()
        {
            string dir = Czsmcap.NewFolder();
            Czsmcap.Run(dir, "p", "DESKTOP", "1", "2", "3", "4", "1", "1", "100", "out.png");
            string stored = File.ReadAllText(Path.Combine(dir, "captureparameter.txt"));
            string shown = "DESKTOP posx=1 posy=2 width=3 height=4 scalex=1 scaley=1 delaymsec=100 out.png";

            // The four calls carry 3, 11, 10 and 12 values, which matches none of the accepted
            // forms. Each time p only prints the parameters stored earlier, and the file stays
            // byte for byte the same.
            Assert.Equal(shown, firstLine(Czsmcap.Run(dir, "p", "CURSOR", "0", "0")));
            Assert.Equal(shown, firstLine(Czsmcap.Run(dir, "p", "CURSOR", "0", "0", "9", "9", "1", "1", "0", "BRIRIBEX", "A", "F")));
            Assert.Equal(shown, firstLine(Czsmcap.Run(dir, "p", "CURSOR", "0", "0", "9", "9", "1", "1", "0", "x.png", "extra")));
            Assert.Equal(shown, firstLine(Czsmcap.Run(dir, "p", "CURSOR", "0", "0", "9", "9", "1", "1", "0", "BRIRIBEX", "A", "T", "extra")));
            Assert.Equal(stored, File.ReadAllText(Path.Combine(dir, "captureparameter.txt")));
        }

        [Fact]
        public void RemoveDeletesBothSettingsAndDefaultsReturn()
        {
            string dir = Czsmcap.NewFolder();
            Czsmcap.Run(dir, "s", "M", "150");
            Czsmcap.Run(dir, "p", "DESKTOP", "1", "2", "3", "4", "1", "1", "100", "out.png");

            Assert.Equal("Done.", firstLine(Czsmcap.Run(dir, "r")));
            Assert.False(File.Exists(Path.Combine(dir, "captureparameter.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "displayscale.txt")));
            // The defaults after r are a 128x64 region with offsets -64,-32, so it is centred on
            // the pointer, a delay of 1000 ms and the shared-memory hand-off.
            Assert.Equal("CURSOR posx=-64 posy=-32 width=128 height=64 scalex=1 scaley=1 delaymsec=1000 BRIRIBEX A T",
                firstLine(Czsmcap.Run(dir, "p")));
            Assert.Equal("AutoDisplayScale", firstLine(Czsmcap.Run(dir, "s")));
        }
    }
}
