/*
 * Stores a client id, secret and expiry in Id.dat under the service configuration directory, and
 * reads them back. Save turns the object into JSON, XORs each byte and Base64-encodes it. Load
 * reverses those steps with the same path and the same byte mask.
 */
using System.IO;
using System.Text;
using System;
using DirectPrint;
using Newtonsoft.Json;

public sealed class AccessToken
{
    public string ClientId { get; set; }

    public string ClientSecret { get; set; }

    public DateTime Expires { get; set; }

    public void Save()
    {
        var objString = JsonConvert.SerializeObject(this);
        File.WriteAllText(FindSecretFile().FullName, Encrypt(objString));
    }
    public static AccessToken Load()
    {
        var file = FindSecretFile();
        // Load throws when the file is missing; it never returns null for that case.
        if (!file.Exists)
        {
            throw new Exception("Couldn't locate " + file.FullName + StringDecoder.dc(2053867894));
        }
        string objString = File.ReadAllText(file.FullName);
        return JsonConvert.DeserializeObject<AccessToken>(Decrypt(objString));
    }

    private static FileInfo FindSecretFile()
    {
        return new FileInfo(Path.Combine(ServiceConfig.ConfigurationDirectory.FullName, "Id.dat"));
    }

    private static string Encrypt(string strToEnc)
    {
        // Encoding.Unicode gives two bytes per character, and each byte is XORed with 0x6F. For
        // example, 0x41 becomes 0x2E, and XORing 0x2E again gives back 0x41, so Decrypt uses the
        // same loop.
        var bytesToBeEncrypted = Encoding.Unicode.GetBytes(strToEnc);
        for (int i = 0; i < bytesToBeEncrypted.Length; i++)
            bytesToBeEncrypted[i] = (byte)(bytesToBeEncrypted[i] ^ 0x6F);
        return Convert.ToBase64String(bytesToBeEncrypted);
    }
    private static string Decrypt(string strEnc)
    {
        // Text that is not valid Base64 makes this throw a FormatException.
        var bytesToBeEncrypted = Convert.FromBase64String(strEnc);
        for (int i = 0; i < bytesToBeEncrypted.Length; i++)
            bytesToBeEncrypted[i] = (byte)(bytesToBeEncrypted[i] ^ 0x6F);
        return Encoding.Unicode.GetString(bytesToBeEncrypted);
    }
}
