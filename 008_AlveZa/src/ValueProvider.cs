/// <summary>
/// Callback that returns a value for a given record and name.
/// </summary>
internal delegate object ValueProvider(AlveZa.Report.NavRecordBase record, string name);
