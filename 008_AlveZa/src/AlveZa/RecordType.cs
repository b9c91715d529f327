/*
 * Wraps one record of a report data tree, reached through the inherited ScriptContext. Get, Next
 * and First return whether a record was found; on success, FinishGet calculates any named fields.
 * Get(Report, parentRecord) positions this record for the current parent row: it may fill
 * temporary rows from a codeunit and applies LinkFields as a data item link. It also tests
 * ViewFilter against the parent before calling First. It then walks the child records, recursing
 * when a row was found and blanking the children's fields when not. Records without LinkFields are
 * positioned already in the constructor.
 */
using System.Collections.Generic;
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;

namespace AlveZa
{
    public class RecordType : FieldValuesType
    {
        /// <summary>
        /// External field names to calculate after each successful find; null means none.
        /// </summary>
        string[] _fields;
        internal string SourceName;
        internal string LinkFields;
        internal string ViewFilter;
        bool childOfParent;
        int orderForeignFieldNo;
        List<RecordType> childRecords;

        internal RecordType(Report.NavRecordBase designerProgram, string _tableName, string fields, string _linkFields, bool _childOfParent, string _whereFilter, int _orderForeignFieldNo) : base(designerProgram)
        {                        
            SourceName=_tableName;
            LinkFields=_linkFields;
            ViewFilter=_whereFilter;
            childOfParent=_childOfParent;
            orderForeignFieldNo=_orderForeignFieldNo;

            _fields=fields==null ? null : new FieldList(fields, true, '\0').ExternalFieldNames;

            // A record with no link fields does not depend on a parent row, so it is positioned at
            // once. Linked records wait for Get with a parent.
            if (LinkFields==null)
                First();            
        }

        /// <summary>
        /// Get visits children in the order they were added.
        /// </summary>
        internal void AddChild(RecordType recordType)
        {                        
            if (childRecords==null)
                childRecords=new List<RecordType>();            

            childRecords.Add(recordType);            
        }

        private bool FinishGet(bool record)
        {
            // Fields are calculated only for a found record, so a failed find leaves them
            // untouched.
            if (record)
                if (_fields!=null)                
                    ScriptContext.CalcFieldsByName(_fields);                

            return record;
        }

        public bool Get(params object[] parameters)
        {
            return FinishGet(ScriptContext.FindRecordByKey(parameters));
        }

        public bool Next()
        {
            return FinishGet(ScriptContext.NextRecord());
        }

        public bool First()
        {            
            // A field number of 0 turns off the extra ordering ranges.
            if (orderForeignFieldNo!=0)
            {                
                var orderField=ScriptContext.CurrentRecord.MetaTable.GetFieldByNo(orderForeignFieldNo);                
                if (orderField.FieldRelations!=null)
                {                    
                    var oldFilterGroup=ScriptContext.CurrentRecord.ALFilterGroup;

                    // The ranges go into filter group 10. The previous group is made active again
                    // afterwards, so filters set later go to the original group.
                    ScriptContext.CurrentRecord.ALFilterGroup=10;

                    foreach (var fieldRelation in orderField.FieldRelations)
                    {                        
                        // Only source tables 8 and 2000000120 add a range; any other relation is
                        // ignored. Table 8 ranges on the page height from the context. Table
                        // 2000000120 ranges on a GUID read by reflection from the target's
                        // UserSecurityId property.
                        switch (fieldRelation.SourceTableId)
                        {
                            case 8:
                                ScriptContext.CurrentRecord.ALSetRange(orderForeignFieldNo, NavInteger.Create(ScriptContext.Context.GetPageHeight()));
                                break;
                            case 2000000120:
                                ScriptContext.CurrentRecord.ALSetRange(orderForeignFieldNo, new NavGuid(((NavUser)ScriptContext.Context.Target.GetType().GetProperty("UserSecurityId").GetValue(ScriptContext.Context.Target)).Id));
                                break;
                        }
                    }

                    ScriptContext.CurrentRecord.ALFilterGroup=oldFilterGroup;
                }
            }                

            return FinishGet(ScriptContext.FindFirstRecord());
        }

        public void SetFilter(string ExternalFieldName, string Filter)
        {            
            ScriptContext.ApplyFilter(ExternalFieldName, Filter);
        }

        public void Reset()
        {
            ScriptContext.ResetRecord();
        }

        public void Init()
        {
            ScriptContext.CurrentRecord.ALInit();
        }

        public void Clear()
        {
            ((NavComplexValue)ScriptContext.CurrentRecord).Clear();
        }
        public void SetRange(string ExternalFieldName, object from, object to)
        {          
            ScriptContext.SetFieldRange(ExternalFieldName, from, to);            
        }

        /// <summary>
        /// Set a single range for a specific field
        /// </summary>
        public void SetRange(string ExternalFieldName, object value)
        {
            // A single value is passed as both ends of the range.
            ScriptContext.SetFieldRange(ExternalFieldName, value, value);
        }

        private void ClearAllFieldBlankOnDangerousOrSecurityFilteredFields(NavRecord record)
        {
            // Clears the value of every field marked FieldActive. Get uses this to blank a record
            // when no row is found.
            foreach (var field in record.MetaTable.Fields)
                if (field.FieldActive)
                    record.ClearFieldValue(field.FieldNo);
        }

        public bool Get(Report Report, NavRecord parentRecord)
        {
            bool foundRecords;            
            
            // Temporary rows are built only for child-of-parent records that have a parent row.
            if (childOfParent && parentRecord != null)
            {                                                
                var processReportCodeUnitAndMethod = (Report.Env as Report.NavReportContext).GetTemporaryRowsCodeunit();

                if (processReportCodeUnitAndMethod.Item1!=null)
                {                    
                    var tempParentReportLink=new NavRecordRef(ScriptContext.CurrentRecord, parentRecord);
                    var reportLinkResult=new Report.NavReportContext.ByRefValue<NavRecordRef>(new NavRecordRef(ScriptContext.CurrentRecord, ScriptContext.CurrentRecord));
                    // Rows left from the previous parent are deleted before the codeunit runs.
                    ScriptContext.CurrentRecord.ALDeleteAll();                    
                    // The arguments are the current record's object number, the source name, a
                    // reference to the parent row and a by-ref holder for the result.
                    processReportCodeUnitAndMethod.Item2.Invoke(processReportCodeUnitAndMethod.Item1, new object[] { (ScriptContext.CurrentRecord.Parent as NavApplicationObjectBase).ObjectId.ObjectNumber, NavText.Create(SourceName), tempParentReportLink, reportLinkResult });                                        

                    var childItemRef=reportLinkResult.Value;
                    // The returned reference is copied row by row only when the codeunit inserted
                    // nothing into the current record itself.
                    if (ScriptContext.CurrentRecord.ALCount==0)
                    {
                        if (childItemRef.ALFindFirst(DataError.ReturnError))
                        {
                            do
                            {
                                childItemRef.ALSetTable(ScriptContext.CurrentRecord);
                                ScriptContext.CurrentRecord.ALInsert();
                            } while (childItemRef.ALNext()==1);
                        }
                    }
                }                
            }

            if (LinkFields!=null)            
                try
                {
                    ScriptContext.CurrentRecord.SetRecordDataItemLink(parentRecord, new RecordDataItemLink(parentRecord.MetaTable, ScriptContext.CurrentRecord.MetaTable, LinkFields));                    
                } catch { throw; }

            if (ViewFilter!=null)
            {
                //There is a filter that needs to be applied, we check against the parentRecord if it matches
                var oldParentViewFilter=parentRecord.ALGetView();
                // SetRecFilter limits the parent to its current row, so FindFirst reports whether
                // that row meets ViewFilter. The parent's earlier view is then put back.
                parentRecord.ALSetView($"WHERE ({ViewFilter})");
                parentRecord.ALSetRecFilter();
                foundRecords=parentRecord.ALFindFirst(DataError.ReturnError);
                parentRecord.ALSetView(oldParentViewFilter);
            } else                
                foundRecords=true;

            if (foundRecords)
                foundRecords=First();            

            if (!foundRecords)
                ClearAllFieldBlankOnDangerousOrSecurityFilteredFields(ScriptContext.CurrentRecord);

            if (childRecords != null)
            {
                foreach (var childRecord in childRecords)
                {
                    // Found children recurse with this record as their parent. Otherwise each
                    // direct child's fields are blanked, but its own children are not visited.
                    if (foundRecords)
                        childRecord.Get(Report, ScriptContext.CurrentRecord);                    
                    else
                        ClearAllFieldBlankOnDangerousOrSecurityFilteredFields(childRecord.ScriptContext.CurrentRecord);
                }
            }

            return foundRecords;
        }
    }
}
