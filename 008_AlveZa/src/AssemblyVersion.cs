using System.Reflection;

[assembly: AssemblyVersion("8.3.0.2873")]
