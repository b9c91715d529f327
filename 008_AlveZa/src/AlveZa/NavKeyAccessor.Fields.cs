using Microsoft.Dynamics.Nav.Runtime;

namespace AlveZa
{
    public partial class Report
    {
        internal partial class NavKeyAccessor
        {
            /// <summary>The look-ahead copy of the record that GetChangedKeyFields moves one step on.</summary>
            private NavRecord nextRecord;

            private NavRecord record => CurrentRecord;

            /// <summary>The key filter that GetKeyFilter and SetKeyFilter hold.</summary>
            private string KeyPostFix;
        }
    }
}
