using Jint;
using Newtonsoft.Json;
using System;
using System.Text;
using Encoding = System.Text.Encoding;
using System.Collections.Generic;
using static AlveZa.Report;
using Dynamic = System.Dynamic;

internal sealed partial class SpreadsheetExporter
{
    public sealed partial class JsonDocument
    {
        /// <summary>
        /// The Root entries are plain dictionaries and lists of objects, which the casts in
        /// ReadDocument and AddTableInfo rely on.
        /// </summary>
        private Newtonsoft.Json.JsonReader jsonReader;
        public Dictionary<string, Object> Root;
    }
}
