using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Security.Permissions;


namespace SolroNor.CommandLine
{
    /// <summary>
    /// A dictionary containing the output of the command line parser
    /// </summary>
    [Serializable]
    public class CommandLineDictionary : Dictionary<string, string>
    {
        /// <summary>
        /// Deserialization constructor
        /// </summary>
        /// <param name="info">Serialization information</param>
        /// <param name="context">Streaming context</param>
        protected CommandLineDictionary(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }

        /// <summary>
        /// Basic constructor
        /// </summary>
        public CommandLineDictionary()
            : base()
        {
        }
    }
}
