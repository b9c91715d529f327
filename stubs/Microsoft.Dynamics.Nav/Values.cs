// Stand-in for the ERP server runtime's value types (Microsoft.Dynamics.Nav.Runtime / .Types): typed values
// that wrap a .NET value, as the engine reads and writes record fields with them.
using System;
using System.Globalization;
using Microsoft.Dynamics.Nav.Types;

namespace Microsoft.Dynamics.Nav.Types
{
    public enum NavType
    {
        None, Text, Code, Integer, BigInteger, Decimal, Boolean, Option, Date, Time, DateTime, DateFormula,
        Duration, Guid, RecordId, Blob, Media, MediaSet, Record, Dialog, DotNet
    }

    /// <summary>The value kinds under the name some callers use for them.</summary>
    public static class NavTypeKind
    {
        public const NavType Option = NavType.Option;
        public const NavType Text = NavType.Text;
        public const NavType Code = NavType.Code;
        public const NavType Integer = NavType.Integer;
        public const NavType Decimal = NavType.Decimal;
        public const NavType Date = NavType.Date;
        public const NavType Time = NavType.Time;
    }

    /// <summary>What a record call does when it finds nothing: throw, or return false.</summary>
    public enum DataError
    {
        ThrowError,
        TrapError,
        ReturnError
    }
}

namespace Microsoft.Dynamics.Nav.Runtime
{
    public abstract class NavValue : IComparable
    {
        public abstract NavType NavType { get; }

        /// <summary>The plain .NET value.</summary>
        public abstract object ClientObject { get; }

        public virtual int ToInt32() => Convert.ToInt32(ClientObject, CultureInfo.InvariantCulture);

        /// <summary>The value's bytes: a BLOB's content, text as UTF-8.</summary>
        public virtual byte[] GetBytes() => ClientObject as byte[] ?? System.Text.Encoding.UTF8.GetBytes(ToString());

        public virtual decimal ToDecimal() => Convert.ToDecimal(ClientObject, CultureInfo.InvariantCulture);

        public override string ToString() => Convert.ToString(ClientObject, CultureInfo.CurrentCulture);

        public int CompareTo(object other)
        {
            var o = other is NavValue v ? v.ClientObject : other;
            var a = ClientObject;
            if (a == null || o == null)
                return (a == null ? 0 : 1) - (o == null ? 0 : 1);
            if (a is string sa)
                return string.Compare(sa, Convert.ToString(o, CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase);
            if (a is IComparable c && a.GetType() == o.GetType())
                return c.CompareTo(o);
            return Convert.ToDecimal(a, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(o, CultureInfo.InvariantCulture));
        }

        public override bool Equals(object obj) => obj is NavValue && CompareTo(obj) == 0;

        public override int GetHashCode() => (ClientObject is string s ? s.ToUpperInvariant() : ClientObject)?.GetHashCode() ?? 0;

        /// <summary>The value of the field's type made from a .NET value (or text).</summary>
        public static NavValue CreateNavValueFromObject(NCLMetaField field, object value) => Create(field.FieldNavType, value, field.FieldLength);

        internal static NavValue Create(NavType type, object value, int length = 250)
        {
            if (value is NavValue navValue)
                value = navValue.ClientObject;
            var ci = CultureInfo.InvariantCulture;
            switch (type)
            {
                case NavType.Code: return new NavCode(length, Convert.ToString(value, ci));
                case NavType.Integer: return NavInteger.Create(value == null || value as string == "" ? 0 : Convert.ToInt32(value, ci));
                case NavType.BigInteger: return new NavBigInteger(value == null ? 0 : Convert.ToInt64(value, ci));
                case NavType.Decimal: return new NavDecimal(value == null ? 0 : Convert.ToDecimal(value, ci));
                case NavType.Boolean: return new NavBoolean(value != null && Convert.ToBoolean(value, ci));
                case NavType.Option: return new NavOption(value == null ? 0 : Convert.ToInt32(value, ci));
                case NavType.Date: return NavDate.CreateDate(value == null ? DateTime.MinValue : Convert.ToDateTime(value, ci), false);
                case NavType.Time: return NavTime.CreateTime(value == null ? DateTime.MinValue : Convert.ToDateTime(value, ci));
                case NavType.DateTime: return new NavDateTime(value == null ? DateTime.MinValue : Convert.ToDateTime(value, ci));
                case NavType.Blob:
                case NavType.Media: return new NavBlob(value as byte[] ?? new byte[0]);
                case NavType.Guid: return new NavGuid(value is Guid g ? g : value == null ? Guid.Empty : Guid.Parse(value.ToString()));
                default: return NavText.Create(Convert.ToString(value, ci));
            }
        }
    }

    public class NavText : NavValue
    {
        private readonly string value;
        protected NavText(string value) { this.value = value ?? string.Empty; }
        public static NavText Empty { get; } = new NavText(string.Empty);
        public static NavText Create(string value) => new NavText(value);
        public override NavType NavType => NavType.Text;
        public override object ClientObject => value;
        public static explicit operator string(NavText text) => text?.value;
    }

    /// <summary>Text kept in upper case and cut to its length.</summary>
    public class NavCode : NavValue
    {
        private readonly string value;

        public NavCode(int maxLength, string value)
        {
            var v = (value ?? string.Empty).Trim().ToUpperInvariant();
            this.value = maxLength > 0 && v.Length > maxLength ? v.Substring(0, maxLength) : v;
        }

        public override NavType NavType => NavType.Code;
        public override object ClientObject => value;
        public static explicit operator string(NavCode code) => code?.value;
    }

    public class NavInteger : NavValue
    {
        private readonly int value;
        private NavInteger(int value) { this.value = value; }
        public static NavInteger Create(int value) => new NavInteger(value);
        public override NavType NavType => NavType.Integer;
        public override object ClientObject => value;
        public static explicit operator int(NavInteger value) => value.value;
    }

    public class NavBigInteger : NavValue
    {
        private readonly long value;
        public NavBigInteger(long value) { this.value = value; }
        public override NavType NavType => NavType.BigInteger;
        public override object ClientObject => value;
    }

    public class NavDecimal : NavValue
    {
        private readonly decimal value;
        public NavDecimal(decimal value) { this.value = value; }
        public override NavType NavType => NavType.Decimal;
        public override object ClientObject => value;
        public static explicit operator decimal(NavDecimal value) => value.value;
    }

    public class NavBoolean : NavValue
    {
        private readonly bool value;
        public NavBoolean(bool value) { this.value = value; }
        public override NavType NavType => NavType.Boolean;
        public override object ClientObject => value;
        public static explicit operator bool(NavBoolean value) => value.value;
    }

    public class NavOption : NavValue
    {
        public NavOption(int value) { Value = value; }
        public int Value { get; }
        public override NavType NavType => NavType.Option;
        public override object ClientObject => Value;
        public override int ToInt32() => Value;
    }

    public class NavDate : NavValue
    {
        private readonly DateTime value;
        private readonly bool closing;
        private NavDate(DateTime value, bool closing) { this.value = value.Date; this.closing = closing; }
        public static NavDate CreateDate(DateTime value, bool closing) => new NavDate(value, closing);
        public override NavType NavType => NavType.Date;
        public override object ClientObject => value;
        public override string ToString() => value == DateTime.MinValue ? string.Empty : (closing ? "C" : "") + value.ToShortDateString();
    }

    public class NavTime : NavValue
    {
        private readonly DateTime value;
        private NavTime(DateTime value) { this.value = value; }
        public static NavTime CreateTime(DateTime value) => new NavTime(value);
        public override NavType NavType => NavType.Time;
        public override object ClientObject => value;
        public override string ToString() => value == DateTime.MinValue ? string.Empty : value.ToLongTimeString();
    }

    public class NavDateTime : NavValue
    {
        private readonly DateTime value;
        public NavDateTime(DateTime value) { this.value = value; }
        public override NavType NavType => NavType.DateTime;
        public override object ClientObject => value;
    }

    public class NavBlob : NavValue
    {
        private readonly byte[] value;
        public NavBlob(byte[] value) { this.value = value ?? new byte[0]; }
        public override NavType NavType => NavType.Blob;
        public override object ClientObject => value;
        public override string ToString() => string.Empty;
    }

    /// <summary>The decimal kind the ERP computes amounts in (18 significant digits).</summary>
    public struct Decimal18
    {
        public static decimal ToDecimal(decimal value) => Math.Round(value, 18 - Math.Min(18, (int)Math.Floor(Math.Log10((double)Math.Max(1m, Math.Abs(value)))) + 1));
    }

    public class NavGuid : NavValue
    {
        private readonly Guid value;
        public NavGuid(Guid value) { this.value = value; }
        public override NavType NavType => NavType.Guid;
        public override object ClientObject => value;
        public override string ToString() => value.ToString("B").ToUpperInvariant();
    }

    /// <summary>A record's identity: table name and primary key values.</summary>
    public class NavRecordId : NavValue
    {
        internal NavRecordId(string text) { Text = text; }
        internal string Text { get; }
        public override NavType NavType => NavType.RecordId;
        public override object ClientObject => Text;
        public override string ToString() => Text;
    }

    /// <summary>A value with parts (records, reports, codeunits) that can be cleared.</summary>
    public abstract class NavComplexValue : NavValue
    {
        public virtual void Clear() { }
        public override object ClientObject => this;
        public override string ToString() => GetType().Name;
    }
}
