using System;
using System.IO;

namespace AlCompiler
{
    /// <summary>A report object in an extension of its own: the extension, the report and the app built for it.</summary>
    public class Report : AlveZa.Extension
    {
        public Report(int id, string name, string appName, Guid appId, Version version)
            : base(appName, appId, "AlveZa", version.ToString())
        {
            Id = id;
            Name = name;
        }

        /// <summary>The same extension with another app file.</summary>
        public Report(int id, string name, Report extension, byte[] app)
            : this(id, name, extension.AppName, extension.AppId, extension.Version)
        {
            Publisher = extension.Publisher;
            App = app;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public new Version Version
        {
            get { return Version.Parse(base.Version); }
            set { base.Version = value.ToString(); }
        }

        /// <summary>The app file last built or read.</summary>
        public byte[] App { get; set; }

        /// <summary>The unpacked app the extension was read from.</summary>
        public object ZippedExtension { get; set; }
    }

    /// <summary>
    /// App files: a 40-byte header ("NAVX", the header's length, the format version, the package
    /// id, the length of the rest, "NAVX" again) before the zip of the extension.
    /// </summary>
    public static class GenerateApp
    {
        public static byte[] ConvertZipToApp(byte[] zip, Guid packageId, string version, bool showMyCode)
        {
            return ConvertZipToApp(zip, packageId, System.Version.Parse(version), showMyCode);
        }

        public static byte[] ConvertZipToApp(byte[] zip, Guid packageId, Version version, bool showMyCode)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream))
            {
                writer.Write(new[] { (byte)'N', (byte)'A', (byte)'V', (byte)'X' });
                writer.Write(40);
                writer.Write(2);
                writer.Write(packageId.ToByteArray());
                writer.Write((long)zip.Length);
                writer.Write(new[] { (byte)'N', (byte)'A', (byte)'V', (byte)'X' });
                writer.Write(zip);
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>The zip of an app file; a zip stays as it is.</summary>
        public static byte[] GetZip(byte[] app)
        {
            if (app.Length < 8 || app[0] != 'N' || app[1] != 'A' || app[2] != 'V' || app[3] != 'X')
                return app;
            int headerLength = BitConverter.ToInt32(app, 4);
            var zip = new byte[app.Length - headerLength];
            Array.Copy(app, headerLength, zip, 0, zip.Length);
            return zip;
        }
    }
}
