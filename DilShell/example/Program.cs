using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows.Forms;
using Dornelia.Shell;

namespace Dornelia.ShellExample
{
    /// <summary>
    /// Does Explorer's part for DilShell.dll and no more: it hands a .dornelia file as an IStream to
    /// ThumbnailProvider and saves the thumbnail as PNG, and to PreviewHandler in a window of its own.
    ///   DilShellExample FILE.dornelia THUMB.png [SIZE]
    ///   DilShellExample FILE.dornelia --preview
    /// </summary>
    static class Program
    {
        [DllImport("gdi32.dll")]
        static extern bool DeleteObject(IntPtr handle);

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern IStream SHCreateStreamOnFileEx(string file, uint mode, uint attributes, bool create, IStream template);

        /// <summary>The file as Explorer hands it over: a COM stream of the Windows shell; where
        /// shlwapi.dll is missing (Mono), a managed stream, which DilShell cannot release.</summary>
        static IStream Open(string file)
        {
            try { return SHCreateStreamOnFileEx(Path.GetFullPath(file), 0x20 /* STGM_READ | STGM_SHARE_DENY_WRITE */, 0, false, null); }
            catch (DllNotFoundException) { return new FileStream(file); }
        }

        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length < 2) { Console.Error.WriteLine("DilShellExample FILE.dornelia (THUMB.png [SIZE] | --preview)"); return 2; }
            if (args[1] == "--preview") { Preview(args[0]); return 0; }
            var thumbs = new ThumbnailProvider();
            thumbs.Initialize(Open(args[0]), 0);
            IntPtr hbmp;
            uint alpha;
            thumbs.GetThumbnail(args.Length > 2 ? uint.Parse(args[2]) : 256, out hbmp, out alpha);
            using (Bitmap b = Image.FromHbitmap(hbmp)) b.Save(args[1], ImageFormat.Png);
            DeleteObject(hbmp);
            return 0;
        }

        static void Preview(string file)
        {
            var preview = new PreviewHandler();
            var window = new Form { Text = Path.GetFileName(file) + " – DilShell", ClientSize = new Size(640, 800) };
            Func<RECT> area = () => new RECT { Right = window.ClientSize.Width, Bottom = window.ClientSize.Height };
            window.Load += delegate
            {
                preview.Initialize(Open(file), 0);
                RECT r = area();
                preview.SetWindow(window.Handle, ref r);
                preview.DoPreview();
            };
            window.Resize += delegate { RECT r = area(); preview.SetRect(ref r); };
            window.FormClosed += delegate { preview.Unload(); };
            Application.Run(window);
        }

        /// <summary>A file as a managed, read-only IStream.</summary>
        class FileStream : IStream
        {
            readonly byte[] data;
            int pos;

            public FileStream(string path) { data = File.ReadAllBytes(path); }

            public void Read(byte[] pv, int cb, IntPtr pcbRead)
            {
                int n = Math.Max(0, Math.Min(cb, data.Length - pos));
                Array.Copy(data, pos, pv, 0, n);
                pos += n;
                if (pcbRead != IntPtr.Zero) Marshal.WriteInt32(pcbRead, n);
            }

            public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
            {
                pos = (int)(dwOrigin == 0 ? dlibMove : dwOrigin == 1 ? pos + dlibMove : data.Length + dlibMove);
                if (plibNewPosition != IntPtr.Zero) Marshal.WriteInt64(plibNewPosition, pos);
            }

            public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
            {
                pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG { cbSize = data.Length, type = 2 };
            }

            public void Write(byte[] pv, int cb, IntPtr pcbWritten) { throw new NotSupportedException(); }
            public void SetSize(long libNewSize) { throw new NotSupportedException(); }
            public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten) { throw new NotSupportedException(); }
            public void Commit(int grfCommitFlags) { }
            public void Revert() { }
            public void LockRegion(long libOffset, long cb, int dwLockType) { }
            public void UnlockRegion(long libOffset, long cb, int dwLockType) { }
            public void Clone(out IStream ppstm) { throw new NotSupportedException(); }
        }
    }
}
