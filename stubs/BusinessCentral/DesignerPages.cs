// Stands in for the OData pages of Business Central that the report designer (002) reads: tables and
// fields ("Fields"), report objects ("AlObjects"), custom layouts ("Layouts"), extensions
// ("Extensions", "ExtensionApps") and the designer's API version ("ApiSetups"), holding the records
// a test puts in. A POST adds a record to its page.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BusinessCentral
{
    public partial class PrintQueueServer
    {
        /// <summary>The records of each designer page, by the page's name.</summary>
        public Dictionary<string, List<object>> DesignerPages { get; } = new Dictionary<string, List<object>>();

        public string DesignerUrl
        {
            get { return "http://127.0.0.1:" + Port + "/ODataV4/Company('CRONUS')"; }
        }

        /// <summary>The reply for a designer page, or null for a path that names none.</summary>
        Tuple<int, string> DesignerPage(string httpMethod, string path, string body)
        {
            List<object> records;
            lock (DesignerPages)
            {
                if (!DesignerPages.TryGetValue(path.Substring(path.LastIndexOf('/') + 1), out records))
                    return null;
                if (httpMethod == "POST")
                {
                    records.Add(JObject.Parse(body));
                    return Tuple.Create(201, body);
                }
                return Tuple.Create(200, JsonConvert.SerializeObject(new { value = records }));
            }
        }
    }
}
