using System;
using System.Globalization;

namespace SolroNor.CommandLine
{
    /// <summary>
    /// Command line parser, returning a dictionary. Note that the keys are the commands/flags, while the (possibly empty) values are the parameters to the flags.
    /// </summary>
    public static class Parser
    {
        /// <summary>
        /// Parse command line arguments
        /// </summary>
        /// <param name="args">Arguments from Main() function</param>
        /// <param name="caseSensitive">Whether the commands are case sensitive</param>
        /// <returns>Command line dictionary</returns>
        public static CommandLineDictionary Parse(string[] args, bool caseSensitive)
        {
            CommandLineDictionary result = new CommandLineDictionary();

            foreach (string arg in args) // foreach arg in arguments
            {
                string item;
                string parameter;

                // Only the first '=' splits, so "/out=a=b" yields key "/out" and value "a=b". An
                // argument starting with '=' yields an empty key.
                int separator = arg.IndexOf("=", StringComparison.Ordinal); // divide at the first '=' char

                // first part is command, the rest is the parameter.
                item = arg;
                parameter = "";
                if (separator != -1)
                {
                    item = arg.Substring(0, separator);
                    // A trailing '=' as in "/v=" leaves the value empty, the same as "/v" with no
                    // '='.
                    if (arg.Length > separator + 1)
                        parameter = arg.Substring(separator + 1, arg.Length - separator - 1);
                }

                // Lower-casing uses the current culture, so whether two spellings collide can vary
                // with the machine's culture.
                if (!caseSensitive) // if not case sensitive, lower letters
                    item = item.ToLower(CultureInfo.CurrentCulture);

                // Checked after case folding, so "/V" and "/v" count as duplicates when not case
                // sensitive.
                if (result.ContainsKey(item))
                    throw new ArgumentException(String.Format("The command line argument '{0}' was used multiple times. Please make sure that it is only specified once.", item));

                result.Add(item, parameter); // add command to dictionary
            }

            return result;
        }
    }
}
