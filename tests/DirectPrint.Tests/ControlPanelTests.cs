using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DirectPrint;
using DirectPrintUI;
using DirectPrintUtils;
using Newtonsoft.Json;
using Xunit;

/// <summary>
/// The control panel (015) importing configuration files as its command line does, and showing
/// the status its handlers write.
/// </summary>
[Collection("Direct print data folder")]
public class ControlPanelTests
{
    static ControlPanelTests()
    {
        // The tests' data folder (see Handlers).
        System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(Handlers).TypeHandle);
    }

    /// <summary>
    /// The extension of the configuration files the panel imports, read from its own command-line
    /// handling (the ldstr there that starts with a dot).
    /// </summary>
    static string ConfigFile(string content)
    {
        var method = typeof(FrmMain).GetMethod("ProcessCommandLine");
        var il = method.GetMethodBody().GetILAsByteArray();
        var extension = Enumerable.Range(0, il.Length - 4).Where(i => il[i] == 0x72 && il[i + 4] == 0x70)
            .Select(i => method.Module.ResolveString(BitConverter.ToInt32(il, i + 1))).First(s => s.StartsWith("."));
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension);
        File.WriteAllText(file, content);
        return file;
    }

    /// <summary>
    /// Runs the test in an application domain whose entry assembly is the panel, as the panel
    /// names its window and icon after its entry assembly (a test host's domain has none).
    /// </summary>
    static void InPanelDomain(CrossAppDomainDelegate test)
    {
        var domain = AppDomain.CreateDomain("panel", null, AppDomain.CurrentDomain.SetupInformation);
        try
        {
            domain.ExecuteAssembly(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlveZa.DirectPrintUI.exe"), new[] { "/UNINSTALL" });
            domain.DoCallBack(test);
        }
        finally
        {
            AppDomain.Unload(domain);
        }
    }

    [Fact]
    public void ImportedEnvironmentShowsItsHandlerStatus()
    {
        InPanelDomain(ImportAndReadStatus);
    }

    [Fact]
    public void FileThatIsNoConfigurationIsRefused()
    {
        InPanelDomain(ImportNoConfiguration);
    }

    static void ImportAndReadStatus()
    {
        var config = new ServiceConfig.EnvironmentConfiguration { Version = 2, AadTenantId = "tenant", EnvironmentName = "panel", ServiceName = "PANEL", ODataV4 = "http://127.0.0.1:9/ODataV4/PrintJob_" };
        var file = ConfigFile(JsonConvert.SerializeObject(config));
        using (var form = new FrmMain(new string[0]))
        {
            form.ProcessCommandLine(new[] { "/SILENT", file });
            Assert.False(File.Exists(file));
            HandlerStatus.Instance.Tenant = "tenant";
            HandlerStatus.Instance.EnvironmentName = "panel";
            HandlerStatus.Instance.ServiceName = "PANEL";
            HandlerStatus.Instance.SetStatus(HandlerStatus.HandlerStatusType.Red, "Unauthorized");
            try
            {
                form.Show();
                var list = (ListView)typeof(FrmMain).GetField("lvEnvironments", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                ListViewItem item = null;
                for (var i = 0; i < 100 && item == null; i++)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                    item = list.Items.Cast<ListViewItem>().FirstOrDefault(it => it.Text == "PANEL");
                }

                Assert.Equal("Unauthorized", item?.SubItems[5].Text);
                Assert.Equal(Color.PaleVioletRed, item.SubItems[5].BackColor);
            }
            finally
            {
                config.RemoveConfiguration();
            }
        }
    }

    static void ImportNoConfiguration()
    {
        var file = ConfigFile("Printers: PDF");
        using (var form = new FrmMain(new string[0]))
        {
            var ex = Assert.Throws<Exception>(() => form.ProcessCommandLine(new[] { "/SILENT", "/KEEP", file }));

            Assert.Contains("is not a direct print configuration", ex.Message);
        }
    }
}
