using System;
using System.Diagnostics;
using System.Globalization;
using AlveZa.ClientHelpers;

namespace AlveZa.DesignerClientCommunication
{
    /// <summary>
    /// ERP side of the designer exchange (010's DesignerCommunicator is the designer side): the
    /// engine writes the designer package and reads back the client package that the designer
    /// writes for a preview or a saved custom layout.
    /// </summary>
    internal sealed class ClientCommunicator : CommunicatorBase
    {
        private string lastRequest;

        public event Report.DesignEventHandler OnDesign;
        public event Report.ParametersEventHandler OnParameters;
        public event Report.PreviewEventHandler OnPreview;
        public event Report.SaveEventHandler OnSave;

        /// <summary>The layout the designer sent for a preview; null when none was sent.</summary>
        public string PreviewLayout { get; private set; }

        /// <summary>The designer asked the report for its request page parameters.</summary>
        public bool ParameterMode { get; private set; }

        /// <summary>The designer asked for a debug run ("Debug" request mode): no output is sent.</summary>
        public bool IsDebugMode => PreviewLayout != null && string.Equals(ClientPackage.RequestMode, "Debug", StringComparison.OrdinalIgnoreCase);

        /// <summary>The designer still has the report open.</summary>
        public bool DesignReport => StillDesigningSemaphore;

        public string Parameters { get; set; }

        public string Data { get; set; }

        public override void LoadPackage()
        {
            ClientPackage.Load(PackageFileInfo(PackageType.Client));
        }

        public override void SavePackage()
        {
            Folder.Create();
            DesignPackage.Save(PackageFileInfo(PackageType.Designer));
        }

        /// <summary>
        /// Hands the report to the designer: the package names the debug session (generation as
        /// object number, port as database), the machine and the report, and then the client waits.
        /// </summary>
        public void ConnectedDesign(int generation, int port, string layout, string computer, string caption, string oData, bool isCustomLayout, bool designerDisabled)
        {
            DesignPackage.ObjectNumber = generation;
            DesignPackage.Database = port.ToString(CultureInfo.InvariantCulture);
            DesignPackage.ServerName = computer;
            DesignPackage.ObjectId = caption;
            DesignPackage.Layout = layout;
            DesignPackage.OData = oData;
            DesignPackage.IsCustomLayout = isCustomLayout;
            DesignPackage.AllowCustomLayout = !designerDisabled;
            SavePackage();
            StillDesigningSemaphore = true;
            ClientWaitingSemaphore = true;
        }

        /// <summary>
        /// A notification from the designer. A raised semaphore says what the client package
        /// holds (a layout to preview or to save); otherwise the request names what is wanted.
        /// </summary>
        public void HandleRequest(string request)
        {
            lastRequest = request;
            if (PreviewLayoutSemaphore)
            {
                LoadPackage();
                PreviewLayoutSemaphore = false;
                PreviewLayout = ClientPackage.Layout;
                OnPreview?.Invoke(PreviewLayout, ClientPackage.ForegroundProcessId.ToString(CultureInfo.InvariantCulture));
            }
            else if (SaveCustomLayoutSemaphore)
            {
                LoadPackage();
                SaveCustomLayoutSemaphore = false;
                OnSave?.Invoke(ClientPackage.Layout);
            }
            else if (string.Equals(request, "Parameters", StringComparison.OrdinalIgnoreCase))
            {
                ParameterMode = true;
                OnParameters?.Invoke(request);
            }
            else
                OnDesign?.Invoke(request);
        }

        public string GetRequest()
        {
            return lastRequest;
        }

        public void ShowDesigner()
        {
            var path = DesignerHelper.GetRealDesignerPath();
            if (!string.IsNullOrEmpty(path))
                Process.Start(path, "\"" + PackageFileInfo(PackageType.Designer).FullName + "\"");
        }
    }
}
