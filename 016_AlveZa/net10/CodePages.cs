using System.Runtime.CompilerServices;
using System.Text;

namespace AlveZa
{
    // net10.0 build of AlveZa.Core only: the OEM and ANSI code pages of the ERP's object files,
    // which .NET Framework has built in.
    internal static class CodePages
    {
        [ModuleInitializer]
        internal static void Register()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }
    }
}
