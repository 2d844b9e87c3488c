/*
 * Captures a screen region, the area around the mouse pointer, or part of a named window, scales
 * the image, and either saves it once to an image file or streams frames repeatedly to a companion
 * program through named shared memory or a hand-off file. Main dispatches on the first letter of
 * the first argument: 's' stores or shows the display scale, 'p' stores or shows the capture
 * parameters, 'r' deletes both settings files, and 'e' runs the capture. Settings are kept as one
 * value per line in displayscale.txt and captureparameter.txt in the working directory. loadConfig
 * copies them into Main's locals and the static scale fields, and the capture loop rereads them
 * about every ten seconds. The Ctrl+C flag and the display scale are static state shared between
 * the handler, the loop and captureDesktop.
 */
using System;
using System.Text;
using System.Drawing;
using System.Linq;
using System.IO;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO.MemoryMappedFiles;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Threading;

namespace czsmcap
{
    /// <summary>
    /// Holds the Win32 imports, the settings file helpers, the three capture paths and the
    /// command-line entry point, all as static members.
    /// </summary>
    public class czsmcap
    {
        /// <summary>
        /// PrintWindow asks the window itself to render into the destination DC instead of copying
        /// what is visible on screen; getCapture tries it first.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "PrintWindow")]
        private static extern bool PrintWindow(IntPtr hwnd, IntPtr hDC, uint nFlags);
        /// <summary>
        /// Raster operation for a plain pixel copy, passed to BitBlt in the getCapture fallback.
        /// </summary>
        const int SRCCOPY = 0x00CC0020;
        const int CAPTUREBLT = 0x40000000;
        const int PW_RENDERFULLCONTENT = 0x00000002;

        /// <summary>
        /// getWinHandle only uses the result to decide whether a candidate window is usable, not to
        /// size the capture.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(IntPtr hwnd, out RECT lpRect);

        /// <summary>
        /// Field order must match the Win32 RECT so the marshaler fills it correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        [DllImport("user32.dll", EntryPoint = "GetDC")]
        private static extern IntPtr GetDC(IntPtr hwnd);

        /// <summary>
        /// BitBlt copies a pixel block between two DCs; getCapture uses it only when PrintWindow
        /// reports failure.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "BitBlt")]
        private static extern int BitBlt(IntPtr hDestDC, int x, int y, int nWidth, int nHeight, IntPtr hSrcDC, int xSrc, int ySrc, int dwRop);

        [DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        private static extern IntPtr ReleaseDC(IntPtr hwnd, IntPtr hdc);

        /// <summary>
        /// GetWindowDC covers the whole window, frame and title bar included, so capture offsets
        /// are measured from the window's outer top-left corner; each call is paired with ReleaseDC
        /// in getCapture.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "GetWindowDC")]
        private static extern IntPtr GetWindowDC(IntPtr hwnd);

        /// <summary>
        /// Sequential layout matching the Win32 CURSORINFO, with the position as an embedded
        /// POINTAPI.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct CURSORINFO
        {
            public Int32 cbSize;         // Specifies the size, in bytes, of the structure. 
                                         // The caller must set this to Marshal.SizeOf(typeof(CURSORINFO)).
            public Int32 flags;          // Specifies the cursor state.
            public IntPtr hCursor;          // Handle to the cursor. 
            public POINTAPI ptScreenPos; // A POINT structure that receives the screen coordinates of the cursor. 
        }

        private const int CURSOR_SHOWING = 0x00000001;

        [DllImport("user32.dll", EntryPoint = "GetCursorInfo")]
        private static extern bool GetCursorInfo(out CURSORINFO pci);

        [StructLayout(LayoutKind.Sequential)]
        private struct POINTAPI
        {
            public int x;
            public int y;
        }

        /// <summary>
        /// GetIconInfo creates both bitmaps for the caller, who must delete them: getCursor deletes
        /// the mask and getCursorPos the color bitmap.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ICONINFO
        {
            public bool fIcon;         // Specifies whether this structure defines an icon or a cursor.
            public Int32 xHotspot;     // Specifies the x-coordinate of a cursor's hot spot.
            public Int32 yHotspot;     // Specifies the y-coordinate of the cursor's hot spot.
            public IntPtr hbmMask;     // (HBITMAP) Specifies the icon bitmask bitmap.
            public IntPtr hbmColor;    // (HBITMAP) Handle to the icon color bitmap. This member can be optional if this 
                                       // structure defines a black and white icon. The AND bitmask of hbmMask is applied with the SRCAND 
                                       // flag to the destination; subsequently, the color bitmap is applied (using XOR) to the destination 
                                       // by using the SRCINVERT flag.
        }

        [DllImport("user32.dll", EntryPoint = "GetIconInfo")]
        private static extern bool GetIconInfo(IntPtr hIcon, ref ICONINFO pIconInfo);

        /// <summary>
        /// Filled by GetObject for a bitmap handle; only bmWidth and bmHeight are read, to size the
        /// drawn pointer.
        /// </summary>
        public struct BITMAP
        {
            public int bmType;
            public int bmWidth;
            public int bmHeight;
            public int bmWidthBytes;
            public ushort bmPlanes;
            public ushort bmBitsPixel;
            public IntPtr bmBits;
        }

        /// <summary>
        /// Indices for GetDeviceCaps: VERTRES is the screen height as the process sees it,
        /// DESKTOPVERTRES the physical height, and their ratio gives the display scale.
        /// </summary>
        public enum DeviceCap
        {
            VERTRES = 10,
            DESKTOPVERTRES = 117
        }

        [DllImport("gdi32.dll", EntryPoint = "GetDeviceCaps")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);
        
        [DllImport("gdi32.dll", EntryPoint = "GetObject")]
        private static extern int GetObject(IntPtr hgdiobj, int cbBuffer, ref BITMAP lpvObject);
        
        [DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// DrawIconEx draws the cursor at an explicit width and height, which lets captureDesktop
        /// stretch the pointer by the display scale.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "DrawIconEx")]
        private static extern bool DrawIconEx(IntPtr hdc, int xLeft, int yTop, IntPtr hIcon,
           int cxWidth, int cyHeight, int istepIfAniCur, IntPtr hbrFlickerFreeDraw, int diFlags);
        const int DI_NORMAL = 0x3;
        const int DI_COMPAT = 0x4;


        /// <summary>
        /// Set by keyinterrupt; the loop checks it once per frame, so a stop takes effect only
        /// after the current frame has been delivered.
        /// </summary>
        private static bool interrupt = false;

        /// <summary>
        /// 1 means measure the scale from the display, 0 means use displayscale as a percentage;
        /// both are overwritten from displayscale.txt by loadConfig.
        /// </summary>
        private static int displayscaleauto = 1;
        private static int displayscale = 100;
        /// <summary>
        /// Recomputed by the loop before each desktop or cursor capture; captureDesktop multiplies
        /// the pointer position and size by it to reach physical pixels.
        /// </summary>
        private static float scalefactor = 1.0f;  

        /// <summary>
        /// In auto mode divides physical by logical screen height, e.g. 2160 / 1440 = 1.5; in
        /// manual mode divides the stored percentage by 100, e.g. 125 gives 1.25.
        /// </summary>
        private static float getScalingFactor()
        {
            if (displayscaleauto == 1)
            {
                // A Graphics for a zero window handle gives a DC for the whole screen; its HDC is
                // released before the Graphics is disposed.
                using (Graphics graphics = Graphics.FromHwnd(IntPtr.Zero))
                {
                    IntPtr desktop = graphics.GetHdc();
                    int LogicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.VERTRES);
                    int PhysicalScreenHeight = GetDeviceCaps(desktop, (int)DeviceCap.DESKTOPVERTRES);
                    graphics.ReleaseHdc(desktop);
                    graphics.Dispose();
                    return PhysicalScreenHeight / (float)LogicalScreenHeight;
                }
            }
            return displayscale / 100.0f;
        }

        /// <summary>
        /// Gets the pointer's screen position and subtracts the hotspot to get the top-left corner
        /// of the cursor image, e.g. pointer at (500,300) with hotspot (10,5) gives (490,295).
        /// </summary>
        private static void getCursor(IntPtr hdc, ref int x, ref int y, ref CURSORINFO cursorInfo, ref ICONINFO iconInfo)
        {
            // GetCursorInfo requires cbSize to hold the structure size before the call.
            cursorInfo.cbSize = Marshal.SizeOf<CURSORINFO>(cursorInfo);

            GetCursorInfo(out cursorInfo);

            GetIconInfo(cursorInfo.hCursor, ref iconInfo);
            // Only the hotspot is needed from the mask, so it is freed at once; the color bitmap
            // is left for getCursorPos to measure and free.
            DeleteObject(iconInfo.hbmMask);

            x = cursorInfo.ptScreenPos.x - iconInfo.xHotspot;
            y = cursorInfo.ptScreenPos.y - iconInfo.yHotspot;
        }

        /// <summary>
        /// Returns the current cursor handle and reports its top-left position and image size
        /// through the ref arguments, starting from -1 for the position and 32×32 for the size.
        /// </summary>
        private static IntPtr getCursorPos(IntPtr hdc, ref int x, ref int y, ref int iconw, ref int iconh)
        {
            x = -1;
            y = -1;
            iconw = 32;
            iconh = 32;
            var cursorInfo = new CURSORINFO();
            var iconInfo = new ICONINFO();

            // If getCursor throws, x and y keep -1, which captureDesktop reads as no pointer
            // position.
            try
            {
                getCursor(hdc, ref x, ref y, ref cursorInfo, ref iconInfo);
            }
            catch (Exception)
            {
            }
            // The cursor's color bitmap is queried so the pointer is drawn at its real pixel size
            // rather than the 32×32 default.
            BITMAP bmp = new BITMAP();
            GetObject(iconInfo.hbmColor, Marshal.SizeOf<BITMAP>(bmp), ref bmp);
            iconw = bmp.bmWidth;
            iconh = bmp.bmHeight;


            DeleteObject(iconInfo.hbmColor);
            return cursorInfo.hCursor;
        }

        /// <summary>
        /// Copies a width×height screen block into a new bitmap and overlays the mouse pointer;
        /// with cursor set, x and y are offsets from the pointer instead of absolute screen
        /// coordinates. Returns a bitmap on every path, or throws if the bitmap cannot be created.
        /// </summary>
        private static Bitmap captureDesktop(int x, int y, int width, int height, bool cursor)
        {
            // Created outside the try, so an invalid size such as zero width throws to the caller,
            // which then treats the frame as missing.
            Bitmap bitmap = new Bitmap(width, height);

            try
            {
                Graphics bmpg = Graphics.FromImage(bitmap);


                int cx = -1;
                int cy = -1;
                int iw = 32;
                int ih = 32;
                try
                {
                    // In desktop mode this first copy is the final image; in cursor mode it is
                    // replaced by a second copy centred on the pointer.
                    bmpg.CopyFromScreen(x, y, 0, 0, new Size(width, height));
                }
                catch (Exception)
                {
                    // A failed screen copy still returns the blank bitmap, so the caller gets a
                    // frame of the right size.
                    bmpg.Dispose();
                    return bitmap;
                }
                // The HDC stays held from here for the DrawIconEx call; each path below releases
                // it before disposing the Graphics.
                IntPtr hdc = bmpg.GetHdc();

                IntPtr hCursor = IntPtr.Zero;
                try
                {
                    hCursor = getCursorPos(hdc, ref cx, ref cy, ref iw, ref ih);
                }
                catch (Exception)
                {
                    hCursor = IntPtr.Zero;
                }

                // Cursor mode moves the capture origin to the pointer position in physical pixels
                // plus the stored offset.
                if (cursor && cx != -1 && cy != -1)
                {
                    // The held HDC and Graphics are let go first, because a fresh Graphics is
                    // needed for the second screen copy.
                    bmpg.ReleaseHdc(hdc);
                    bmpg.Dispose();

                    // Example: pointer image at (500,300), scale 1.5 and the default offset
                    // (-64,-32) give an origin of (686,418), so a 128×64 block is copied around
                    // the pointer.
                    x = (int)(cx * scalefactor + x);
                    y = (int)(cy * scalefactor + y);
                    bmpg = Graphics.FromImage(bitmap);
                    bmpg.CopyFromScreen(x, y, 0, 0, new Size(width, height));
                    hdc = bmpg.GetHdc();
                }


                // The pointer is overlaid in both modes whenever a handle came back; in desktop
                // mode a pointer outside the region is drawn outside the bitmap and so does not
                // show.
                if (hCursor != IntPtr.Zero)
                {
                    // Continuing the example: the pointer lands at 750-686 = 64 and 450-418 = 32,
                    // the middle of the 128×64 bitmap, and a 32×32 cursor is stretched to 48×48.
                    int physicalx = (int)(cx * scalefactor);
                    int physicaly = (int)(cy * scalefactor);
                    int iwx = (int)(iw * scalefactor);
                    int ihx = (int)(ih * scalefactor);

                    try
                    {
                        DrawIconEx(hdc, physicalx - x, physicaly - y, hCursor, iwx, ihx, 0, IntPtr.Zero, DI_NORMAL | DI_COMPAT);
                    }
                    catch (Exception)
                    {
                    }

                    DeleteObject(hCursor);
                }

                bmpg.ReleaseHdc(hdc);
                bmpg.Dispose();
            }
            catch (Exception)
            {
                // Any other failure is reported, and whatever has been drawn so far is still
                // returned.
                Console.WriteLine("capture error");
            }
            return bitmap;
        }

        /// <summary>
        /// Renders the window into a bitmap large enough to reach the requested rectangle, then
        /// crops to it; if PrintWindow fails it falls back to copying the window's on-screen
        /// pixels.
        /// </summary>
        private static Bitmap getCapture(IntPtr hWnd, int x, int y, int width, int height)
        {
            IntPtr hdcSrc = GetWindowDC(hWnd);

            // Sized from the window origin to the far corner of the request, e.g. x=10, y=20,
            // 100×50 gives 110×70, so the crop rectangle always lies inside it.
            var bitmap = new Bitmap(x + width, y + height);
            var g = Graphics.FromImage(bitmap);

            IntPtr hdcDest = g.GetHdc();
            // PW_RENDERFULLCONTENT lets windows that draw through composition render into the DC.
            bool ret = PrintWindow(hWnd, hdcDest, PW_RENDERFULLCONTENT);

            // On success the rectangle at (x,y) is cloned out and the oversized bitmap disposed;
            // the caller receives and owns the crop.
            if (ret)
            {
                g.ReleaseHdc(hdcDest);
                g.Dispose();
                ReleaseDC(hWnd, hdcSrc);
                var rect = new System.Drawing.Rectangle(x, y, width, height);
                Bitmap cropedBmp = bitmap.Clone(rect, bitmap.PixelFormat);
                bitmap.Dispose();
                return cropedBmp;
            }
            else
            {
                // The failed attempt's resources are freed and the window DC taken again for the
                // BitBlt copy.
                g.ReleaseHdc(hdcDest);
                g.Dispose();
                ReleaseDC(hWnd, hdcSrc);
                bitmap.Dispose();
                hdcSrc = GetWindowDC(hWnd);
                bitmap = new Bitmap(width, height);
                g = Graphics.FromImage(bitmap);

                hdcDest = g.GetHdc();
                // The fallback bitmap is exactly width×height, and the source offset (x,y) does
                // the cropping instead of Clone.
                BitBlt(hdcDest, 0, 0, bitmap.Width, bitmap.Height, hdcSrc, x, y, SRCCOPY);
                g.ReleaseHdc(hdcDest);
                g.Dispose();

                ReleaseDC(hWnd, hdcSrc);
                return bitmap;
            }
        }

        /// <summary>
        /// Finds a main window whose process name or window title begins with name and stores its
        /// handle in hwd; returns false with hwd zero when none qualifies.
        /// </summary>
        private static bool getWinHandle(string name, ref IntPtr hwd)
        {
            // Matching is by prefix and case-sensitive; processes whose title contains czsmcap are
            // excluded so this tool's own console window is not chosen, and an empty name matches
            // every process.
            Process[] processlist = Process.GetProcesses()
                .Where(p => (p.ProcessName.IndexOf(name) == 0 || p.MainWindowTitle.IndexOf(name) == 0) && p.MainWindowTitle.IndexOf("czsmcap") == -1)
                .ToArray();
            hwd = IntPtr.Zero;
            foreach (Process process in processlist)
            {
                RECT rc = new RECT();
                bool ret = GetWindowRect(process.MainWindowHandle, out rc);
                // A process without a main window fails GetWindowRect, and a window whose right
                // edge is not positive, such as a minimized one parked off-screen, is skipped; the
                // first remaining candidate wins.
                if (ret && rc.right > 0 )
                {
                    hwd = process.MainWindowHandle;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Prints the version banner and the syntax of the four commands.
        /// </summary>
        private static void printusage()
        {
            Console.WriteLine("czsmcap ver1.0.2");
            Console.WriteLine("Copyright (C) 2020 dalnovia.org All Rights Reserved.");
            Console.WriteLine("Do not allow to use without products produced by dalnovia.org. Operation Checking is allowed.\n");

            Console.WriteLine("(Execute)           czsmcap e");

            Console.WriteLine("(Save Parameter)    czsmcap p [{process name|window title|DESKTOP|CURSOR} posx posy width height scalex scaley delaymsec [imagefilepath|BRIRIBEX {A(AutoProcess|M(ManualProcess} {T(Temporary)|F(File) imagefilepath imagecopyfilepath}]]");

            Console.WriteLine("(Save DisplayScale) czsmcap s [{A(AutoDisplayScale)|M(ManualDisplayScale) [displayscalepercent]}]");

            Console.WriteLine("(Delete all setting)czsmcap r");
        }

        /// <summary>
        /// Resets to auto mode at 100 percent, then reads the mode and percentage from
        /// displayscale.txt if it exists.
        /// </summary>
        private static void getDisplayScale(ref int displayscaleauto, ref int displayscale)
        {
            displayscaleauto = 1;
            displayscale = 100;
            if (File.Exists("displayscale.txt"))
            {
                using (StreamReader r = new StreamReader("displayscale.txt", Encoding.GetEncoding("UTF-8")))
                {
                    // Lines are read in pairs until the end, so with repeated pairs the last one
                    // wins; both lines must parse as integers or Int32.Parse throws to the caller.
                    while (r.Peek() != -1)
                    {
                        string ss = r.ReadLine();
                        displayscaleauto = Int32.Parse(ss);
                        ss = r.ReadLine();
                        displayscale = Int32.Parse(ss);
                    }
                }
            }
        }

        /// <summary>
        /// Overwrites displayscale.txt with the mode and percentage on two lines, the format
        /// getDisplayScale reads back.
        /// </summary>
        private static void displayscaleSet(int displayscaleauto, int displayscale)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter("displayscale.txt", false, Encoding.GetEncoding("UTF-8")))
                {
                    sw.Write(displayscaleauto + "\n" + displayscale + "\n");
                    sw.Close();
                    Console.WriteLine("Done.");
                }
            }
            catch (Exception )
            {
                Console.WriteLine("fail saving displayscale.txt");
            }
        }

        /// <summary>
        /// Chooses the encoder from the file extension, case-insensitively.
        /// </summary>
        private static System.Drawing.Imaging.ImageFormat getImageFormat(String fname)
        {
            string ext = Path.GetExtension(fname);
            ext = ext.ToLower();
            System.Drawing.Imaging.ImageFormat imgformat = null;
            switch (ext)
            {
                case ".png":
                    imgformat = System.Drawing.Imaging.ImageFormat.Png;
                    break;
                case ".bmp":
                    imgformat = System.Drawing.Imaging.ImageFormat.Bmp;
                    break;
                case ".jpg":
                case ".jpeg":
                    imgformat = System.Drawing.Imaging.ImageFormat.Jpeg;
                    break;
                case ".gif":
                    imgformat = System.Drawing.Imaging.ImageFormat.Gif;
                    break;
                case ".icon":
                case ".ico":
                    imgformat = System.Drawing.Imaging.ImageFormat.Icon;
                    break;
                case ".tiff":
                    imgformat = System.Drawing.Imaging.ImageFormat.Tiff;
                    break;
                // Unknown or missing extensions fall back to PNG.
                default:
                    imgformat = System.Drawing.Imaging.ImageFormat.Png;
                    break;
            }
            return imgformat;
        }

        /// <summary>
        /// Ctrl+C handler registered only in companion mode.
        /// </summary>
        protected static void keyinterrupt(object sender, ConsoleCancelEventArgs args)
        {
            Console.WriteLine("interrupted.");
            // Cancelling the event keeps the process alive, so the loop can send its end notice
            // and shut the companion down.
            args.Cancel = true;
            interrupt = true;
        }

        /// <summary>
        /// Writes the command-line values after the command letter to captureparameter.txt as
        /// thirteen lines, stored line i holding args[i+1].
        /// </summary>
        private static void setCaptureParameter(string[] args)
        {
            try
            {
                using (StreamWriter sw = new StreamWriter("captureparameter.txt", false, Encoding.GetEncoding("UTF-8")))
                {
                    // Ten arguments give nine values plus four empty lines, twelve give eleven
                    // plus two, so the file always has thirteen lines for getCaptureParameter.
                    if (args.Length == 10)
                        sw.Write(args[1] + "\n" + args[2] + "\n" + args[3] + "\n" + args[4] + "\n" + args[5] + "\n" + args[6] + "\n" + args[7] + "\n" + args[8] + "\n" + args[9] + "\n" + "\n" + "\n" + "\n" + "\n");
                    if (args.Length == 12)
                        sw.Write(args[1] + "\n" + args[2] + "\n" + args[3] + "\n" + args[4] + "\n" + args[5] + "\n" + args[6] + "\n" + args[7] + "\n" + args[8] + "\n" + args[9] + "\n" + args[10] + "\n" + args[11] + "\n" + "\n" + "\n");
                    if (args.Length == 14)
                        sw.Write(args[1] + "\n" + args[2] + "\n" + args[3] + "\n" + args[4] + "\n" + args[5] + "\n" + args[6] + "\n" + args[7] + "\n" + args[8] + "\n" + args[9] + "\n" + args[10] + "\n" + args[11] + "\n" + args[12] + "\n" + args[13] + "\n");
                    sw.Close();
                    Console.WriteLine("Done.");
                }
            }
            catch (Exception)
            {
                Console.WriteLine("fail saving captureparameter.txt");
            }
        }

        /// <summary>
        /// Fills a thirteen-slot array with defaults, then overwrites it line by line from
        /// captureparameter.txt; the array must hold at least thirteen entries.
        /// </summary>
        private static void getCaptureParameter(string[] args)
        {
            // Defaults: a 128×64 block centred on the pointer, no scaling, one-second delay,
            // output to the companion over shared memory, started automatically.
            args[0] = "CURSOR";
            args[1] = "-64";
            args[2] = "-32";
            args[3] = "128";
            args[4] = "64";
            args[5] = "1";
            args[6] = "1";
            args[7] = "1000";
            args[8] = "BRIRIBEX";
            args[9] = "A";
            args[10] = "T";
            args[11] = "";
            args[12] = "";
            if (File.Exists("captureparameter.txt"))
            {
                using (StreamReader r = new StreamReader("captureparameter.txt", Encoding.GetEncoding("UTF-8")))
                {

                    // Each pass reads thirteen lines; a shorter file leaves null in the remaining
                    // slots.
                    while (r.Peek() != -1)
                    {
                        for (int i = 0; i < 13; i++)
                        {
                            args[i] = r.ReadLine();
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Loads the display scale and capture parameters into the caller's variables and the
        /// static scale fields; each half swallows its own errors.
        /// </summary>
        private static void loadConfig(ref int displayscaleauto, ref int displayscale
            , ref string name
            , ref int x, ref int y, ref int width, ref int height
            , ref float scalex, ref float scaley
            , ref int delaymsec
            , ref String bmpfname
            , ref bool ssnd
            , ref int shkind
            , ref int autoprocess
            , ref string imagefilename
            , ref string imagecopyfilename
            , ref string endfilename
        )
        {
            try
            {
                // A missing or malformed displayscale.txt leaves whatever getDisplayScale had set,
                // at first auto mode at 100 percent.
                getDisplayScale(ref displayscaleauto, ref displayscale);
            }
            catch (Exception )
            {
            }

            try
            {
                // A parse failure part-way leaves the values assigned so far, and later variables
                // keep their previous contents.
                string[] args = new string[13];
                getCaptureParameter(args);
                name = args[0];
                x = Int32.Parse(args[1]);
                y = Int32.Parse(args[2]);
                width = Int32.Parse(args[3]);
                height = Int32.Parse(args[4]);
                scalex = float.Parse(args[5]);
                scaley = float.Parse(args[6]);
                delaymsec = Int32.Parse(args[7]);

                bmpfname = "czsmcap.bmp";
                ssnd = false;
                bmpfname = args[8];
                // The literal BRIRIBEX in the image-path slot switches output from a saved file to
                // the companion program.
                if (bmpfname == "BRIRIBEX")
                    ssnd = true;

                // Reset on every call, so a reload can switch between companion modes or back to
                // plain file output.
                autoprocess = 0;
                shkind = 0;
                imagefilename = "";
                imagecopyfilename = "";
                endfilename = "";
                if (ssnd)
                {
                    // Only the first character is tested; an empty slot throws, the catch swallows
                    // it, and autoprocess and shkind stay 0.
                    if (args[9][0] == 'A')
                        autoprocess = 1;
                    if (args[10][0] == 'F')
                    {
                        shkind = 1;
                        imagefilename = args[11];
                        // The companion is told to stop by the presence of this file, e.g.
                        // frame.png gives frame.png.end.
                        endfilename = imagefilename + ".end";
                        imagecopyfilename = args[12];
                    }
                }
            }
            catch (Exception )
            {
            }
        }


        /// <summary>
        /// Returns 0 on every path; commands are chosen by the first character of the first
        /// argument.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                printusage();
                return 0;
            }
            // Display-scale command: 'A' stores auto mode, 'M' with a number stores a manual
            // percentage, anything else prints the stored setting.
            if (args.Length >= 1 && args[0][0] == 's')
            {
                //DisplayScale

                if (args.Length >= 2 && args[1][0] == 'A')
                {
                    displayscaleauto = 1;
                    displayscale = 100;
                    displayscaleSet(displayscaleauto, displayscale);
                    return 0;
                }
                // 'M' without a percentage returns without saving anything.
                if (args.Length >= 2 && args[1][0] == 'M')
                {
                    if (args.Length >= 3)
                    {
                        displayscaleauto = 0;
                        displayscale = Int32.Parse(args[2]);
                        displayscaleSet(displayscaleauto, displayscale);
                    }
                    return 0;
                }
                // The values from displayscale.txt are printed, not the statics.
                int autodisplayscale = 1;
                int displayscalepercent = 1;
                getDisplayScale(ref autodisplayscale, ref displayscalepercent);
                if (autodisplayscale == 1)
                    Console.WriteLine("AutoDisplayScale");
                else
                    Console.WriteLine("ManualDisplayScale displayscalepercent = " + displayscalepercent + " [%]");
                return 0;
            }

            // Parameter command, e.g. "p DESKTOP 0 0 640 480 0.5 0.5 500 out.png" has ten
            // arguments and saves a plain file capture.
            if (args.Length >= 1 && args[0][0] == 'p')
            {
                //Process Parameter

                bool badparam = false;
                // Accepted counts are 10 for a plain file save, 12 for BRIRIBEX with shared memory,
                // and 14 for BRIRIBEX with file hand-off. Anything else just prints the stored
                // settings.
                if (args.Length < 10)
                    badparam = true;
                else
                {
                    // Command-line args[9] is the image path slot, stored as line index 8 and read
                    // back by loadConfig as args[8].
                    if (args[9] == "BRIRIBEX")
                    {
                        if (args.Length < 12)
                            badparam = true;
                        else
                        {
                            // args[11] picks temporary shared memory or file hand-off; only 'F'
                            // needs the two extra path arguments.
                            if (args[11][0] == 'F')
                            {
                                if (args.Length != 14)
                                    badparam = true;
                            }
                            else if (args.Length != 12)
                                badparam = true;
                        }
                    }
                    else if (args.Length != 10)
                        badparam = true;
                }
                if (badparam)
                {
                    // With a wrong count nothing is saved and the stored parameters, or the
                    // defaults, are shown instead.
                    string[] stored = new string[13];
                    getCaptureParameter(stored);
                    Console.WriteLine(stored[0] + " posx=" + stored[1] + " posy=" + stored[2] + " width=" + stored[3] + " height=" + stored[4] + " scalex=" + stored[5] + " scaley=" + stored[6] + " delaymsec=" + stored[7] + " " + stored[8] + " " + stored[9] + " " + stored[10] + " " + stored[11] + " " + stored[12]);
                    return 0;
                }
                setCaptureParameter(args);
                Console.WriteLine("Saved Capture Parameter");
                return 0;
            }

            // Reset command: deletes both settings files, so the next run uses the built-in
            // defaults.
            if (args[0][0] == 'r' && args.Length == 1)
            {
                //Remove File

                try
                {
                    if (File.Exists("captureparameter.txt"))
                        File.Delete("captureparameter.txt");
                    if (File.Exists("displayscale.txt"))
                        File.Delete("displayscale.txt");
                    Console.WriteLine("Done.");
                }
                catch (Exception)
                {
                    Console.WriteLine("delete error.");
                }
                return 0;
            }

            // Any command letter other than 'e' at this point prints usage.
            if (args[0][0] != 'e')
            {
                printusage();
                return 0;
            }

            //execution

            displayscaleauto = 0;
            // Both are overwritten inside loadConfig, which resets them to auto at 100 percent
            // before reading the file.
            displayscale = 100;

            //パラメータ初期値

            string name = "";
            int x = 0;
            int y = 0;
            int width = 1;
            int height = 1;
            float scalex = 1.0f;
            float scaley = 1.0f;
            int delaymsec = 1000;
            String bmpfname = "";
            bool ssnd = true;
            int shkind = 0;
            int autoprocess = 1;
            string imagefilename = "";
            string endfilename = "";
            string imagecopyfilename = "";

            // Without captureparameter.txt the getCaptureParameter defaults apply, so ssnd comes
            // out true and the tool streams the pointer area to the companion.
            loadConfig(ref displayscaleauto, ref displayscale
                , ref name
                , ref x, ref y, ref width, ref height
                , ref scalex, ref scaley
                , ref delaymsec
                , ref bmpfname
                , ref ssnd
                , ref shkind
                , ref autoprocess
                , ref imagefilename
                , ref imagecopyfilename
                , ref endfilename
                );

            Process process = null;
            MemoryMappedFile memoryMappedFileInfo = null;
            MemoryMappedFile memoryMappedFileImage = null;

            // Companion mode: stale files are cleared, the companion may be launched, and Ctrl+C
            // is hooked to end the loop.
            if (ssnd)
            {
                if (shkind == 1)
                {
                    try
                    {
                        // Removing an old end file and image keeps the companion from stopping at
                        // once or showing a previous frame.
                        File.Delete(endfilename);
                    }
                    catch (Exception)
                    {
                    }
                    try
                    {
                        File.Delete(imagefilename);
                    }
                    catch (Exception)
                    {
                    }
                }

                // The companion is started only in auto mode and only when briribex.exe sits in the
                // working directory. Otherwise it is expected to be running already.
                if (autoprocess == 1 && File.Exists("briribex.exe"))
                {
                    process = new Process();
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.FileName = @"briribex.exe";
                    string lsstr = "M";
                    if (autoprocess == 1)
                        lsstr = "A";
                    // The companion gets "hb 0 0 A T" for shared memory, or the same with F and
                    // the two quoted paths for file hand-off.
                    if (shkind == 0)
                        process.StartInfo.Arguments = "hb 0 0 " + lsstr + " T";
                    else
                        process.StartInfo.Arguments = "hb 0 0 " + lsstr + " F \"" + imagefilename + "\" \"" + imagecopyfilename + "\"";

                    process.Start();
                }

                Console.WriteLine("EXIT : [Ctrl]+[C] key");
                // The handler exists only in this mode, because plain file output runs the loop
                // body once.
                Console.CancelKeyPress += new ConsoleCancelEventHandler(keyinterrupt);
            }

            // Header shared with the companion: slot 0 is the frame flag, slot 1 the byte length,
            // slots 2 and 3 width and height.
            long[] head = new long[8];
            long imagemapsize = 0;
            bool brk = false;
            // Start of the ten-second window after which loadConfig is run again.
            DateTime st1 = DateTime.Now;
            do
            {
                DateTime st2 = DateTime.Now;
                TimeSpan ts = st2 - st1;
                // Checked at the top of each pass, so edits to the settings files take effect
                // within about ten seconds plus one frame.
                if (ts.TotalSeconds > 10.0)
                {
                    st1 = st2;
                    loadConfig(ref displayscaleauto, ref displayscale
                        , ref name
                        , ref x, ref y, ref width, ref height
                        , ref scalex, ref scaley
                        , ref delaymsec
                        , ref bmpfname
                        , ref ssnd
                        , ref shkind
                        , ref autoprocess
                        , ref imagefilename
                        , ref imagecopyfilename
                        , ref endfilename
                    );
                }

                try
                {
                    Bitmap bitmap = null;

                    // The delay comes before every capture, the first included, and sets the frame
                    // interval.
                    Thread.Sleep(delaymsec);

                    if (name == "DESKTOP")
                    {
                        // Refreshed each frame so a change to the display scale or the settings
                        // reaches captureDesktop.
                        scalefactor = getScalingFactor();
                        try
                        {
                            bitmap = captureDesktop(x, y, width, height, false);
                        }
                        catch (Exception )
                        {
                            bitmap = null;
                        }
                    }
                    else if (name == "CURSOR")
                    {
                        scalefactor = getScalingFactor();
                        try
                        {
                            bitmap = captureDesktop(x, y, width, height, true);
                        }
                        catch (Exception)
                        {
                            bitmap = null;
                        }
                    }
                    else
                    {
                        IntPtr hwd = IntPtr.Zero;
                        try
                        {
                            // Window capture uses offsets inside the window, so negatives are
                            // clamped to 0; the clamped values persist until the next reload.
                            if (x < 0)
                                x = 0;
                            if (y < 0)
                                y = 0;
                            // If no window matches, bitmap stays null and the no-window branch
                            // below runs.
                            bool ret = getWinHandle(name, ref hwd);
                            if (ret)
                            {
                                try
                                {
                                    bitmap = getCapture(hwd, x, y, width, height);
                                }
                                catch (Exception)
                                {
                                    bitmap = null;
                                }
                            }
                        }
                        catch (Exception )
                        {
                            Console.WriteLine("window capture error");
                            Thread.Sleep(100);
                        }
                    }

                    if (bitmap != null)
                    {
                        Bitmap scaledbitmap = null;
                        try
                        {
                            // The output size comes from the requested size times the stored
                            // factors, e.g. 128×64 at 0.5 gives 64×32.
                            scaledbitmap = new Bitmap(bitmap, (int)(width * scalex), (int)(height * scaley));
                        }
                        catch (Exception)
                        {
                            // Sizes that Bitmap rejects, such as zero, fall back to a 1×1 image so
                            // delivery still proceeds.
                            scaledbitmap = new Bitmap(bitmap, 1, 1);
                        }
                        bitmap.Dispose();

                        if (ssnd)
                        {
                            //連係ソフト有効

                            if (shkind == 0)
                            {
                                //画像直接送信

                                byte[] ar = null;
                                try
                                {
                                    using (MemoryStream ms = new MemoryStream())
                                    {
                                        // Shared-memory frames are always BMP-encoded, whatever
                                        // the configured file name says.
                                        scaledbitmap.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
                                        ar = ms.ToArray();
                                    }
                                }
                                catch (Exception)
                                {
                                    ar = null;
                                }

                                // Flag 1 marks a fresh frame; the wait below ends when the other
                                // side writes 2 into this slot.
                                head[0] = 1;
                                // On Ctrl+C in auto mode a length of 0 is sent as the end notice,
                                // and brk stops the loop after this frame.
                                if (interrupt)
                                {
                                    //中断時
                                    if (autoprocess == 1)
                                        head[1] = 0; //ssndに終了通知
                                    brk = true;
                                }
                                else
                                    head[1] = ar.Length; //ssndに終了通知しない
                                head[2] = scaledbitmap.Width;
                                head[3] = scaledbitmap.Height;
                                head[4] = 3;

                                if (memoryMappedFileInfo == null)
                                {
                                    // Created on the first frame, the image mapping sized by that
                                    // frame's byte length. The names must match the ones the
                                    // companion opens.
                                    memoryMappedFileInfo = MemoryMappedFile.CreateNew("ssndimagefmt", head.Length);
                                    memoryMappedFileImage = MemoryMappedFile.CreateNew("ssndimagedata", ar.Length);
                                    imagemapsize = ar.Length;
                                }
                                else if (ar != null && ar.Length > imagemapsize)
                                {
                                    // A larger frame (the size changed at a settings reload) gets
                                    // a new image mapping of its own size.
                                    memoryMappedFileImage.Dispose();
                                    memoryMappedFileImage = MemoryMappedFile.CreateNew("ssndimagedata", ar.Length);
                                    imagemapsize = ar.Length;
                                }
                                try
                                {
                                    if (ar != null)
                                    {
                                        // The image bytes are written before the header, so the
                                        // flag only appears once the data is in place.
                                        using (var mmva = memoryMappedFileImage.CreateViewAccessor())
                                        {
                                            mmva.WriteArray<byte>(0, ar, 0, ar.Length);
                                            using (var mmvaw = memoryMappedFileInfo.CreateViewAccessor())
                                            {
                                                mmvaw.WriteArray<long>(0, head, 0, head.Length);
                                                // Polls the flag up to 300 times with a 1 ms sleep
                                                // each, giving the companion time to read before the
                                                // next frame overwrites the mapping.
                                                for (int i = 0; i < 300 && head[0]!=2; i++)
                                                {
                                                    mmvaw.ReadArray<long>(0, head, 0, 1);
                                                    Thread.Sleep(1);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                }
                                scaledbitmap.Dispose();

                                Thread.Sleep(1);
                            }

                            // File hand-off mode: the frame is encoded by the extension of the
                            // hand-off path and written over the previous file.
                            if (shkind == 1)
                            {
                                //ファイル渡し一時

                                if (interrupt)
                                {
                                    //中断時
                                    brk = true;
                                }

                                // brk is set before writing, so the frame captured during the
                                // interrupt is still delivered.
                                byte[] ar = null;
                                System.Drawing.Imaging.ImageFormat imgformat = getImageFormat(imagefilename);

                                if (scaledbitmap != null)
                                {
                                    try
                                    {
                                        using (MemoryStream ms = new MemoryStream())
                                        {
                                            scaledbitmap.Save(ms, imgformat);
                                            ar = ms.ToArray();
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        ar = null;
                                    }
                                    scaledbitmap.Dispose();
                                }

                                if (ar != null)
                                {
                                    try
                                    {
                                        // FileMode.Create truncates an existing file, so only the
                                        // latest frame is on disk.
                                        using (var fs = new FileStream(imagefilename, FileMode.Create, FileAccess.Write))
                                            fs.Write(ar, 0, ar.Length);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }

                                // A short pause between file writes.
                                Thread.Sleep(30);
                            }
                        }
                        else
                        {
                            //連係ソフト無効

                            if (interrupt)
                            {
                                //中断時
                                brk = true;
                            }

                            // Plain output: one image saved to the configured path in the format
                            // its extension picks.
                            System.Drawing.Imaging.ImageFormat imgformat = getImageFormat(bmpfname);

                            try
                            {
                                // Save errors are ignored, and the companion below is still
                                // notified.
                                scaledbitmap.Save(bmpfname, imgformat);
                            }
                            catch (Exception)
                            {
                            }
                            scaledbitmap.Dispose();

                            //連係ソフト briribex.exe 表示制御通知
                            if (File.Exists("briribex.exe"))
                            {
                                process = new Process();
                                process.StartInfo.CreateNoWindow = true;
                                process.StartInfo.UseShellExecute = false;
                                process.StartInfo.FileName = @"briribex.exe";
                                process.StartInfo.Arguments = "ib 0 0 \"" + bmpfname + "\"";
                                process.Start();
                                process.WaitForExit();
                                process.Dispose();
                            }

                            if (interrupt)
                            {
                                //中断時
                                brk = true;
                            }
                        }
                    }
                    else
                    {
                        //ウィンドウが見つからない.
                        if (interrupt)
                        {
                            brk = true;
                        }
                    }
                }
                catch (Exception def)
                {
                    // Any other failure ends the loop after printing its message.
                    Console.WriteLine(def.Message);
                    Thread.Sleep(100);
                    break;
                }

                // Only companion mode repeats; plain file output leaves after a single capture.
                Thread.Sleep(1);
            } while (ssnd && !brk);

            Console.WriteLine("exit.");
            Thread.Sleep(1000);

            // Shutdown applies only to a companion this run started; one already running is left
            // alone.
            if (ssnd && process != null)
            {
                //連係ソフト briribex.exe プロセス停止通知
                if (shkind == 1)
                {
                    try
                    {
                        // In file mode the end file is the companion's stop signal.
                        File.Create(endfilename);
                    }
                    catch (Exception)
                    {
                    }
                }

                // The companion gets up to ten seconds to exit by itself before it is killed.
                process.WaitForExit(10000);
                if (!process.HasExited)
                    process.Kill();
                process.Dispose();
            }

            // The mappings are disposed last, after the companion has stopped reading them.
            if (memoryMappedFileInfo != null)
                memoryMappedFileInfo.Dispose();
            if (memoryMappedFileImage != null)
                memoryMappedFileImage.Dispose();

            Console.WriteLine("Done.");
            return 0;
        }
    }
}
