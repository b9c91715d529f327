using System.Collections.Generic;
using Microsoft.Dynamics.Nav.Types;
using Microsoft.Dynamics.Nav.Types.Metadata;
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

        /// <summary>A data item's record accessor that also knows the dataset columns it writes.</summary>
        internal sealed class ColumnKeyAccessor : NavKeyAccessor
        {
            internal List<MetaDataItemColumn> Columns = new List<MetaDataItemColumn>();

            internal ColumnKeyAccessor(NavReportContext context, NavRecord record, string key)
                : base(context, record, key)
            {
            }
        }
    }
}
