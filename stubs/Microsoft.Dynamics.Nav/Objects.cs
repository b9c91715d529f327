// Stand-in for the ERP server runtime's application objects, triggers and helpers (Microsoft.Dynamics.Nav.Runtime):
// reports, codeunits, data items with their triggers, by-reference arguments, and the helpers the engine calls.
using System;
using System.Globalization;
using System.Reflection;
using Microsoft.Dynamics.Nav.Types;

namespace Microsoft.Dynamics.Nav.Runtime
{
    public abstract class NavApplicationObjectBase : NavComplexValue
    {
        protected NavApplicationObjectBase(int objectNumber) { ObjectId = new NavObjectId(objectNumber); }
        public NavObjectId ObjectId { get; }
    }

    public class NavReport : NavApplicationObjectBase
    {
        public NavReport(int reportId) : base(reportId) { }
        public override NavType NavType => NavType.Record;
    }

    public class NavCodeunit : NavApplicationObjectBase
    {
        public NavCodeunit(int codeunitId) : base(codeunitId) { }
        public override NavType NavType => NavType.Record;
    }

    public class NavDialog : NavComplexValue
    {
        public override NavType NavType => NavType.Dialog;
    }

    public class NavDotNet : NavComplexValue
    {
        public NavDotNet(object value) { Value = value; }
        public object Value { get; }
        public override NavType NavType => NavType.DotNet;
        public override object ClientObject => Value;
    }

    public class NavUser
    {
        public NavUser(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public Guid Id { get; }
        public string Name { get; }
    }

    public delegate void NavTrigger();

    /// <summary>A report data item: its record and the triggers the report runs around it.</summary>
    public class DataItem
    {
        public DataItem(Types.Metadata.MetaDataItem metaDataItem, NavRecord record)
        {
            MetaDataItem = metaDataItem;
            Record = record;
        }

        public Types.Metadata.MetaDataItem MetaDataItem { get; set; }
        public NavRecord Record { get; }
        public NavTrigger OnPreDataItem { get; set; }
        public NavTrigger OnAfterGetRecord { get; set; }
        public NavTrigger OnPostDataItem { get; set; }

        private bool broken;

        /// <summary>Runs the data item as the report does: pre trigger, each record within the filters, post trigger.</summary>
        public void Run()
        {
            broken = false;
            OnPreDataItem?.Invoke();
            if (!broken && Record.ALFindSet(DataError.TrapError))
                do
                    OnAfterGetRecord?.Invoke();
                while (!broken && Record.ALNext() != 0);
            OnPostDataItem?.Invoke();
        }

        /// <summary>Ends the record loop after the trigger that runs (CurrReport.BREAK).</summary>
        public void Break() => broken = true;

        public override string ToString() => MetaDataItem?.DataItemVarName ?? base.ToString();
    }

    /// <summary>A by-reference argument: the value lives wherever the getter and setter keep it.</summary>
    public abstract class ByRef<T>
    {
        public delegate T GetValue();
        public delegate void SetValue(T value);

        private GetValue getter;
        private SetValue setter;

        protected void SetGetterSetter(GetValue getValue, SetValue setValue)
        {
            getter = getValue;
            setter = setValue;
        }

        public T Value
        {
            get => getter();
            set => setter(value);
        }
    }

    public static class NavFormatEvaluateHelper
    {
        /// <summary>The value as text; format 9 is the standard XML format (invariant culture).</summary>
        public static string Format(NavValue value, int length, int format)
        {
            var culture = format == 9 ? CultureInfo.InvariantCulture : CultureInfo.CurrentCulture;
            var text = value?.ClientObject is IFormattable f ? f.ToString(null, culture) : value?.ToString() ?? string.Empty;
            return length > 0 && text.Length > length ? text.Substring(0, length) : text;
        }
    }
}

namespace Microsoft.Dynamics.Nav.Runtime
{
    /// <summary>File transfer to the session's client: here the client is this machine, and a download lands in its folder.</summary>
    public static class NavFile
    {
        public static string ClientFolder { get; set; } = System.IO.Path.GetTempPath();

        /// <summary>Writes the stream's content to the client under the file name and returns the client's path.</summary>
        public static string DownloadFromStream(System.IO.Stream stream, string fileName)
        {
            string path = System.IO.Path.Combine(ClientFolder, fileName);
            using (var file = System.IO.File.Create(path))
                stream.CopyTo(file);
            return path;
        }
    }
}

namespace Microsoft.Dynamics.Nav.Types
{
    public static class NavAutomationHelper
    {
        /// <summary>Makes an instance of the type from the named assembly (loaded if need be).</summary>
        public static object CreateDotNetObject(string assemblyName, string typeName, object[] args)
        {
            Assembly assembly = null;
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
                if (loaded.FullName == assemblyName || loaded.GetName().Name == new AssemblyName(assemblyName).Name)
                    assembly = loaded;
            assembly = assembly ?? Assembly.Load(assemblyName);
            var type = assembly.GetType(typeName, true);
            return Activator.CreateInstance(type, args);
        }
    }

}

namespace Microsoft.Dynamics.Nav.Types.Exceptions
{
    /// <summary>An error raised by application code.</summary>
    public class NavCSideException : Exception
    {
        public NavCSideException(string message) : base(message) { }
        public NavCSideException(string message, Exception inner) : base(message, inner) { }
    }
}
