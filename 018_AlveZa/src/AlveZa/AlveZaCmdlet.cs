using System.Management.Automation;  // For CmdletAttribute, PSCmdlet, and ErrorRecord.
using System; // For Exception.

namespace AlveZa
{
    /// <summary>
    /// Base Cmdlet  
    /// </summary>
    public class AlveZaCmdlet : PSCmdlet
    {
        protected void MainTranslate(string[] args)
        {
            try
            {
                Translate.Run(args);
            }
            catch (Exception e)
            {
                // Any exception, whatever its cause, is reported as a non-terminating
                // InvalidArgument error, so the cmdlet continues with later records.
                WriteError(new ErrorRecord(e, "AlveZaETL", ErrorCategory.InvalidArgument, this));
            }
        }
    }
}
