using System.Reflection;
using System.Runtime.InteropServices;

// The product name names the window, the tray icon and the Run key value.
[assembly: AssemblyTitle("AlveZa Direct Print")]
[assembly: AssemblyDescription("Control panel of the AlveZa Direct Print service")]
[assembly: AssemblyCompany("AlveZa")]
[assembly: AssemblyProduct("AlveZa Direct Print")]
[assembly: AssemblyCopyright("Copyright (c) AlveZa")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("8.3.0.2873")]
[assembly: AssemblyFileVersion("8.3.0.2873")]
