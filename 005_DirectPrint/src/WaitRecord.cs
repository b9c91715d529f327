/*
 * Immutable record of a service key, a service name and a wait value in seconds, compared and
 * hashed by all three values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class WaitRecord<T0, T1, T2>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T0 _serviceKey;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T1 _serviceName;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T2 _waitSeconds;

    [DebuggerHidden]
    public WaitRecord(T0 serviceKey, T1 serviceName, T2 waitSeconds)
    {
        _serviceKey = serviceKey;
        _serviceName = serviceName;
        _waitSeconds = waitSeconds;
    }

    public T0 serviceKey
    {
        get { return _serviceKey; }
    }

    public T1 serviceName
    {
        get { return _serviceName; }
    }

    public T2 waitSeconds
    {
        get { return _waitSeconds; }
    }

    [DebuggerHidden]
    public override bool Equals(object obj)
    {
        var other = 
            obj as WaitRecord<T0, T1, T2>;
        // The reference check handles self-comparison. Otherwise the as-cast makes null or an
        // object of another type unequal, and the three fields are compared in order, stopping at
        // the first mismatch.
        return (object)this == (object)other || 
               (other != null &&
                EqualityComparer<T0>.Default.Equals(_serviceKey, other._serviceKey) &&
                EqualityComparer<T1>.Default.Equals(_serviceName, other._serviceName) &&
                EqualityComparer<T2>.Default.Equals(_waitSeconds, other._waitSeconds));
    }

    [DebuggerHidden]
    public override int GetHashCode()
    {
        // The seed 53428908 plus the key's hash is then twice multiplied by -1521134295 and given
        // the next field's hash. With all three hashes 0, the result is 53428908 * -1521134295 *
        // -1521134295 in wrapped 32-bit arithmetic.
        int result = 53428908;
        result = result +
                 EqualityComparer<T0>.Default.GetHashCode(_serviceKey);
        result = result * -1521134295 + 
                 EqualityComparer<T1>.Default.GetHashCode(_serviceName);
        return result * -1521134295 + 
               EqualityComparer<T2>.Default.GetHashCode(_waitSeconds);
    }

    [DebuggerHidden]
    public override string ToString()
    {
        // Null fields print as empty text.
        return string.Format((IFormatProvider)null, StringDecoder.dc(2053873474),
            _serviceKey != null ? _serviceKey.ToString() : null,
            _serviceName != null ? _serviceName.ToString() : null,
            _waitSeconds != null ? _waitSeconds.ToString() : null);
    }
}
