using System.Reflection;
using System.Runtime.InteropServices;

// Application.ProductName and ProductVersion in the window titles and message boxes come from here.
[assembly: AssemblyTitle("AlveZa Direct Print Client")]
[assembly: AssemblyDescription("Prints direct print job files from Business Central")]
[assembly: AssemblyCompany("AlveZa ApS")]
[assembly: AssemblyProduct("AlveZa Direct Print")]
[assembly: AssemblyCopyright("Copyright AlveZa ApS")]
[assembly: ComVisible(false)]
[assembly: AssemblyVersion("8.3.0.2873")]
[assembly: AssemblyFileVersion("8.3.0.2873")]
