using System;
using System.Runtime.InteropServices;

// The other half of FolderPicker: the COM class of the Vista file dialog (CLSID_FileOpenDialog).
static partial class FolderPicker
{
	[ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
	class FileOpenDialogCo { }
}
