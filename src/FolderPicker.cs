/*
 * Lets the user choose a folder and returns its file-system path, or null. Pick first tries the
 * COM file-open dialog in folder mode, and PickModern reports through shown whether that dialog
 * was actually displayed; only when it was not does Pick fall back to the SHBrowseForFolder
 * browser in PickLegacy. Both paths catch exceptions, log them through TraceFail and return null,
 * so callers need only a null check. The COM pointers, shell strings and pidls obtained along the
 * way are released in finally blocks.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace SolvaLio.VideoHelper
{
    /// <summary>文件夹选择：优先用 Vista 起的 IFileOpenDialog；它未能弹出时退回经典 SHBrowseForFolder。
    /// 用户点「取消」不回退、不报错。</summary>
    internal static class FolderPicker
    {
        /// <summary>
        /// These flags are combined with bitwise OR before SetOptions: pick folders only, accept
        /// file-system items only, and require that the chosen path exists.
        /// </summary>
        private const uint FOS_PICKFOLDERS       = 0x20;
        private const uint FOS_FORCEFILESYSTEM   = 0x40;
        private const uint FOS_PATHMUSTEXIST     = 0x800;
        private const uint SIGDN_FILESYSPATH      = 0x80058000;

        public static string Pick(Window owner, string title, string initialDir)
        {
            // 现代 IFileOpenDialog：这里失败（异常 / 组件缺失）时才退回经典 SHBrowseForFolder；
            // 用户点「取消」是正常结果，shown==true 时绝不回退，避免被弹出第二个窗口。
            bool shown;
            string p = PickModern(owner, title, initialDir, out shown);
            if (shown) return p;
            return PickLegacy(owner, title, initialDir);
        }

        private static string PickModern(Window owner, string title, string initialDir, out bool shown)
        {
            // Stays false on every return before the dialog opens, including a failed
            // CoCreateInstance, and that is what lets Pick fall back.
            shown = false;
            Guid clsid = new Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7"); // FileOpenDialog (FOD)
            Guid iid   = new Guid("d57c7288-d4ad-4768-be02-9d969532d960"); // IFileOpenDialog
            IntPtr pUnknown = IntPtr.Zero;
            try
            {
                // Creates the dialog in-process and receives a raw interface pointer; that
                // reference is released in the outer finally, separately from the runtime wrapper
                // released further down.
                int hr = CoCreateInstance(ref clsid, IntPtr.Zero, 1 /* CLSCTX_INPROC_SERVER */, ref iid, out pUnknown);
                if (hr != 0 || pUnknown == IntPtr.Zero) return null;

                // The wrapper routes calls through the IFileOpenDialog declaration below; methods
                // without PreserveSig turn a failing HRESULT into an exception, which lands in the
                // catch while shown is still false.
                IFileOpenDialog dlg = (IFileOpenDialog)Marshal.GetObjectForIUnknown(pUnknown);
                try
                {
                    dlg.SetOptions(FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);
                    dlg.SetTitle(title);

                    if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir))
                    {
                        Guid iidShell = new Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe");
                        IntPtr pShell;
                        // Success is judged by whether a shell item pointer came back; the item is
                        // released as soon as SetFolder has been given it.
                        SHCreateItemFromParsingName(initialDir, IntPtr.Zero, ref iidShell, out pShell);
                        if (pShell != IntPtr.Zero)
                        {
                            try { dlg.SetFolder(pShell); } finally { Marshal.Release(pShell); }
                        }
                    }

                    IntPtr hwndOwner = owner == null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle;
                    shown = true; // 从这里起，用户取消也只是结果为 null
                    int hrShow = dlg.Show(hwndOwner);
                    // Show is PreserveSig, so a cancel or any failure after display comes back as
                    // a non-zero HRESULT and yields null rather than an exception.
                    if (hrShow != 0) return null;

                    IntPtr pResult;
                    if (dlg.GetResult(out pResult) != 0 || pResult == IntPtr.Zero) return null;
                    try
                    {
                        IShellItem item = (IShellItem)Marshal.GetObjectForIUnknown(pResult);
                        IntPtr pName;
                        // The name string is allocated by COM, so it is copied into a managed
                        // string first and then freed with CoTaskMemFree.
                        if (item.GetDisplayName(SIGDN_FILESYSPATH, out pName) != 0 || pName == IntPtr.Zero) return null;
                        try { return Marshal.PtrToStringUni(pName); }
                        finally { CoTaskMemFree(pName); }
                    }
                    finally { Marshal.Release(pResult); }
                }
                finally { Marshal.ReleaseComObject(dlg); }
            }
            catch (Exception ex)
            {
                TraceFail(ex);          // 落盘一行
                return null;            // ← 尚未弹出时由 Pick 退回 Legacy
            }
            finally
            {
                // Releases the reference from CoCreateInstance on every path, including the early
                // null returns.
                if (pUnknown != IntPtr.Zero) Marshal.Release(pUnknown);
            }
        }

        // 把被忽略的异常记成一行，方便看 %LOCALAPPDATA%\元圭视频助手\diag.log 定位真实原因
        private static void TraceFail(Exception ex)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.DataDirName);
                Directory.CreateDirectory(dir); // 幂等
                // Each failure adds one line with a timestamp, the exception type, the HRESULT as
                // eight hex digits and the message; an HRESULT of -2147467259 prints as
                // hr=0x80004005. Errors while logging are swallowed, so logging cannot change what
                // the caller gets.
                File.AppendAllText(Path.Combine(dir, "diag.log"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  [FolderPicker] " + ex.GetType().Name
                    + " hr=0x" + Marshal.GetHRForException(ex).ToString("X8") + "  " + ex.Message + "\r\n");
            }
            catch (Exception) { }
        }

        // —— 经典回退：SHBrowseForFolder（仅在现代对话框未能弹出时用）——
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct BROWSEINFO
        {
            /// <summary>
            /// Field order and Unicode layout must match the native structure, because the struct
            /// is passed by reference to SHBrowseForFolder.
            /// </summary>
            public IntPtr hwndOwner, pidlRoot, pszDisplayName;
            [MarshalAs(UnmanagedType.LPWStr)] public string lpszTitle;
            public uint ulFlags;
            public BrowseCallback lpfn;
            public IntPtr lParam;
            public int iImage;
        }
        private delegate int BrowseCallback(IntPtr hwnd, uint msg, IntPtr lParam, IntPtr lpData);
        private const uint BFFM_INITIALIZED     = 1;
        private const uint BFFM_SETSELECTIONW   = 0x467;
        private const uint BIF_RETURNONLYFSDIRS = 0x00000001;
        private const uint BIF_EDITBOX          = 0x00000010;
        private const uint BIF_NEWDIALOGSTYLE   = 0x00000040;

        private static string PickLegacy(Window owner, string title, string initialDir)
        {
            IntPtr initPtr = IntPtr.Zero;
            try
            {
                var bi = new BROWSEINFO();
                bi.hwndOwner = owner == null ? IntPtr.Zero : new WindowInteropHelper(owner).Handle;
                bi.lpszTitle = title;
                // Returns only file-system folders, shows an edit box for typing a path, and uses
                // the newer dialog style.
                bi.ulFlags = BIF_RETURNONLYFSDIRS | BIF_EDITBOX | BIF_NEWDIALOGSTYLE;

                if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir))
                {
                    // The initial path is copied to unmanaged memory so that the callback can hand
                    // a stable pointer to the browser window; the outer finally frees it after the
                    // dialog has closed.
                    initPtr = Marshal.StringToHGlobalUni(initialDir);
                }

                BrowseCallback callback = (hwnd, msg, lParam, lpData) =>
                {
                    // On BFFM_INITIALIZED, once the browser window exists, the callback selects
                    // the initial folder; other messages are ignored by returning 0.
                    if (msg == BFFM_INITIALIZED && initPtr != IntPtr.Zero)
                        SendMessage(hwnd, BFFM_SETSELECTIONW, (IntPtr)1, initPtr); // wParam=1：lParam 为路径字符串
                    return 0;
                };
                bi.lpfn = callback; bi.lParam = IntPtr.Zero; bi.iImage = 0;

                IntPtr pidl = SHBrowseForFolder(ref bi);
                GC.KeepAlive(callback); // 回调要活到对话框关闭
                if (pidl == IntPtr.Zero) return null;
                try
                {
                    var sb = new StringBuilder(1024);
                    // Converts the pidl into a path using a 1024-character buffer; a pidl without
                    // a file-system path gives null, and the pidl is freed either way.
                    return SHGetPathFromIDList(pidl, sb) ? sb.ToString() : null;
                }
                finally { ILFree(pidl); }
            }
            catch (Exception ex)
            {
                TraceFail(ex);
                return null;
            }
            finally
            {
                if (initPtr != IntPtr.Zero) Marshal.FreeHGlobal(initPtr);
            }
        }

        // ================= P/Invoke =================
        [DllImport("ole32.dll")] private static extern int  CoCreateInstance(ref Guid clsid, IntPtr outer, uint ctx, ref Guid iid, out IntPtr obj);
        [DllImport("shell32.dll")] private static extern void SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr pbc, ref Guid riid, out IntPtr shellItem);
        [DllImport("ole32.dll")]   private static extern void CoTaskMemFree(IntPtr p);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SHBrowseForFolder(ref BROWSEINFO bi);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern bool   SHGetPathFromIDList(IntPtr pidl, StringBuilder path);
        [DllImport("shell32.dll")]                          private static extern void   ILFree(IntPtr pidl);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        // COM 接口（顺序=vtable 布局，与 ShObjIdl 一致）
        [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileOpenDialog
        {
            [PreserveSig] int Show(IntPtr parent);
            /// <summary>
            /// Placeholder members such as this one occupy vtable slots that are not used here, so
            /// that SetOptions, SetFolder, SetTitle and GetResult are called at their correct
            /// positions; removing or reordering any declaration shifts every later call onto the
            /// wrong method.
            /// </summary>
            void _VtblGap1_5();
            void SetOptions(uint options);
            void _VtblGap2_2();
            void SetFolder(IntPtr folder);
            void _VtblGap3_4();
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void _VtblGap4_2();
            [PreserveSig] int GetResult(out IntPtr shellItem);
        }

        [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem parent);
            /// <summary>
            /// GetDisplayName is the third method after IUnknown, so the two declarations before it
            /// must stay even though they are not called here; PreserveSig returns a failure as a
            /// code that the caller checks.
            /// </summary>
            [PreserveSig] int GetDisplayName(uint sigdn, out IntPtr ppszName);
        }
    }
}
