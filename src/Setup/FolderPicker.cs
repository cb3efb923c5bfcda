/*
 * Shows the Windows shell folder-picker dialog through COM and returns the chosen file-system
 * path, or null when the user cancels. The two private interfaces mirror the native dialog and
 * shell-item interfaces. Show creates the dialog, presets its starting folder from the current
 * path, and releases every COM object it obtained in a finally block, whether it returns or
 * throws.
 */
using System;
using System.Runtime.InteropServices;

namespace IxteTix.Setup
{
    public static class FolderPicker
    {
        /// <summary>
        /// COM calls these methods by vtable slot, so the declaration order must match the native
        /// interface exactly; only Show keeps its raw HRESULT through PreserveSig.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
        interface IFileDialog
        {
            [PreserveSig] int Show(IntPtr owner);
            void SetFileTypes(uint count, IntPtr filters);
            void SetFileTypeIndex(uint index);
            void GetFileTypeIndex(out uint index);
            void Advise(IntPtr events, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint options);
            void GetOptions(out uint options);
            void SetDefaultFolder(IShellItem item);
            void SetFolder(IShellItem item);
            void GetFolder(out IShellItem item);
            void GetCurrentSelection(out IShellItem item);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem item);
            void AddPlace(IShellItem item, uint placement);
            void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
            void Close(int result);
            void SetClientGuid(ref Guid guid);
            void ClearClientData();
            void SetFilter(IntPtr filter);
        }
        /// <summary>
        /// The same slot-order rule applies here; only GetDisplayName is called.
        /// </summary>
        [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
        interface IShellItem
        {
            void BindToHandler(IntPtr binding, ref Guid handler, ref Guid iid, out IntPtr result);
            void GetParent(out IShellItem parent);
            void GetDisplayName(uint kind, out IntPtr name);
            void GetAttributes(uint mask, out uint attributes);
            void Compare(IShellItem other, uint hint, out int order);
        }
        /// <summary>
        /// PreserveSig = false turns a failing HRESULT into an exception instead of a return code.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern void SHCreateItemFromParsingName(string path, IntPtr binding, ref Guid iid, out IShellItem item);
        /// <summary>
        /// chinese selects the language of the dialog's text; current may be invalid or empty, in
        /// which case no folder is preset.
        /// </summary>
        public static string Show(IntPtr owner, string current, bool chinese)
        {
            var dialog = (IFileDialog)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7"), true));
            IShellItem initialRoot = null, result = null;
            try
            {
                const uint pickFolders = 0x00000020, noChangeDir = 0x00000008, forceFs = 0x00000040, dontAddToRecent = 0x02000000;
                uint options; dialog.GetOptions(out options);
                // The new flags are OR'd onto the options read just above, so the dialog's
                // existing flags are kept.
                dialog.SetOptions(options | pickFolders | forceFs | noChangeDir | dontAddToRecent);
                dialog.SetTitle(chinese ? "选择 IxteTix 安装位置" : "Choose a folder for IxteTix");
                dialog.SetOkButtonLabel(chinese ? "选择此文件夹" : "Select folder");
                dialog.SetFileNameLabel(chinese ? "文件夹路径：" : "Folder path:");
                string full;
                // GetFullPath throws on null, empty or malformed paths; any such failure just
                // skips the preset.
                try { full = System.IO.Path.GetFullPath(current); } catch(Exception) { full = null; }
                if(!string.IsNullOrEmpty(full))
                {
                    string root = full;
                    // Walks up to the nearest existing ancestor: for C:\Games\IxteTix when only
                    // C:\Games exists, root becomes C:\Games. GetDirectoryName returns null at a
                    // drive root, which ends the loop.
                    while(!System.IO.Directory.Exists(root) && System.IO.Path.GetDirectoryName(root) != null)
                        root = System.IO.Path.GetDirectoryName(root);
                    if(System.IO.Directory.Exists(root))
                    {
                        Guid iid = typeof(IShellItem).GUID;
                        SHCreateItemFromParsingName(root, IntPtr.Zero, ref iid, out initialRoot);
                        dialog.SetFolder(initialRoot);
                    }
                    // The full path is prefilled in the path box even when that folder does not
                    // exist yet.
                    dialog.SetFileName(full);
                }
                int hr = dialog.Show(owner);
                if(hr == unchecked((int)0x800704c7))
                    return null; // User cancelled; this is not an exception.
                // Any other failure HRESULT throws here; success codes pass through.
                Marshal.ThrowExceptionForHR(hr);
                dialog.GetResult(out result);
                IntPtr pointer;
                // The returned string is allocated with CoTaskMem, so it is copied into a managed
                // string and then freed.
                result.GetDisplayName(0x80058000, out pointer);
                try { return Marshal.PtrToStringUni(pointer); }
                finally { Marshal.FreeCoTaskMem(pointer); }
            }
            finally
            {
                // result and initialRoot stay null after a cancel or when no existing folder was
                // found, so each is released only when set.
                if(result != null) Marshal.FinalReleaseComObject(result);
                if(initialRoot != null) Marshal.FinalReleaseComObject(initialRoot);
                Marshal.FinalReleaseComObject(dialog);
            }
        }
    }
}
