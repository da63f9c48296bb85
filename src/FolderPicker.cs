/*
 * Shows the shell's folder-picking dialog through COM and returns the chosen folder as a
 * file-system path, or null when nothing is chosen. Pick creates the dialog and sets its options,
 * title and button text. It can open the dialog at an existing start folder, then reads the result
 * as a shell item and asks it for its file-system path.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// The Vista folder dialog, not the one .NET's FolderBrowserDialog uses.
static partial class FolderPicker
{
	/// <summary>
	/// The methods are declared in native vtable order after IUnknown, so removing or reordering
	/// any entry, even an unused one, would send calls to the wrong native method.
	/// </summary>
	[ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IFileDialog
	{
		/// <summary>
		/// PreserveSig hands back the HRESULT instead of throwing, so a cancelled dialog is a
		/// nonzero value rather than an exception.
		/// </summary>
		[PreserveSig] int Show(IntPtr parent);
		void SetFileTypes(uint n, IntPtr specs);
		void SetFileTypeIndex(uint i);
		void GetFileTypeIndex(out uint i);
		void Advise(IntPtr sink, out uint cookie);
		void Unadvise(uint cookie);
		void SetOptions(uint fos);
		void GetOptions(out uint fos);
		void SetDefaultFolder(IShellItem si);
		void SetFolder(IShellItem si);
		void GetFolder(out IShellItem si);
		void GetCurrentSelection(out IShellItem si);
		void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
		void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
		void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
		void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
		void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
		void GetResult(out IShellItem si);
	}

	[ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	interface IShellItem
	{
		void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
		void GetParent(out IShellItem si);
		void GetDisplayName(uint sigdn, [MarshalAs(UnmanagedType.LPWStr)] out string name);
		void GetAttributes(uint mask, out uint attrs);
		void Compare(IShellItem other, uint hint, out int order);
	}

	[DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
	static extern void SHCreateItemFromParsingName(string path, IntPtr pbc, ref Guid riid, out IShellItem item);

	public static string Pick(IWin32Window owner, string start)
	{
		IFileDialog d = (IFileDialog)new FileOpenDialogCo();
		// The finally releases the dialog's COM object whether Pick returns a path, returns null
		// or throws.
		try
		{
			d.SetOptions(0x20 | 0x40 | 0x800); // PICKFOLDERS | FORCEFILESYSTEM | PATHMUSTEXIST
			d.SetTitle("Choose the World of Warcraft Forever folder");
			d.SetOkButtonLabel("Choose");
			// The start folder is applied only if it exists, and a failure turning it into a shell
			// item is ignored, so the dialog then opens at its own default.
			if (!string.IsNullOrEmpty(start) && Directory.Exists(start))
			{
				try
				{
					Guid g = typeof(IShellItem).GUID;
					IShellItem si;
					SHCreateItemFromParsingName(start, IntPtr.Zero, ref g, out si);
					d.SetFolder(si);
				}
				catch (Exception) { }
			}
			// Any nonzero result, cancellation included, gives null, and a null owner shows the
			// dialog without a parent window.
			if (d.Show(owner == null ? IntPtr.Zero : owner.Handle) != 0) return null;
			IShellItem item;
			d.GetResult(out item);
			string path;
			item.GetDisplayName(0x80058000u, out path); // SIGDN_FILESYSPATH
			return path;
		}
		finally { Marshal.ReleaseComObject(d); }
	}
}
