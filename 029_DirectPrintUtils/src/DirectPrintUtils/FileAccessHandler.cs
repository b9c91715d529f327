using System;
using System.IO;
using System.Linq;
using System.Text;
using DirectPrint;
using Newtonsoft.Json;

namespace DirectPrintUtils
{
    /// <summary>
    /// File access jobs: Business Central reads, writes, lists or deletes files in the folders the
    /// local handler configuration shares under an alias. The job document is a JSON request
    /// {Action, Path: "alias/relative path", Data (base64)}; nothing outside a shared folder is
    /// reached.
    /// </summary>
    public static class FileAccessHandler
    {
        public class Request
        {
            public string Action { get; set; }
            public string Path { get; set; }
            public byte[] Data { get; set; }
        }

        public static void HandlePackage(PrintJob job, EnvironmentHandlerConfig config, out byte[] result, out string message)
        {
            var request = JsonConvert.DeserializeObject<Request>(Encoding.UTF8.GetString(job.Document));
            var parts = (request.Path ?? string.Empty).Replace('\\', '/').Split(new[] { '/' }, 2);
            var share = config.FileShares?.FirstOrDefault(s => string.Equals(s.Alias, parts[0], StringComparison.OrdinalIgnoreCase));
            if (share == null)
                throw new Exception("No file share has the alias '" + parts[0] + "'.");

            var root = Path.GetFullPath(Environment.ExpandEnvironmentVariables(share.Path)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(Path.Combine(root, parts.Length > 1 ? parts[1].Replace('/', Path.DirectorySeparatorChar) : string.Empty));
            if (!(path + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new Exception("The path '" + request.Path + "' is outside the file share '" + share.Alias + "'.");

            result = null;
            switch ((request.Action ?? string.Empty).ToUpperInvariant())
            {
                case "READ":
                    result = File.ReadAllBytes(path);
                    break;
                case "WRITE":
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, request.Data ?? new byte[0]);
                    break;
                case "DELETE":
                    File.Delete(path);
                    break;
                case "LIST":
                    var names = new DirectoryInfo(path).GetFileSystemInfos().Select(f => f.Name).OrderBy(n => n).ToList();
                    result = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(names));
                    break;
                default:
                    throw new Exception("Unknown file access action '" + request.Action + "'.");
            }
            message = request.Action + " " + request.Path;
        }
    }
}
