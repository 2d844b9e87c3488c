using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace czsmcap.Tests
{
    /// <summary>`e` saving one image of the desktop or of the pointer's region.</summary>
    [Collection("X screen")]
    public class CaptureTests
    {
        readonly XServer screen;

        public CaptureTests(XServer screen)
        {
            this.screen = screen;
        }

        static int colour(Bitmap bitmap, int x, int y)
        {
            return bitmap.GetPixel(x, y).ToArgb() & 0xFFFFFF;
        }

        /// <summary>Runs `e` with the given capture parameters and loads the image it saved.</summary>
        Bitmap capture(string dir, params string[] parameters)
        {
            Czsmcap.Run(dir, "p " + string.Join(" ", parameters));
            Czsmcap.RunOnScreen(dir, screen.Display, "e");
            return new Bitmap(Path.Combine(dir, parameters[parameters.Length - 1]));
        }

        /// <summary>
        /// Asserts that a corner of the window lies at x,y of the image: the window's top-left
        /// corner with outward -1, its bottom-right corner with outward 1.
        /// </summary>
        static void assertWindowCornerAt(Bitmap bitmap, int x, int y, int outward)
        {
            Assert.Equal(XServer.WindowColour, colour(bitmap, x, y));
            Assert.Equal(XServer.RootColour, colour(bitmap, x + outward, y));
            Assert.Equal(XServer.RootColour, colour(bitmap, x, y + outward));
        }

        [Fact]
        public void DesktopIsSavedScaledInTheFormatOfItsExtension()
        {
            foreach (var format in new[] { new { ext = "png", format = ImageFormat.Png }, new { ext = "bmp", format = ImageFormat.Bmp } })
            {
                // 20x20 from 90,40: the window's corner is at 10,10 of the region.
                using (Bitmap bitmap = capture(Czsmcap.NewFolder(), "DESKTOP", "90", "40", "20", "20", "2", "1.5", "0", "shot." + format.ext))
                {
                    Assert.Equal(format.format, bitmap.RawFormat);
                    Assert.Equal(new Size(40, 30), bitmap.Size);
                    Assert.Equal(XServer.RootColour, colour(bitmap, 2, 2));
                    Assert.Equal(XServer.RootColour, colour(bitmap, 37, 2));
                    Assert.Equal(XServer.WindowColour, colour(bitmap, 37, 27));
                }
            }
        }

        [Fact]
        public void CursorRegionStartsAtThePointer()
        {
            string dir = Czsmcap.NewFolder();
            screen.MovePointer(95, 45);
            using (Bitmap bitmap = capture(dir, "CURSOR", "0", "0", "20", "20", "1", "1", "0", "cursor.png"))
                assertWindowCornerAt(bitmap, 5, 5, -1);

            // Off the window, past its bottom-right corner at 299,149.
            screen.MovePointer(290, 140);
            using (Bitmap bitmap = capture(dir, "CURSOR", "0", "0", "20", "20", "1", "1", "0", "cursor2.png"))
                assertWindowCornerAt(bitmap, 9, 9, 1);
        }

        [Fact]
        public void ManualScaleMultipliesThePointerBeforeTheOffsets()
        {
            string dir = Czsmcap.NewFolder();
            Czsmcap.Run(dir, "s", "M", "200");
            // 42,20 times 2 plus 11,5 is 95,45.
            screen.MovePointer(42, 20);
            using (Bitmap bitmap = capture(dir, "CURSOR", "11", "5", "20", "20", "1", "1", "0", "scaled.png"))
                assertWindowCornerAt(bitmap, 5, 5, -1);
        }
    }
}
