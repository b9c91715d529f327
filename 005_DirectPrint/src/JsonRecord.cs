/*
 * Immutable three-value record that pairs a service key and a service name with a JSON value. It
 * is compared and hashed field by field, so equal contents give equal instances and equal hashes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

internal sealed class JsonRecord<T0, T1, T2>
{
    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T0 _serviceKey;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T1 _serviceName;

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private readonly T2 _json;

    [DebuggerHidden]
    public JsonRecord(T0 serviceKey, T1 serviceName, T2 json)
    {
        _serviceKey = serviceKey;
        _serviceName = serviceName;
        _json = json;
    }

    public T0 serviceKey
    {
        get { return _serviceKey; }
    }

    public T1 serviceName
    {
        get { return _serviceName; }
    }

    public T2 json
    {
        get { return _json; }
    }

    [DebuggerHidden]
    public override bool Equals(object obj)
    {
        var other = 
            obj as JsonRecord<T0, T1, T2>;
        // Equal when both references match. Otherwise the other object must be the same closed
        // generic type with all three fields equal under EqualityComparer.Default; null and other
        // types compare unequal.
        return (object)this == (object)other || 
               (other != null &&
                EqualityComparer<T0>.Default.Equals(_serviceKey, other._serviceKey) &&
                EqualityComparer<T1>.Default.Equals(_serviceName, other._serviceName) &&
                EqualityComparer<T2>.Default.Equals(_json, other._json));
    }

    [DebuggerHidden]
    public override int GetHashCode()
    {
        // With field hashes h0, h1 and h2, the result is ((63060010 + h0) * -1521134295 + h1) *
        // -1521134295 + h2, wrapping on overflow. A null field hashes to 0.
        int result = 63060010;
        result = result +
                 EqualityComparer<T0>.Default.GetHashCode(_serviceKey);
        result = result * -1521134295 + 
                 EqualityComparer<T1>.Default.GetHashCode(_serviceName);
        return result * -1521134295 + 
               EqualityComparer<T2>.Default.GetHashCode(_json);
    }

    [DebuggerHidden]
    public override string ToString()
    {
        // Null fields are formatted as empty text rather than throwing.
        return string.Format((IFormatProvider)null, StringDecoder.dc(2053872964),
            _serviceKey != null ? _serviceKey.ToString() : null,
            _serviceName != null ? _serviceName.ToString() : null,
            _json != null ? _json.ToString() : null);
    }
}
