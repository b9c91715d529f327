namespace AlveZa.Tests
{
    /// <summary>NAV object files (text export) that several test projects convert.</summary>
    internal static class NavObjectFiles
    {
        // An RDL report: a page header text box and a table with a caption row and a detail row.
        internal const string CustomerListReport = @"OBJECT Report 50000 Customer List
{
  OBJECT-PROPERTIES
  {
    Version List=;
  }
  PROPERTIES
  {
  }
  DATASET
  {
    { 1   ;    ;DataItem;Customer            ;
               DataItemTable=Table18 }

    { 2   ;1   ;Column  ;No_Customer         ;
               SourceExpr=""No."" }

  }
  REQUESTPAGE
  {
  }
  LABELS
  {
  }
  CODE
  {
    BEGIN
    END.
  }
  RDLDATA
  {
    <Report xmlns=""http://schemas.microsoft.com/sqlserver/reporting/2010/01/reportdefinition""><ReportSections><ReportSection>
<Body><ReportItems><Tablix Name=""Table1""><TablixBody>
<TablixColumns><TablixColumn><Width>2in</Width></TablixColumn></TablixColumns>
<TablixRows>
<TablixRow><Height>0.25in</Height><TablixCells><TablixCell><CellContents><Textbox Name=""NoCaption""><Paragraphs><Paragraph><TextRuns><TextRun><Value>No.</Value></TextRun></TextRuns></Paragraph></Paragraphs></Textbox></CellContents></TablixCell></TablixCells></TablixRow>
<TablixRow><Height>0.25in</Height><TablixCells><TablixCell><CellContents><Textbox Name=""No_Customer""><Paragraphs><Paragraph><TextRuns><TextRun><Value>=Fields!No_Customer.Value</Value></TextRun></TextRuns></Paragraph></Paragraphs></Textbox></CellContents></TablixCell></TablixCells></TablixRow>
</TablixRows></TablixBody>
<TablixColumnHierarchy><TablixMembers><TablixMember /></TablixMembers></TablixColumnHierarchy>
<TablixRowHierarchy><TablixMembers><TablixMember><KeepWithGroup>After</KeepWithGroup></TablixMember><TablixMember><Group Name=""Details"" /></TablixMember></TablixMembers></TablixRowHierarchy>
<Top>0.5in</Top><Height>0.5in</Height><Width>2in</Width></Tablix></ReportItems><Height>2in</Height></Body>
<Width>6.5in</Width><Page><PageHeader><Height>0.5in</Height><ReportItems><Textbox Name=""Title""><Paragraphs><Paragraph><TextRuns><TextRun><Value>Customer List</Value></TextRun></TextRuns></Paragraph></Paragraphs><Top>0.1in</Top><Height>0.25in</Height><Width>3in</Width></Textbox></ReportItems></PageHeader></Page>
</ReportSection></ReportSections></Report>
    END_OF_RDLDATA
  }
}
";
    }
}
