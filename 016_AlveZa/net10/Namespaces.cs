// net10.0 build of AlveZa.Core only (the PowerShell module): the WinForms namespaces that files
// shared with the net48 build name in a using directive but take nothing from.
namespace System.Windows.Forms { }
namespace System.Windows.Forms.Design { }
