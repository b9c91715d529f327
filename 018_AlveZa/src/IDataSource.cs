/*
 * Internal contract with a boolean check, an object-returning getter whose result callers must
 * cast, and a void parameterless call.
 */
using System.Runtime.CompilerServices;

internal interface IDataSource
{
    bool HasValue();

    object GetValue();

    void Refresh();
}
