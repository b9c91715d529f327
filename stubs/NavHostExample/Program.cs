// Stand-in for the ERP server (the host of the engine): it runs report 50000 "Customer List" the way the AL
// code that 023's converter generates runs it, with the engine in the DotNet variable ReportAlveZa (OnInitReport,
// OnPreReport, the data item's triggers over the records it holds, OnPostReport and the engine's events), and
// does the client's part with the output (DOWNLOAD, and the client-side engine that prints and previews).
//   mono NavHostExample.exe [client folder] [server printer] [preview]
using System;
using System.IO;
using System.Text;
using AlveZa;
using Microsoft.Dynamics.Nav.Runtime;
using Microsoft.Dynamics.Nav.Types;
using Microsoft.Dynamics.Nav.Types.Metadata;
using DataItem = Microsoft.Dynamics.Nav.Runtime.DataItem;

namespace NavHostExample
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            NavFile.ClientFolder = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
            Directory.CreateDirectory(NavFile.ClientFolder);
            Database.Fill();
            var report = new Report50000(args.Length > 1 ? args[1] : "PDF");
            report.Run();
            Console.WriteLine("Trial: {0}", report.TrialMessage);
            report.PrintCustomerStatement();
            if (args.Length > 2 && args[2] == "preview")
                report.ShowPreview();
            return 0;
        }
    }

    /// <summary>The tables the report reads, with a few records.</summary>
    internal static class Database
    {
        internal static void Fill()
        {
            NCLMetaTable.Define(new NCLMetaTable(8, "Language", new[]
            {
                new NCLMetaField(1, "Code", NavType.Code, 10), new NCLMetaField(2, "Name", NavType.Text, 50), new NCLMetaField(3, "Windows Language ID", NavType.Integer)
            }));
            NCLMetaTable.Define(new NCLMetaTable(79, "Company Information", new[]
            {
                new NCLMetaField(1, "Primary Key", NavType.Code, 10), new NCLMetaField(2, "Name", NavType.Text, 50), new NCLMetaField(36, "Country/Region Code", NavType.Code, 10)
            }));
            NCLMetaTable.Define(new NCLMetaTable(18, "Customer", new[]
            {
                new NCLMetaField(1, "No.", NavType.Code, 20), new NCLMetaField(2, "Name", NavType.Text, 50), new NCLMetaField(7, "City", NavType.Text, 30),
                new NCLMetaField(59, "Balance (LCY)", NavType.Decimal, 0, FieldClass.FlowField)
            }));
            Insert(8, "DEU", "German", 1031);
            Insert(8, "ENU", "English (United States)", 1033);
            Insert(79, "", "CRONUS International Ltd.", "GB");
            Insert(18, "10000", "The Cannon Group PLC", "Birmingham", 168364.45m);
            Insert(18, "20000", "Selangorian Ltd.", "Coventry", 96049.24m);
            Insert(18, "30000", "John Haddock Insurance Co.", "Manchester", 0m);
        }

        private static void Insert(int tableId, params object[] values)
        {
            using (var record = new NavRecord(null, tableId, SecurityFiltering.Validated))
            {
                var fields = record.MetaTable.Fields;
                for (int i = 0; i < values.Length; i++)
                    record.SetFieldValue(fields[i].FieldNo, NavValue.CreateNavValueFromObject(fields[i], values[i]));
                record.ALInsert();
            }
        }
    }

    /// <summary>Report 50000 "Customer List" as the converted AL code runs it.</summary>
    internal sealed class Report50000 : NavReport
    {
        /// <summary>The layout the ERP holds for the report: its record variables and labels.</summary>
        private const string Layout = "<Report><ReportStructure><Item naam=\"79\" caption=\"CompanyInformation\" /></ReportStructure>"
            + "<CustomLabels><Item caption=\"Customer List\" /></CustomLabels></Report>";

        private static readonly string Definition = EncodedReportDefinition.Encode(Layout).Base64Value;

        private readonly string printer;
        private readonly NavRecord customer;
        private readonly DataItem Customer;
        private AlveZa.Report ReportAlveZa;

        internal Report50000(string printer)
            : base(50000)
        {
            this.printer = printer;
            customer = new NavRecord(this, 18, SecurityFiltering.Validated);
            var metaDataItem = new MetaDataItem { Id = 1, DataItemVarName = "Customer", DataItemTableId = 18 };
            metaDataItem.Columns.Add(new MetaDataItemColumn { Name = "No_Customer", FieldNo = 1 });
            metaDataItem.Columns.Add(new MetaDataItemColumn { Name = "Name_Customer", FieldNo = 2 });
            metaDataItem.Columns.Add(new MetaDataItemColumn { Name = "BalanceLCY_Customer", FieldNo = 59 });
            Customer = new DataItem(metaDataItem, customer) { OnAfterGetRecord = Customer_OnAfterGetRecord };
        }

        private Stream pages;

        internal string TrialMessage => ReportAlveZa.TrialMessage;

        internal void Run()
        {
            OnInitReport();
            if (!OnPreReport())
                return;
            Customer.Run();
            OnPostReport();
        }

        private void OnInitReport()
        {
            // ReportAlveZa:= ReportAlveZa.Report(CurrReport.OBJECTID,CurrReport.LANGUAGE,SERIALNUMBER,USERID,COMPANYNAME);ReportAlveZa.Init;
            ReportAlveZa = new AlveZa.Report("Report 50000", 1033, "4711", "ADMIN", "CRONUS International Ltd.");
            ReportAlveZa.OnTotals += ReportAlveZa_OnTotals;
            ReportAlveZa.OnView += ReportAlveZa_OnView;
            ReportAlveZa.OnPrint += ReportAlveZa_OnPrint;
            ReportAlveZa.OnPrintPreview += ReportAlveZa_OnPrintPreview;
            ReportAlveZa.Definition = Definition;
            ReportAlveZa.Init();
            ReportAlveZa.PrinterSettings.PrinterName = printer;
        }

        private bool OnPreReport()
        {
            // ReportAlveZa.OpenDesigner:=ReportAlveZaOpenDesigner;IF NOT ReportAlveZa.Pre THEN CurrReport.QUIT;
            ReportAlveZa.OpenDesigner = false;
            return ReportAlveZa.Pre();
        }

        private void Customer_OnAfterGetRecord()
        {
            // IF "Balance (LCY)" = 0 THEN CurrReport.NEWPAGE, as converted
            if (customer.GetFieldValue(59).ToDecimal() == 0)
                ReportAlveZa.NewPageWithoutTransportTotals();
        }

        private void OnPostReport()
        {
            ReportAlveZa.Post();
        }

        private void ReportAlveZa_OnTotals(string DataItemId, string Operation, int GroupTotalFieldNo)
        {
            // 'Customer': WITH Customer DO CASE Operation OF 'Add': ReportAlveZa.AddTotal(DataItemId,0,"Balance (LCY)");
            if (DataItemId == "Customer" && Operation == "Add")
                ReportAlveZa.AddTotal(DataItemId, 0, customer.GetFieldValue(59).ToDecimal());
        }

        private void ReportAlveZa_OnView(string ClientFileName, string Parameters, string ServerFileName)
        {
            // DOWNLOAD(ServerFileName,'','','',ClientFileName);
            using (var file = File.OpenRead(ServerFileName))
                Console.WriteLine("Downloaded {0}", NavFile.DownloadFromStream(file, ClientFileName));
        }

        private void ReportAlveZa_OnPrint(Stream InStream)
        {
            // The client-side engine prints the page stream the server made.
            new AlveZa.Report(Definition).Print(Download(InStream));
            Console.WriteLine("Printed on {0}", printer);
        }

        private void ReportAlveZa_OnPrintPreview(Stream InStream, bool Preview)
        {
            pages = new MemoryStream();
            InStream.CopyTo(pages);
        }

        /// <summary>
        /// The client-side engine shows the page stream the server sent for the preview (this
        /// run's, which has no pages, when none came) until the user closes the window.
        /// </summary>
        internal void ShowPreview()
        {
            string file = Download(pages ?? new MemoryStream());
            var client = new AlveZa.Report(Definition);
            while (File.Exists(file))
            {
                client.PrintPreviewDialog(file, printer, true);
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(50);
            }
        }

        /// <summary>
        /// The customer statement the ERP saved as PDF goes to a printer through the engine
        /// (PrintPdf, as the AL print code calls it): once to the server's printer, once to a
        /// printer of the client's, which gets the encoded PDF as a download.
        /// </summary>
        internal void PrintCustomerStatement()
        {
            byte[] statement = StatementPdf();
            foreach (string printerName in new[] { printer, "Client Printer" })
            {
                string payload = "{\"objectname\":\"Customer Statement\",\"printername\":\"" + printerName + "\",\"defaultcopies\":1,\"papertray\":{\"paperkind\":9}}";
                bool printed = ReportAlveZa.PrintPdf(50000, payload, new MemoryStream(statement));
                Console.WriteLine("PrintPdf on {0}: {1}", printerName, printed);
            }
        }

        /// <summary>The ERP's own PDF of the customers (its built-in renderer's output): one page of text.</summary>
        private byte[] StatementPdf()
        {
            var text = new StringBuilder("BT /F1 12 Tf 72 770 Td 16 TL (Customer Statement) Tj");
            if (customer.ALFindSet(DataError.TrapError))
                do
                    text.AppendFormat(" T* ({0} {1} {2:0.00}) Tj", customer.GetFieldValue(1), customer.GetFieldValue(2), customer.GetFieldValue(59).ToDecimal());
                while (customer.ALNext() != 0);
            text.Append(" ET");
            var objects = new[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                "<< /Length " + text.Length + " >>\nstream\n" + text + "\nendstream",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new int[objects.Length];
            for (int i = 0; i < objects.Length; i++)
            {
                offsets[i] = pdf.Length;
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }
            int xref = pdf.Length;
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Length + 1);
            foreach (int offset in offsets)
                pdf.AppendFormat("{0:0000000000} 00000 n \n", offset);
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Length + 1, xref);
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }

        private static string Download(Stream stream)
        {
            stream.Position = 0;
            return NavFile.DownloadFromStream(stream, Guid.NewGuid() + ".tmp");
        }
    }
}
