// Stands in for Business Central's direct print queue: the "PrintJob_" OData V4 web service that
// the direct print handler (005) calls. A real HTTP server on 127.0.0.1 with a job queue that a
// test (or the command line) fills, keeping each job's finished status and the published printers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BusinessCentral
{
    public partial class PrintQueueServer : IDisposable
    {
        public class Job
        {
            public long Id { get; set; }
            public string ServiceName { get; set; }
            public string ReportId { get; set; }
            public string DocumentName { get; set; }
            public string LocalPrinterName { get; set; }
            public string Company { get; set; }
            public string Owner { get; set; }
            public bool LicenseValid { get; set; }
            public string LicenseMessage { get; set; }
            public string ContentType { get; set; }
            public string Settings { get; set; }
            public byte[] Document { get; set; }

            /// <summary>Set when the handler took the job.</summary>
            public bool Sent { get; set; }
            /// <summary>The status the handler reported at the end (Finished, Error), or null.</summary>
            public string Status { get; set; }
            public string Message { get; set; }
            public byte[] Result { get; set; }
        }

        readonly HttpListener _Listener = new HttpListener();
        readonly List<Job> _Jobs = new List<Job>();
        long _LastId;

        public int Port { get; }
        public string SecurityKey { get; set; }
        public int ApiVersion { get; set; } = 6;
        /// <summary>Bytes of a document per reply; 0 sends the whole document at once.</summary>
        public int MaxResponseSize { get; set; }
        /// <summary>The printer list the handler published last (UpdateClients), as JSON.</summary>
        public string Printers { get; private set; }
        public TextWriter Log { get; set; }

        public string ODataV4Url
        {
            get { return "http://127.0.0.1:" + Port + "/ODataV4/PrintJob_"; }
        }

        /// <summary>Port 0 takes a free port.</summary>
        public PrintQueueServer(int port, string securityKey)
        {
            if (port == 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            SecurityKey = securityKey;
            _Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _Listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public Job Enqueue(Job job)
        {
            lock (_Jobs)
            {
                job.Id = ++_LastId;
                _Jobs.Add(job);
            }
            return job;
        }

        public Job WaitForStatus(long id, TimeSpan timeout)
        {
            return WaitFor(() => _Jobs.FirstOrDefault(j => j.Id == id && j.Status != null), timeout);
        }

        public string WaitForPrinters(TimeSpan timeout)
        {
            return WaitFor(() => Printers, timeout);
        }

        T WaitFor<T>(Func<T> get, TimeSpan timeout) where T : class
        {
            var end = DateTime.Now + timeout;
            lock (_Jobs)
            {
                T value;
                while ((value = get()) == null && DateTime.Now < end)
                    Monitor.Wait(_Jobs, end - DateTime.Now);
                return value;
            }
        }

        public void Dispose()
        {
            _Listener.Close();
        }

        void Listen()
        {
            while (_Listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _Listener.GetContext();
                }
                catch
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        void Answer(HttpListenerContext context)
        {
            var response = context.Response;
            try
            {
                var path = context.Request.Url.AbsolutePath;
                var method = path.Substring(path.IndexOf("PrintJob_", StringComparison.Ordinal) + "PrintJob_".Length).Trim('/');
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = reader.ReadToEnd();
                Log?.WriteLine("{0} {1} {2}", context.Request.HttpMethod, method, body.Length > 200 ? body.Substring(0, 200) + "..." : body);

                int status;
                var reply = DesignerPage(context.Request.HttpMethod, path, body) ?? (context.Request.HttpMethod == "GET" ? Tuple.Create(200, "{}") : Call(method, string.IsNullOrEmpty(body) ? new JObject() : JObject.Parse(body)));
                status = reply.Item1;
                response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(reply.Item2 ?? string.Empty);
                response.ContentType = "application/json";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex)
            {
                Log?.WriteLine(ex);
                response.StatusCode = 500;
            }
            finally
            {
                response.Close();
            }
        }

        Tuple<int, string> Call(string method, JObject request)
        {
            switch (method)
            {
                case "":
                    return Tuple.Create(405, (string)null);
                case "GetRelease7":
                    return Tuple.Create(200, JsonConvert.SerializeObject(new { value = ApiVersion }));
            }

            if ((string)Get(request, "SecurityKey") != SecurityKey)
                return Result(1, "The security key is not valid for this print queue.", null);

            switch (method)
            {
                case "GetMe5":
                    return Result(0, null, JsonConvert.SerializeObject(new { CloudPrinterName = string.Empty, UserName = (string)Get(request, "ServiceName") }));
                case "UpdateClients":
                    lock (_Jobs)
                    {
                        Printers = (string)Get(request, "Settings");
                        Monitor.PulseAll(_Jobs);
                    }
                    return Result(0, null, "OK");
                case "GetMe3":
                    return Result(0, null, NextJob((string)Get(request, "ServiceName")));
                case "GetNextMe2":
                    {
                        var job = Find((long)Get(request, "Id"));
                        return Result(0, null, JsonConvert.SerializeObject(new { Document = Convert.ToBase64String(Chunk(job.Document, (int)(long)Get(request, "StartPosition") - 1)) }));
                    }
                case "FinishedMe3":
                    Finished(request);
                    return Result(0, null, "OK");
                default:
                    return Tuple.Create(404, JsonConvert.SerializeObject(new { error = new { code = "BadRequest_NotFound", message = "No method " + method } }));
            }
        }

        string NextJob(string serviceName)
        {
            Job job;
            lock (_Jobs)
            {
                job = _Jobs.FirstOrDefault(j => !j.Sent && j.ServiceName == serviceName);
                if (job == null)
                    return "{}";
                job.Sent = true;
            }
            return JsonConvert.SerializeObject(new
            {
                job.Id,
                CloudPrinterName = string.Empty,
                job.ReportId,
                job.DocumentName,
                job.LocalPrinterName,
                job.Company,
                job.Owner,
                job.LicenseValid,
                job.LicenseMessage,
                Document = Convert.ToBase64String(Chunk(job.Document, 0)),
                job.ContentType,
                Settings = Convert.ToBase64String(Encoding.UTF8.GetBytes(job.Settings ?? string.Empty)),
                DocumentSize = job.Document.Length,
                MaxResponseSize
            });
        }

        /// <summary>
        /// The result document comes in chunks; only the last one carries the final status.
        /// </summary>
        void Finished(JObject request)
        {
            var job = Find((long)Get(request, "Id"));
            lock (_Jobs)
            {
                var document = (string)Get(request, "Document");
                if (document != null)
                {
                    var chunk = Convert.FromBase64String(document);
                    var start = (int)(long)Get(request, "StartPosition");
                    var result = new byte[Math.Max(start + chunk.Length, job.Result == null ? 0 : job.Result.Length)];
                    if (job.Result != null)
                        Array.Copy(job.Result, result, job.Result.Length);
                    Array.Copy(chunk, 0, result, start, chunk.Length);
                    job.Result = result;
                }
                var status = (string)Get(request, "Status");
                if (status != "NotImplemented")
                {
                    job.Message = (string)Get(request, "Message");
                    job.Status = status;
                    Monitor.PulseAll(_Jobs);
                }
            }
        }

        Job Find(long id)
        {
            lock (_Jobs)
            {
                var job = _Jobs.FirstOrDefault(j => j.Id == id);
                if (job == null)
                    throw new Exception("No job " + id);
                return job;
            }
        }

        byte[] Chunk(byte[] document, int start)
        {
            var length = MaxResponseSize > 0 ? Math.Min(MaxResponseSize, document.Length - start) : document.Length - start;
            var chunk = new byte[length];
            Array.Copy(document, start, chunk, 0, length);
            return chunk;
        }

        /// <summary>The handler names the parameters in camel case.</summary>
        static JToken Get(JObject request, string name)
        {
            return request.GetValue(name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The reply envelope: an OData value holding the API result as a JSON string.</summary>
        static Tuple<int, string> Result(int errorCode, string message, string result)
        {
            var apiResult = JsonConvert.SerializeObject(new { ErrorCode = errorCode, Message = message, Result = result });
            return Tuple.Create(200, JsonConvert.SerializeObject(new Dictionary<string, object> { { "@odata.context", "$metadata#Edm.String" }, { "value", apiResult } }));
        }
    }
}
