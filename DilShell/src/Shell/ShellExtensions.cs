/*
 * Explorer hands each handler the file as an IStream through Initialize, which copies every byte
 * into memory and releases the stream; later calls parse those bytes with DorneliaInfo.FromBytes.
 * The preview handler builds a read-only RichEdit control in DoPreview, reparents it into the
 * window given by SetWindow, resizes it on SetRect and disposes it on Unload. The thumbnail
 * provider renders a page with ThumbRenderer and converts it into a top-down 32-bit DIB section
 * whose handle is returned to Explorer. Native holds the Win32 imports and the two helpers both
 * handlers share.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

// The two Windows shell extensions Dil installs next to itself.
//
//   Preview pane   shows the page, read-only, when a .dornelia is selected in Explorer
//   Thumbnails     shows the page in large-icon folder view
//
// Runs inside explorer.exe. An unreadable file degrades to a plain "?" page
// rather than an error.
namespace Dornelia.Shell
{
    // ── COM structures ───────────────────────────────────────────────────────

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Field order mirrors the Win32 MSG layout, with the POINT split into ptX and ptY, so the
    /// host's message marshals into it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MSG { public IntPtr hwnd; public int message; public IntPtr wParam, lParam; public int time, ptX, ptY; }

    // ── COM interfaces ───────────────────────────────────────────────────────

    [ComImport, Guid("b824b49d-22ac-4161-ac8a-9916e8fa3f7f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IInitializeWithStream
    {
        void Initialize(IStream pstream, uint grfMode);
    }

    [ComImport, Guid("8895b1c6-b41f-4c1c-a562-0d564250836f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IPreviewHandler
    {
        void SetWindow(IntPtr hwnd, ref RECT rect);
        void SetRect(ref RECT rect);
        void DoPreview();
        void Unload();
        void SetFocus();
        void QueryFocus(out IntPtr phwnd);
        /// <summary>
        /// PreserveSig keeps the HRESULT as the return value, so returning S_FALSE reports the key
        /// as unhandled instead of becoming an exception.
        /// </summary>
        [PreserveSig] uint TranslateAccelerator(ref MSG pmsg);
    }

    [ComImport, Guid("00000114-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IOleWindow
    {
        void GetWindow(out IntPtr phwnd);
        void ContextSensitiveHelp([MarshalAs(UnmanagedType.Bool)] bool fEnterMode);
    }

    [ComImport, Guid("fc4801a3-2ba9-11cf-a229-00aa003d7352"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IObjectWithSite
    {
        void SetSite([MarshalAs(UnmanagedType.IUnknown)] object pUnkSite);
        void GetSite(ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppvSite);
    }

    [ComImport, Guid("e357fccd-a995-4576-b01f-234630154e96"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IThumbnailProvider
    {
        /// <summary>
        /// cx is the requested edge length in pixels; phbmp receives the bitmap handle and pdwAlpha
        /// its alpha type.
        /// </summary>
        void GetThumbnail(uint cx, out IntPtr phbmp, out uint pdwAlpha);
    }

    // ── shared ───────────────────────────────────────────────────────────────

    static class Native
    {
        [StructLayout(LayoutKind.Sequential)] public struct BITMAPINFOHEADER {
            public int biSize, biWidth, biHeight; public short biPlanes, biBitCount;
            public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant;
        }

        [DllImport("gdi32.dll")] public static extern IntPtr CreateDIBSection(IntPtr hdc, ref BITMAPINFOHEADER bmi, uint usage, out IntPtr bits, IntPtr section, uint offset);
        [DllImport("user32.dll")] public static extern IntPtr SetParent(IntPtr child, IntPtr parent);
        [DllImport("user32.dll")] public static extern IntPtr GetFocus();
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr LoadLibrary(string name);

        /// <summary>
        /// Reads 64 KB chunks until a read reports zero bytes. IStream.Read writes the count
        /// through a pointer, hence the small unmanaged buffer freed in finally.
        /// </summary>
        public static byte[] ReadAll(IStream s)
        {
            using (var ms = new MemoryStream())
            {
                var buf = new byte[64 * 1024];
                IntPtr read = Marshal.AllocCoTaskMem(4);
                try
                {
                    while (true)
                    {
                        s.Read(buf, buf.Length, read);
                        int n = Marshal.ReadInt32(read);
                        if (n <= 0) break;
                        ms.Write(buf, 0, n);
                        // The check runs after each write, so the result can pass 200 MB by up to
                        // one chunk before the rest of the stream is dropped.
                        if (ms.Length > 200L * 1024 * 1024) break; // bail on absurd inputs
                    }
                }
                finally { Marshal.FreeCoTaskMem(read); }
                return ms.ToArray();
            }
        }

        /// <summary>
        /// A negative height makes the DIB top-down, so row y of the locked bitmap lands on row y
        /// of the section. At 32 bits per pixel a DIB row is exactly Width*4 bytes, with no
        /// padding.
        /// </summary>
        public static IntPtr ToHBitmap(Bitmap bmp)
        {
            var bmi = new BITMAPINFOHEADER
            {
                biSize = Marshal.SizeOf(typeof(BITMAPINFOHEADER)),
                biWidth = bmp.Width, biHeight = -bmp.Height, biPlanes = 1, biBitCount = 32,
            };
            IntPtr bits;
            IntPtr hbmp = CreateDIBSection(IntPtr.Zero, ref bmi, 0, out bits, IntPtr.Zero, 0);
            if (hbmp == IntPtr.Zero) throw new OutOfMemoryException();

            // Explorer composites through the alpha channel, so the pixels are
            // copied out premultiplied.
            var data = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height),
                ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
            try
            {
                // Copying row by row absorbs any difference between the GDI+ stride and the packed
                // DIB row; for a 256-pixel width each row is 1024 bytes. buf bridges the two
                // unmanaged buffers because Marshal.Copy has no pointer-to-pointer overload.
                int row = bmp.Width * 4;
                var buf = new byte[row];
                for (int y = 0; y < bmp.Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), buf, 0, row);
                    Marshal.Copy(buf, 0, IntPtr.Add(bits, y * row), row);
                }
            }
            finally { bmp.UnlockBits(data); }
            return hbmp;
        }
    }

    /// <summary>RichEdit 5.0, so RTF pages render with their real formatting.</summary>
    class Rich50 : RichTextBox
    {
        /// <summary>
        /// Loading the DLL registers the RICHEDIT50W window class. If it fails, the control keeps
        /// the default RichTextBox class.
        /// </summary>
        static readonly bool ok = Native.LoadLibrary("msftedit.dll") != IntPtr.Zero;
        protected override CreateParams CreateParams
        {
            get { var p = base.CreateParams; if (ok) p.ClassName = "RICHEDIT50W"; return p; }
        }
    }

    // ── the preview pane ─────────────────────────────────────────────────────

    [ComVisible(true), Guid("3F6B1C42-8D27-4E59-A1C3-7B0E5D2F9A61")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("Dil.ShellPreview")]
    public class PreviewHandler : IPreviewHandler, IInitializeWithStream, IObjectWithSite, IOleWindow
    {
        /// <summary>
        /// Held from Initialize until Unload.
        /// </summary>
        byte[]   data;
        /// <summary>
        /// The host window can arrive before or after DoPreview, so both SetWindow and DoPreview
        /// reparent and place the view.
        /// </summary>
        IntPtr   parent;
        RECT     rect;
        object   site;
        Control  view;

        public void Initialize(IStream pstream, uint grfMode)
        {
            data = Native.ReadAll(pstream);
            Marshal.ReleaseComObject(pstream);
        }

        public void SetWindow(IntPtr hwnd, ref RECT r) { parent = hwnd; rect = r; if (view != null) { Native.SetParent(view.Handle, parent); Place(); } }
        public void SetRect(ref RECT r) { rect = r; Place(); }

        void Place()
        {
            // RECT stores edges rather than a size; for example 10,20,410,320 becomes a 400×300
            // box at (10,20).
            if (view != null) view.Bounds = new Rectangle(rect.Left, rect.Top, rect.Right - rect.Left, rect.Bottom - rect.Top);
        }

        public void DoPreview()
        {
            // Without bytes from Initialize, no control is created.
            if (data == null) return;
            var v = DorneliaInfo.FromBytes(data);

            var box = new Rich50
            {
                ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White,
                ScrollBars = RichTextBoxScrollBars.Vertical, ShowSelectionMargin = false,
            };
            // Forces the window handle into existence so there is a real window to reparent before
            // the control is ever shown.
            box.CreateControl();
            var child = box.Handle;

            if (!v.Valid) box.Text = DorneliaInfo.Invalid;
            else if (v.Encrypted)
            {
                box.Text = "🔒 " + DorneliaInfo.Locked;
                // Selecting everything applies the font to the whole message; the caret then
                // returns to the start with nothing selected.
                box.SelectAll(); box.SelectionFont = new Font("Segoe UI", 11f); box.Select(0, 0);
            }
            else
            {
                // If the RTF setter throws, the plain text is shown instead. Without RTF, the
                // plain text is used directly.
                try
                {
                    if (v.Rtf.Length > 0) box.Rtf = v.Rtf;
                    else box.Text = v.Text;
                }
                catch { box.Text = v.Text; }
                // Only page content is zoomed; the invalid and locked messages keep normal scale.
                box.ZoomFactor = 0.9f;
            }

            // Stored before reparenting so that later SetRect and SetWindow calls can move this
            // control.
            view = box;
            Native.SetParent(child, parent);
            Place();
            box.Visible = true;
        }

        /// <summary>
        /// Disposing destroys the child window. Clearing data means DoPreview shows nothing until
        /// Initialize runs again.
        /// </summary>
        public void Unload()   { if (view != null) { view.Dispose(); view = null; } data = null; }
        public void SetFocus() { if (view != null) view.Focus(); }
        public void QueryFocus(out IntPtr phwnd) { phwnd = Native.GetFocus(); }
        public uint TranslateAccelerator(ref MSG pmsg) { return 1 /* S_FALSE: not ours */; }
        public void SetSite(object pUnkSite) { site = pUnkSite; }
        public void GetSite(ref Guid riid, out object ppvSite) { ppvSite = site; }
        /// <summary>
        /// Zero before DoPreview or after Unload.
        /// </summary>
        public void GetWindow(out IntPtr phwnd) { phwnd = view != null ? view.Handle : IntPtr.Zero; }
        public void ContextSensitiveHelp(bool fEnterMode) { }
    }

    // ── thumbnails ───────────────────────────────────────────────────────────

    [ComVisible(true), Guid("9C2E7A15-4B83-4F06-B5D9-1E6A3C8F7D24")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("Dil.ShellThumbnail")]
    public class ThumbnailProvider : IThumbnailProvider, IInitializeWithStream
    {
        byte[] data;

        public void Initialize(IStream pstream, uint grfMode) { data = Native.ReadAll(pstream); Marshal.ReleaseComObject(pstream); }

        public void GetThumbnail(uint cx, out IntPtr phbmp, out uint pdwAlpha)
        {
            // Clamps the request to 16–1024 pixels; 2048 becomes 1024 and 8 becomes 16.
            int size = (int)Math.Max(16, Math.Min(cx, 1024));  // Explorer decides the size
            // With no bytes read, an empty array is parsed instead, which yields an invalid
            // document and so the "?" page. The bitmap is disposed once its pixels sit in the DIB.
            using (var bmp = ThumbRenderer.Render(DorneliaInfo.FromBytes(data ?? new byte[0]), size))
                phbmp = Native.ToHBitmap(bmp);
            pdwAlpha = 2; // WTSAT_ARGB: the bitmap carries its own transparency
        }
    }
}
