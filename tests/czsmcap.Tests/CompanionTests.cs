using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace czsmcap.Tests
{
    /// <summary>`e` handing its frames to the companion, here the stand-in briribex.exe.</summary>
    [Collection("X screen")]
    public class CompanionTests
    {
        readonly XServer screen;

        public CompanionTests(XServer screen)
        {
            this.screen = screen;
        }

        static void assertEndedByCtrlC(string output)
        {
            // Expects "interrupted." and then "exit.", with "Done." somewhere after them; (.|\s)*
            // lets the match run across line breaks.
            Assert.Matches(new Regex("interrupted\\.\\s+exit\\.(.|\\s)*Done\\."), output);
        }

        [Fact]
        public void FileHandOffEndsTheCompanionByTheEndFile()
        {
            string dir = Czsmcap.NewFolderWithCompanion();
            string frame = Path.Combine(dir, "frame.png");
            // A 40x20 region scaled 2 by 2 gives the 80x40 frames checked below, with a delay of
            // 50 ms.
            Czsmcap.Run(dir, "p", "DESKTOP", "0", "0", "40", "20", "2", "2", "50", "BRIRIBEX", "A", "F", "frame.png", "copy.png");

            // Ready once the first frame file exists, so at least one frame was written before
            // Ctrl+C.
            string output = Czsmcap.RunUntilCtrlC(dir, screen.Display, o => File.Exists(frame));

            Assert.Contains("briribex hb 0 0 A F frame.png copy.png", output);
            assertEndedByCtrlC(output);
            Assert.Matches(new Regex("frames copied: [1-9]"), output);
            // The end file is still in the folder once czsmcap has ended.
            Assert.True(File.Exists(frame + ".end"));
            using (var image = new Bitmap(frame))
                Assert.Equal(new Size(80, 40), image.Size);
            using (var image = new Bitmap(Path.Combine(dir, "copy.png")))
                Assert.Equal(new Size(80, 40), image.Size);
        }

        [Fact]
        public void SharedMemoryHandOffEndsOnCtrlC()
        {
            string dir = Czsmcap.NewFolderWithCompanion();
            Czsmcap.Run(dir, "p", "DESKTOP", "0", "0", "40", "20", "1", "1", "50", "BRIRIBEX", "A", "T");

            string output = Czsmcap.RunUntilCtrlC(dir, screen.Display, o => o.Contains("cannot reach the maps"));

            Assert.Contains("briribex hb 0 0 A T", output);
            assertEndedByCtrlC(output);
        }

        [Fact]
        public void PlainFileSaveShowsTheImageThroughTheCompanionOnce()
        {
            string dir = Czsmcap.NewFolderWithCompanion();
            Czsmcap.Run(dir, "p", "DESKTOP", "0", "0", "40", "20", "1", "1", "0", "shot.png");

            string[] lines = Czsmcap.RunOnScreen(dir, screen.Display, "e").Split('\n');

            // With delay 0 and a plain file name, e saves once and ends, so the companion is
            // started exactly once, with ib.
            Assert.Single(lines, l => l.StartsWith("briribex "));
            Assert.Contains("briribex ib 0 0 shot.png", lines);
            Assert.Contains("image 40x20", lines);
        }
    }
}
