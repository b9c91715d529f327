using System;
using System.IO;

namespace AlveZa
{
    /// <summary>
    /// The two package files of the designer exchange: the designer package the client writes
    /// for the designer, and the client package the designer writes back.
    /// </summary>
    public enum PackageType
    {
        Designer,
        Client
    }

    /// <summary>
    /// Raised when the designer writes to a client that no longer waits for it.
    /// </summary>
    public class ClientDisconnectedException : Exception
    {
        public ClientDisconnectedException()
            : base("The connection to the client was lost.")
        {
        }
    }

    /// <summary>
    /// Both ends of the exchange between the designer and the ERP client: package files and
    /// semaphores (flag files) in one shared folder, %TEMP%\AlveZa\Designer by default.
    /// </summary>
    public abstract class CommunicatorBase
    {
        public DirectoryInfo Folder = new DirectoryInfo(Path.Combine(Path.GetTempPath(), "AlveZa", "Designer"));

        public DesignPackage DesignPackage = new DesignPackage();

        public ClientPackage ClientPackage = new ClientPackage();

        public abstract void LoadPackage();

        public abstract void SavePackage();

        public FileInfo PackageFileInfo(PackageType type)
        {
            return new FileInfo(Path.Combine(Folder.FullName, type + "Package." + DesignPackage.DefaultExtension));
        }

        /// <summary>
        /// The client waits for the designer's answer.
        /// </summary>
        public bool ClientWaitingSemaphore
        {
            get { return GetSemaphore("ClientWaiting"); }
            set { SetSemaphore("ClientWaiting", value); }
        }

        /// <summary>
        /// The designer still has the report open.
        /// </summary>
        public bool StillDesigningSemaphore
        {
            get { return GetSemaphore("StillDesigning"); }
            set { SetSemaphore("StillDesigning", value); }
        }

        /// <summary>
        /// The client package holds a layout to preview.
        /// </summary>
        public bool PreviewLayoutSemaphore
        {
            get { return GetSemaphore("PreviewLayout"); }
            set { SetSemaphore("PreviewLayout", value); }
        }

        /// <summary>
        /// The client package holds a custom layout to save.
        /// </summary>
        public bool SaveCustomLayoutSemaphore
        {
            get { return GetSemaphore("SaveCustomLayout"); }
            set { SetSemaphore("SaveCustomLayout", value); }
        }

        FileInfo SemaphoreFile(string name)
        {
            return new FileInfo(Path.Combine(Folder.FullName, name + ".semaphore"));
        }

        bool GetSemaphore(string name)
        {
            return SemaphoreFile(name).Exists;
        }

        void SetSemaphore(string name, bool value)
        {
            var file = SemaphoreFile(name);
            if (value)
            {
                Folder.Create();
                File.WriteAllText(file.FullName, string.Empty);
            }
            else
                IO.FileHelper.TryDelete(file);
        }
    }
}
