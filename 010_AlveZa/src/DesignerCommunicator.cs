/*
 * Lets the designer side exchange package files with the client through the flags and helpers of
 * CommunicatorBase. LoadPackage reads the designer package. Preview and SaveCustomLayout copy a
 * layout into ClientPackage, write it, and then raise a flag. CloseReport clears the waiting and
 * designing flags.
 */
using System.Windows.Forms;

namespace AlveZa
{
    public class DesignerCommunicator : CommunicatorBase
    {
        public override void LoadPackage()
        {
            DesignPackage.Load(PackageFileInfo(PackageType.Designer));
        }

        public override void SavePackage()
        {
            // Writing is refused unless the client is waiting. Preview and SaveCustomLayout check
            // this flag before they touch ClientPackage, so a refused call leaves the package
            // unchanged, and the flag is checked again here.
            if (!ClientWaitingSemaphore)
            {
                throw new ClientDisconnectedException();
            }

            ClientPackage.Save(PackageFileInfo(PackageType.Client));
        }

        public void Preview(EncodedReportDefinition definition, string requestMode, int objectNumber)
        {
            if(!ClientWaitingSemaphore)
            {
                throw new ClientDisconnectedException();
            }

            ClientPackage.Layout = definition.Base64Value;
            ClientPackage.RequestMode = requestMode;
            ClientPackage.ObjectNumber = objectNumber;
            ClientPackage.ForegroundProcessId = System.Diagnostics.Process.GetCurrentProcess().Id;
            SavePackage();
            // The flag is raised only after SavePackage returns, so if the write throws, the flag
            // keeps its previous value.
            PreviewLayoutSemaphore = true;
        }

        public void CloseReport()
        {
            ClientWaitingSemaphore = false;
            StillDesigningSemaphore = false;
        }

        public void SaveCustomLayout(EncodedReportDefinition definition, int objectNumber)
        {
            if (!ClientWaitingSemaphore)
            {
                throw new ClientDisconnectedException();
            }

            ClientPackage.Layout = definition.Base64Value;
            ClientPackage.ObjectNumber = objectNumber;
            SavePackage();
            SaveCustomLayoutSemaphore = true;
        }

    }
}
