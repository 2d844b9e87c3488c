/*
 * Starts Xvfb on the first free display number from :90 and paints it through Xlib. The root is
 * filled with RootColour, and one borderless mapped window covers Window in WindowColour, so tests
 * know what each pixel should be. The X connection stays open while the fixture lives, so the
 * pointer can be warped; Dispose closes it before stopping Xvfb. XScreenCollection shares one
 * instance among the test classes in the "X screen" collection.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace czsmcap.Tests
{
    /// <summary>
    /// An Xvfb screen of known content: the root in RootColour and one window in WindowColour
    /// at Window. The pointer is moved with MovePointer.
    /// </summary>
    public class XServer : IDisposable
    {
        public const int RootColour = 0x0000FF;
        public const int WindowColour = 0xFF0000;
        /// <summary>
        /// This covers x from 100 to 299 and y from 50 to 149, whose corners the capture tests look
        /// for.
        /// </summary>
        public static readonly Rectangle Window = new Rectangle(100, 50, 200, 100);
        public readonly string Display;

        readonly Process xvfb;
        readonly IntPtr display;
        /// <summary>
        /// XIDs are C unsigned longs, which ulong matches on 64-bit Linux.
        /// </summary>
        readonly ulong root;

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(string name);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] static extern ulong XDefaultRootWindow(IntPtr display);
        [DllImport("libX11.so.6")] static extern int XSetWindowBackground(IntPtr display, ulong window, ulong pixel);
        [DllImport("libX11.so.6")] static extern int XClearWindow(IntPtr display, ulong window);
        [DllImport("libX11.so.6")] static extern ulong XCreateSimpleWindow(IntPtr display, ulong parent, int x, int y,
            uint width, uint height, uint borderWidth, ulong border, ulong background);
        [DllImport("libX11.so.6")] static extern int XMapWindow(IntPtr display, ulong window);
        [DllImport("libX11.so.6")] static extern int XWarpPointer(IntPtr display, ulong src, ulong dest, int srcX, int srcY,
            uint srcWidth, uint srcHeight, int destX, int destY);
        [DllImport("libX11.so.6")] static extern int XSync(IntPtr display, bool discard);

        public XServer()
        {
            int number = 90;
            // A lock file or a socket means that a server already holds the number, so the next
            // one is tried.
            while (File.Exists("/tmp/.X" + number + "-lock") || File.Exists("/tmp/.X11-unix/X" + number))
                number++;
            Display = ":" + number;
            xvfb = Process.Start(new ProcessStartInfo("Xvfb", Display + " -noreset -screen 0 800x600x24")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
            });
            // Polls up to 100 times at 100 ms, about 10 s, until Xvfb accepts the connection.
            for (int i = 0; i < 100 && display == IntPtr.Zero; i++)
            {
                Thread.Sleep(100);
                display = XOpenDisplay(Display);
            }
            Assert.NotEqual(IntPtr.Zero, display);
            root = XDefaultRootWindow(display);
            XSetWindowBackground(display, root, RootColour);
            // Setting the background alone does not change what is shown; XClearWindow repaints
            // the root with it.
            XClearWindow(display, root);
            ulong window = XCreateSimpleWindow(display, root, Window.X, Window.Y,
                (uint)Window.Width, (uint)Window.Height, 0, 0, WindowColour);
            XMapWindow(display, window);
            // XSync sends the queued requests and waits until the server has handled them, before
            // any test captures.
            XSync(display, false);
        }

        public void MovePointer(int x, int y)
        {
            // Source window 0 (None) makes the move absolute, to x,y in root coordinates.
            XWarpPointer(display, 0, root, 0, 0, 0, 0, x, y);
            XSync(display, false);
        }

        public void Dispose()
        {
            XCloseDisplay(display);
            // Stopped by SIGTERM, Xvfb removes its lock file and socket.
            Process.Start("kill", "-TERM " + xvfb.Id).WaitForExit();
            // Waiting for Xvfb to end frees its display number again.
            xvfb.WaitForExit();
        }
    }

    /// <summary>
    /// Test classes marked [Collection("X screen")] receive this one XServer in their constructors,
    /// and xUnit runs them one after another.
    /// </summary>
    [CollectionDefinition("X screen")]
    public class XScreenCollection : ICollectionFixture<XServer>
    {
    }
}
