/*
 * Carries a LoopAction failure up the stack, with the failure's text as the message.
 */
using System;

internal sealed class ReportException : Exception
{
    internal LoopAction Failure;

    internal ReportException(LoopAction failure) : base(failure.ToString())
    {
        this.Failure = failure;
    }
}
