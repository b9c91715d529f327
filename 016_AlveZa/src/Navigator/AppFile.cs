using System.IO;
using System.IO.Compression;

namespace AlveZa
{
    /// <summary>Reads extension (.app) files.</summary>
    public static class AppFile
    {
        /// <summary>The symbols (SymbolReference.json) of an app file.</summary>
        public static string Decode(string fileName)
        {
            using (var zip = new ZipArchive(new MemoryStream(AlCompiler.GenerateApp.GetZip(File.ReadAllBytes(fileName)))))
            using (var reader = new StreamReader(zip.GetEntry("SymbolReference.json").Open()))
                return reader.ReadToEnd().TrimStart('\uFEFF');
        }
    }
}
