using System;
using System.Text;

namespace AlveZa
{
    /// <summary>
    /// Flattens an exception chain into plain text for event log entries.
    /// </summary>
    public class ExceptionHelper
    {
        public static string ExtractMessage(Exception exception)
        {
            return ExtractMessage(exception, false);
        }

        /// <summary>
        /// Returns null for a null exception. It recurses into InnerException and each
        /// AggregateException child. Any failure while building the text returns a fallback string,
        /// so callers never get an exception from here.
        /// </summary>
        public static string ExtractMessage(Exception exception, bool includeStackTrace)
        {
            try
            {
                if (exception == null)
                    return null;

                var message = new StringBuilder();

                message.AppendLine(exception.Message);
                message.AppendLine();

                // The stack trace is added only when requested and when one exists.
                if (includeStackTrace && !string.IsNullOrEmpty(exception.StackTrace))
                {
                    message.AppendLine("STACK TRACE:");
                    message.AppendLine(exception.StackTrace);
                    message.AppendLine();
                }

                if (exception.InnerException != null)
                {
                    message.AppendLine(ExtractMessage(exception.InnerException, includeStackTrace));
                    message.AppendLine();
                }

                if (exception is AggregateException)  // this is probably an error from Task.Factory.StartNew and friends
                {
                    foreach (var innerException in (exception as AggregateException).InnerExceptions)
                    {
                        message.AppendLine(ExtractMessage(innerException, includeStackTrace));
                        message.AppendLine();
                    }
                }

                return message.ToString();
            }
            catch (Exception ex)
            {
                return "Unable to get message from exception. " + ex.Message;
            }
        }

        /// <summary>
        /// The first exception in the chain (itself, inner exceptions and AggregateException
        /// children) whose message contains messagePart, or null.
        /// </summary>
        public static Exception FindInnerException(Exception exception, string messagePart)
        {
            if (exception == null || exception.Message.Contains(messagePart))
                return exception;
            if (exception is AggregateException)
            {
                foreach (var innerException in (exception as AggregateException).InnerExceptions)
                {
                    var found = FindInnerException(innerException, messagePart);
                    if (found != null)
                        return found;
                }
            }
            return FindInnerException(exception.InnerException, messagePart);
        }

#if NETFRAMEWORK
        /// <summary>
        /// Shows the message in a message box, followed by the text of the exception that caused it.
        /// </summary>
        public static void ShowError(System.Windows.Forms.IWin32Window owner, string message, string caption, System.Windows.Forms.MessageBoxIcon icon, Exception innerException)
        {
            if (innerException != null)
                message += "\n\n" + ExtractMessage(innerException);
            System.Windows.Forms.MessageBox.Show(owner, message, caption, System.Windows.Forms.MessageBoxButtons.OK, icon);
        }
#endif
    }
}
