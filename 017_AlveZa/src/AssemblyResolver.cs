/*
 * On first use of the class, the static constructor hooks an assembly-resolve handler that returns
 * null, so it supplies no assembly.
 */
using System;

#region System
internal static class AssemblyResolver
{
    static AssemblyResolver()
    {
        AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
    }

    private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
    {
        return null;
    }
}
#endregion
