/*
 * Indexer that resolves a named script value by passing the data item context and key to the
 * stored invoker. On failure it records the exception message on the owner's script host before
 * rethrowing.
 */
using System;

namespace AlveZa
{
    public class ScriptValues
    {
        public object this[string key]
        {
            get
            {
                try
                {
                    return valueInvoker.Invoke(reportContext, key);
                }
                catch (Exception e)
                {
                    reportContext.Owner.scriptHost.LastErrorMessage = e.Message;
                    throw e;
                }
            }
        }

        internal ScriptValues(Report.DataItemBase context, ValueInvoker invokeScript)
        {
            reportContext = context;
            this.valueInvoker = invokeScript;
        }

        internal Report.DataItemBase reportContext;
        ValueInvoker valueInvoker;
    }
}
