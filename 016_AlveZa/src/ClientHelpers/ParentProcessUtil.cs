using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace AlveZa.ClientHelpers
{
    public class ParentProcessUtil
    {
        [StructLayout(LayoutKind.Sequential)]
        struct ProcessBasicInformation
        {
            public IntPtr Reserved1;
            public IntPtr PebBaseAddress;
            public IntPtr Reserved2;
            public IntPtr Reserved3;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// The process that started this one; null when it has ended.
        /// </summary>
        public static Process GetParentProcess()
        {
            int parentId;
            var current = Process.GetCurrentProcess();
            string stat = "/proc/" + current.Id + "/stat";
            if (File.Exists(stat))
            {
                // pid (name) state ppid ...; the name may hold spaces, so count from its ')'.
                string text = File.ReadAllText(stat);
                parentId = int.Parse(text.Substring(text.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            else
            {
                var info = new ProcessBasicInformation();
                int status = NtQueryInformationProcess(current.Handle, 0, ref info, Marshal.SizeOf(info), out _);
                if (status != 0)
                    throw new System.ComponentModel.Win32Exception(status);
                parentId = info.InheritedFromUniqueProcessId.ToInt32();
            }
            try
            {
                return Process.GetProcessById(parentId);
            }
            catch (ArgumentException)
            {
                return null;
            }
        }
    }
}
