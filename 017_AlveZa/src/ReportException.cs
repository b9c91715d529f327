/*
 * Exception that carries a LoopAction and uses its string form as the message.
 */
using System;

sealed class ReportException : Exception
{
    internal LoopAction Error;

    internal ReportException(LoopAction message) : base(message.ToString())
    {
        this.Error = message;
    }
}
