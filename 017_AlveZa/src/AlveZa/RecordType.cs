using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;
using System;
using System.Collections.Generic;

namespace AlveZa
{
    /// <summary>
    /// Represents a report record and allows its access and modification.
    /// </summary>
    public class RecordType : FieldValuesType
    {
        private string[] m_aFieldExNames;
        internal string recordName;
        internal string dataItemLink;
        internal string viewFilter;
        private bool m_Temporary;
        private int m_reqFilterFilterFieldNamesNo;
        private List<RecordType> m_children;

        /// <summary>
        /// A root item (no parent data item name) is positioned on its first record at once. Linked
        /// items wait for Get with a parent record.
        /// </summary>
        internal RecordType(Report.AddressRecord rep, string parentObjectName, string fieldExList, string parentDataItemName, bool temporary, string reqFilterHeadingFieldNames, int reqFilterFilterFieldNamesNo) : base(rep)
        {
            recordName = parentObjectName;
            dataItemLink = parentDataItemName;
            viewFilter = reqFilterHeadingFieldNames;
            m_Temporary = temporary;
            m_reqFilterFilterFieldNamesNo = reqFilterFilterFieldNamesNo;

            // Null leaves m_aFieldExNames null, which turns field calculation off in
            // FilterNextFields.
            m_aFieldExNames = fieldExList == null ? null : new FieldList(fieldExList, true, '\0').ExternalFieldNames;

            if (parentDataItemName == null)
            {
                First();
            }
        }

        internal void AddChild(RecordType child)
        {
            if (m_children == null)
                m_children = new List<RecordType>();
            m_children.Add(child);
        }
        /// <summary>
        /// Fields are calculated only after a successful positioning, so they always belong to the
        /// current record.
        /// </summary>
        private bool FilterNextFields(bool result)
        {
            if (result && m_aFieldExNames != null)
                m_report.CalcFieldsByName(m_aFieldExNames);
            return result;
        }
        /// <summary>
        /// Positions a record according to the values passed in the parameters.
        /// </summary>
        /// <param name="parameters">Primary field values</param>
        /// <returns>True is record exist</returns>
        public bool Get(params Object[] parameters)
        {
            return FilterNextFields(m_report.ExistsByKey(parameters));
        }
        /// <summary>
        /// Positions the cursor on the next record.
        /// </summary>
        /// <returns>True if record exist</returns>
        public bool Next()
        {
            return FilterNextFields(m_report.NextRecord());
        }
        /// <summary>
        /// Finds the first record according to the current sorting and filtering. 
        /// </summary>
        /// <returns>True if record exist</returns>
        public bool First()
        {
            if (m_reqFilterFilterFieldNamesNo != 0)
            {
                var fieldRef = m_report.Record.MetaTable.GetFieldByNo(m_reqFilterFilterFieldNamesNo);
                if (fieldRef.FieldRelations != null)
                {
                    // Ranges are set in filter group 10 and the previous group is restored
                    // afterwards. This keeps them apart from filters set in the caller's group
                    // instead of replacing them.
                    var oldFilterGroup = m_report.Record.ALFilterGroup;
                    m_report.Record.ALFilterGroup = 10;
                    // Every relation is checked, and the range is set once per matching source
                    // table, so the last match wins.
                    foreach (NCLMetaFieldRelation fieldRelation in fieldRef.FieldRelations) // Each relation may be setting filters
                    {
                        switch (fieldRelation.SourceTableId)
                        {
                            case 8:
                                m_report.Record.ALSetRange(m_reqFilterFilterFieldNamesNo, NavInteger.Create(m_report.Context.__nd0058c455ed39e377575311a()));
                                break;

                            // The user Id is read by reflection from the User property of the
                            // context's NavObject.
                            case 2000000120 /*User*/:
                                // Filter for User
                                m_report.Record.ALSetRange(m_reqFilterFilterFieldNamesNo, new NavGuid(((NavUser)m_report.Context.NavObject.GetType().GetProperty("User").GetValue(m_report.Context.NavObject)).Id));
                                break;
                        }
                    }
                    m_report.Record.ALFilterGroup = oldFilterGroup;
                }
            }
            return FilterNextFields(m_report.FindFirstRecord());
        }
        /// <summary>
        /// Applies filter from string.
        /// </summary>
        /// <param name="ExternalFieldName">Field to filter</param>
        /// <param name="Filter">Filter text</param>
        public void SetFilter(string ExternalFieldName, string Filter)
        {
            m_report.SetFilterByOperator(ExternalFieldName, Filter);
        }
        /// <summary>
        /// Discards sorting and filters.
        /// </summary>
        public void Reset()
        {
            m_report.ResetRecord();
        }
        /// <summary>
        /// Sets bufferes in current record to default values.
        /// </summary>
        public void Init()
        {
            m_report.Record.ALInit();
        }
        /// <summary>
        /// Clears table fields
        /// </summary>
        public void Clear()
        {
            m_report.Record.Clear();
        }
        /// <summary>
        /// Sets range to given field
        /// </summary>
        /// <param name="ExternalFieldName">field to filter</param>
        /// <param name="from">From value</param>
        /// <param name="to">To value</param>
        public void SetRange(string ExternalFieldName, Object from, Object to)
        {
            m_report.SetRangeFilter(ExternalFieldName, from, to);
        }
        /// <summary>
        /// Sets range to given field
        /// </summary>
        /// <param name="ExternalFieldName">field to filter</param>
        /// <param name="value">Value to set</param>
        public void SetRange(string ExternalFieldName, Object value)
        {
            m_report.SetRangeFilter(ExternalFieldName, value, value);
        }
        private void ClearTableFields(NavRecord table)
        {
            foreach (NCLMetaField field in table.MetaTable.Fields)
                if (field.FieldActive)
                {
                    table.ClearFieldValue(field.FieldNo);
                }
        }

        /// <summary>
        /// Gets record for a given master record
        /// </summary>
        /// <param name="Report">report instance</param>
        /// <param name="parentRecord">parent record</param>
        /// <returns>True if record exists</returns>
        public bool Get(Report Report, NavRecord parentRecord)
        {
            bool first;

            // Temporary items are rebuilt from the parent before filtering. All rows are deleted,
            // then the helper codeunit gets the object number, the record name, a reference to the
            // parent and a by-ref target.
            if (m_Temporary && parentRecord != null)
            {
                // compute temporary values of the record to report
                var codeunit = (Report.Backend as Report.DesignerHost).bhu();
                // Without a codeunit, the temporary table keeps its current rows.
                if (codeunit.Item1 != null)
                {
                    NavRecordRef sourceTempTable = new NavRecordRef(m_report.Record, parentRecord);
                    var targetTempTable = new Report.DesignerHost.ByRefHolder<NavRecordRef>(new NavRecordRef(m_report.Record, m_report.Record));

                    // Clear original table record, and insert the translated
                    m_report.Record.ALDeleteAll();

                    var codeunitParameters = new object[] { ((NavApplicationObjectBase)m_report.Record.Parent).ObjectId.ObjectNumber, NavText.Create(recordName), sourceTempTable, targetTempTable };
                    codeunit.Item2.Invoke(codeunit.Item1, codeunitParameters);
                    var finalTempTable = targetTempTable.Value;

                    // Rows are copied from the target only when the codeunit left the table empty,
                    // so rows it inserted directly are not doubled.
                    if (m_report.Record.ALCount == 0 && finalTempTable.ALFindFirst(DataError.ThrowError))
                    {
                        do
                        {
                            finalTempTable.ALSetTable(m_report.Record);
                            m_report.Record.ALInsert();
                        } while (finalTempTable.ALNext() == 1);
                    }
                }
            }

            if (dataItemLink != null)
            {
                try
                {
                    m_report.Record.SetRecordDataItemLink(parentRecord, new RecordDataItemLink(parentRecord.MetaTable, m_report.Record.MetaTable, dataItemLink));
                }
                catch
                {
                    throw;
                }
            }

            if (viewFilter != null)
            {
                // The parent's view is saved and restored, so this test leaves its filters as they
                // were. ALSetRecFilter narrows to the current parent's key, so ALFindFirst tells
                // whether that one record satisfies viewFilter.
                var parentFilterView = parentRecord.ALGetView();
                parentRecord.ALSetView("SORTING(No.) WHERE(" + viewFilter + ")");
                parentRecord.ALSetRecFilter();
                first = parentRecord.ALFindFirst(DataError.ThrowError);
                parentRecord.ALSetView(parentFilterView);
            }
            else
                first = true;

            // First runs only when the parent passed the view test.
            bool res = first && First();
            if (!res)
            {
                // Blanking the fields keeps values from an earlier parent out of the output.
                ClearTableFields(m_report.Record);
            }
            if (m_children != null)
            {
                foreach (RecordType child in m_children)
                {
                    // Children are filled from this record only when it was found. Otherwise their
                    // fields are blanked, one level deep.
                    if (res)
                        child.Get(Report, m_report.Record);
                    else
                        ClearTableFields(child.m_report.Record);
                }
            }
            return res;
        }
    }
}
