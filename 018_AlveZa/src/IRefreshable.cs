/*
 * Internal contract whose implementers supply a single parameterless method that returns nothing.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;

internal interface IRefreshable
{
    void Invalidate();
}
