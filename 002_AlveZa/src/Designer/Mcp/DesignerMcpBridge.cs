using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using DevExpress.XtraReports.UserDesigner;

namespace Designer.Mcp
{
    /// <summary>
    /// Hands panel discovery to the background MCP server. The server runs on its own thread and
    /// needs to reach open <see cref="XRDesignPanel"/> instances, so each panel is registered here
    /// and the server enumerates them from this bridge.
    /// </summary>
    internal sealed class DesignerMcpBridge
    {
        public static DesignerMcpBridge Instance { get; } = new DesignerMcpBridge();

        /// <summary>
        /// This lock guards _panelsById, because registration and queries can come from different
        /// threads.
        /// </summary>
        private readonly object _sync = new object();
        private readonly Dictionary<string, XRDesignPanel> _panelsById = new Dictionary<string, XRDesignPanel>();

        private DesignerMcpBridge()
        {
        }

        /// <summary>
        /// The running designer's MDI controller, used to find the active panel.
        /// </summary>
        public XRDesignMdiController MdiController { get; set; }

        /// <summary>
        /// Raised after a command sent through the MCP server has been applied.
        /// </summary>
        public event Action<McpActivity> ActivityOccurred;

        internal void RaiseActivity(string command, bool success, string errorMessage)
        {
            // The name is humanized before the event fires, so subscribers never see the raw
            // command name. The event runs on the caller's thread, which is the server's
            // background thread, not the UI thread.
            ActivityOccurred?.Invoke(new McpActivity(HumanizeCommandName(command), success, errorMessage));
        }

        private static string HumanizeCommandName(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return "(unknown command)";
            }

            // Inserts a space before every capital letter except the first, then lowercases the
            // result. For example, "addLabelControl" becomes "add label control" and finally "Add
            // label control". The null and empty check above keeps spaced[0] in range.
            string spaced = Regex.Replace(command, @"(?<!^)([A-Z])", " $1").ToLowerInvariant();
            return char.ToUpperInvariant(spaced[0]) + spaced.Substring(1);
        }

        /// <summary>
        /// Generates an opaque panel identifier and registers the panel.
        /// </summary>
        public string RegisterPanel(XRDesignPanel panel)
        {
            lock (_sync)
            {
                // A fresh GUID on every call means registering the same panel twice gives two ids
                // for the same panel.
                var id = Guid.NewGuid().ToString("N");
                _panelsById[id] = panel;
                return id;
            }
        }

        /// <summary>
        /// The currently open panels. The active one comes from the MDI controller's own
        /// <see cref="XRDesignMdiController.ActiveDesignPanel"/> at query time.
        /// </summary>
        public List<OpenReportInfo> ListOpenReports()
        {
            lock (_sync)
            {
                PruneDeadPanels();

                var list = new List<OpenReportInfo>();
                foreach (var kv in _panelsById)
                {
                    list.Add(new OpenReportInfo
                    {
                        Id = kv.Key,
                        DisplayName = kv.Value.Report?.DisplayName ?? kv.Value.Report?.Name ?? "(untitled)",
                        IsActive = ReferenceEquals(kv.Value, MdiController?.ActiveDesignPanel),
                    });
                }

                return list;
            }
        }

        /// <summary>
        /// Resolves a panel by id, or the active panel when no id is given.
        /// </summary>
        public XRDesignPanel ResolvePanel(string targetPanelId)
        {
            lock (_sync)
            {
                PruneDeadPanels();

                if (!string.IsNullOrEmpty(targetPanelId))
                {
                    // An unknown or pruned id gives null. The call does not fall back to the
                    // active panel.
                    return _panelsById.TryGetValue(targetPanelId, out var panel) ? panel : null;
                }

                // An empty or null id means the active panel, which can be null when no controller
                // or no active panel exists.
                return MdiController?.ActiveDesignPanel;
            }
        }

        private void PruneDeadPanels()
        {
            // ToList copies the keys first, because removing entries while enumerating the
            // dictionary itself would throw.
            foreach (var key in _panelsById.Where(kv => kv.Value.IsDisposed).Select(kv => kv.Key).ToList())
            {
                _panelsById.Remove(key);
            }
        }
    }

    internal sealed class OpenReportInfo
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public bool IsActive { get; set; }
    }

    internal sealed class McpActivity
    {
        public McpActivity(string description, bool success, string errorMessage)
        {
            Description = description;
            Success = success;
            ErrorMessage = errorMessage;
        }

        public string Description { get; }

        public bool Success { get; }

        public string ErrorMessage { get; }
    }
}
