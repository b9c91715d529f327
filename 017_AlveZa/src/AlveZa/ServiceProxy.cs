/*
 * Runs BcReport on a JSON data set and writes the output to the given stream. When settings
 * contains "debugonerror" (case-insensitive), the JSON is saved to a temp file up front. On any
 * failure it is saved there anyway, and a new exception naming that path is thrown.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace AlveZa
{
public class ServiceProxy
{	public void Run(string jsonDataSet, Stream stream, string settings)
	{	var file = Path.Combine(Path.GetTempPath(), DateTime.UtcNow.ToString("s").Replace(':', '_') + "_" + Guid.NewGuid().ToString("N") + ".json");
		if (settings.ToLower().Contains("debugonerror")) File.WriteAllText(file, jsonDataSet);
		try
		{   Report.UsesEmbededDll = true;
			JObject json;
			BcReport.Run(jsonDataSet, stream, string.Empty, Path.GetTempPath(), string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, out json, null, 0);
		}
		catch (Exception exc)
		{	File.WriteAllText(file, jsonDataSet);
			throw new Exception("Report Error: " + exc.Message + "\nThe JSON data is stored here: " + file + "\nPlease submit the JSON data to ALVEZA support for analysis.");
		}
	}
}
}
