using System;
using System.Text;

namespace DirectPrintUtils
{
    /// <summary>
    /// The switches of the direct print service (upper case, as callers compare them upper-cased)
    /// and the reading of switch values.
    /// </summary>
    public static class CommandLine
    {
        public const string Console = "/VISIBLE";
        public const string Run = "/RUN";
        public const string Start = "/START";
        public const string NoShutdown = "/IDE";
        public const string InstallService = "/INSTALL";
        public const string InstallMonitoringService = "/REGISTEREVENTS";
        public const string UninstallService = "/UNINSTALL";
        public const string ParentProcessId = "/PARENT";
        public const string ServiceStartMode = "/STARTMODE";
        public const string DelayedAutoStart = "/DELAYEDAUTOSTART";
        public const string ConfigPath = "/CONFIG";

        /// <summary>
        /// The value after the switch at i; i is moved onto the value. A missing value throws.
        /// </summary>
        public static string GetParameter(string[] args, ref int i)
        {
            if (i + 1 >= args.Length)
                throw new ArgumentException("The switch " + args[i] + " needs a value.", args[i]);
            return args[++i];
        }

        public static string GetParameter(string[] args, ref int i, string defaultValue)
        {
            return i + 1 < args.Length ? args[++i] : defaultValue;
        }

        public static int GetParameter(string[] args, ref int i, int defaultValue)
        {
            int value;
            var text = GetParameter(args, ref i, (string)null);
            if (text == null)
                return defaultValue;
            if (!int.TryParse(text, out value))
                throw new ArgumentException("The switch " + args[i - 1] + " needs a number.");
            return value;
        }

        public static bool GetParameter(string[] args, ref int i, bool defaultValue)
        {
            bool value;
            var text = GetParameter(args, ref i, (string)null);
            if (text == null)
                return defaultValue;
            if (!bool.TryParse(text, out value))
                throw new ArgumentException("The switch " + args[i - 1] + " needs true or false.");
            return value;
        }

        /// <summary>
        /// Quotes an argument so that the receiving program reads it back unchanged (Windows
        /// command-line rules: backslashes are literal unless they precede a quote). With force
        /// the argument is quoted even when it needs no quotes.
        /// </summary>
        public static string EncodeParameterArgument(string argument, bool force)
        {
            if (!force && argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
                return argument;

            var quoted = new StringBuilder("\"");
            for (var i = 0; ; i++)
            {
                var backslashes = 0;
                while (i < argument.Length && argument[i] == '\\')
                {
                    i++;
                    backslashes++;
                }
                if (i == argument.Length)
                {
                    quoted.Append('\\', backslashes * 2);
                    break;
                }
                if (argument[i] == '"')
                    quoted.Append('\\', backslashes * 2 + 1);
                else
                    quoted.Append('\\', backslashes);
                quoted.Append(argument[i]);
            }
            return quoted.Append('"').ToString();
        }
    }
}
