/// <summary>
/// Callback that takes a record, a field name and a value, and returns nothing.
/// </summary>
internal delegate void FieldAction(AlveZa.Report.NavRecordBase record, string name, object value);
