using System;
using System.Collections.Generic;

namespace Designer.Mcp
{
    /// <summary>
    /// Captures designer notification messages issued during a thread-bound scope, so that an MCP tool call can
    /// return them as structured data in its tool result.
    /// </summary>
    internal static class DesignerMcpNotifications
    {
        /// <summary>The messages captured for the current thread, or null when not capturing.</summary>
        [ThreadStatic]
        private static List<string> _warnings;

        /// <summary>True while a capture scope is active on the calling thread.</summary>
        internal static bool IsActive => _warnings != null;

        /// <summary>
        /// Records a rendered notification message into the active capture, if any.
        /// </summary>
        internal static void Report(string message)
        {
            // Outside a capture scope the field is null, so the message is dropped rather than
            // stored.
            _warnings?.Add(message);
        }

        /// <summary>Capture of the notification messages produced on the calling thread.</summary>
        internal readonly struct CaptureScope : System.IDisposable
        {
            private readonly List<string> _list;

            /// <summary>
            /// The scope keeps its own reference to the list so Warnings still works after the
            /// thread-static field is cleared.
            /// </summary>
            private CaptureScope(List<string> list)
            {
                _list = list;
            }

            /// <summary>
            /// Begins capturing the notification messages produced on this thread. Dispose the returned scope to stop
            /// capturing; <see cref="Warnings"/> reads the messages gathered so far.
            /// </summary>
            internal static CaptureScope Begin()
            {
                // Begin replaces any list already on this thread, so nested scopes do not stack;
                // the outer scope keeps reading its own list, but it stops receiving messages.
                return new CaptureScope(_warnings = new List<string>());
            }

            /// <summary>
            /// Returns a copy, so later reports do not change an array already handed out.
            /// </summary>
            internal string[] Warnings => _list.ToArray();

            public void Dispose()
            {
                // Dispose clears the thread's capture even if a newer scope set it, and it has no
                // effect on messages already held in _list.
                _warnings = null;
            }
        }
    }
}
