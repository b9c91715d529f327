/*
 * Immutable pair of a service key and a service name with field-wise equality and hashing. It can
 * serve as a dictionary or set key when its type arguments hash consistently.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class ServiceKeyRecord<T0, T1>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T0 _serviceKey;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T1 _serviceName;

    [DebuggerHidden]
    public ServiceKeyRecord(T0 serviceKey, T1 serviceName)
    {
        _serviceKey = serviceKey;
        _serviceName = serviceName;
    }

    public T0 serviceKey
    {
        get { return _serviceKey; }
    }

    public T1 serviceName
    {
        get { return _serviceName; }
    }

    [DebuggerHidden]
    public override bool Equals(object obj)
    {
        var other = 
            obj as ServiceKeyRecord<T0, T1>;
        return (object)this == (object)other || 
               (other != null &&
                EqualityComparer<T0>.Default.Equals(_serviceKey, other._serviceKey) &&
                EqualityComparer<T1>.Default.Equals(_serviceName, other._serviceName));
    }

    [DebuggerHidden]
    public override int GetHashCode()
    {
        // If the key hashes to -594618028, the running value becomes 0 and the result is just the
        // name's hash. Otherwise the result is (594618028 + h0) * -1521134295 + h1, with
        // wrap-around.
        int result = 594618028;
        result = result +
                 EqualityComparer<T0>.Default.GetHashCode(_serviceKey);
        return result * -1521134295 + 
               EqualityComparer<T1>.Default.GetHashCode(_serviceName);
    }

    [DebuggerHidden]
    public override string ToString()
    {
        // Either field may be null; a null field prints as empty text.
        return string.Format((IFormatProvider)null, StringDecoder.dc(2053873522),
            _serviceKey != null ? _serviceKey.ToString() : null,
            _serviceName != null ? _serviceName.ToString() : null);
    }
}
