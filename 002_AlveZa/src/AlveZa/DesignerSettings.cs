using System;
using System.Configuration;
using System.Windows.Forms;

namespace AlveZa.DesignerSettings
{
    /// <summary>
    /// Reads the designer's settings as the save and open paths need them.
    /// </summary>
    public static class SettingsHelper
    {
        /// <summary>The table definitions: a NAV table export file or the URL of the Business Central OData service.</summary>
        public static string GetTableDefinition()
        {
            var value = Properties.Settings.Default.TableDefinition;
            return string.IsNullOrEmpty(value) ? null : value;
        }

        /// <summary>The add-in version new reports target: the setting, or the latest add-in installed.</summary>
        public static Version GetDefaultTargetVersion()
        {
            return TalraRen.AddIns.GetTargetDllVersion(null, Properties.Settings.Default.TargetDllVersion);
        }

        public static SqlAuthenticationType ParseAuthenticationType(string value)
        {
            SqlAuthenticationType result;
            return Enum.TryParse(value, true, out result) ? result : SqlAuthenticationType.Windows_Authentication;
        }

        /// <summary>The stored password; it is kept encrypted for the current user.</summary>
        public static string Decrypt(string value)
        {
            if (string.IsNullOrEmpty(value))
                return null;
            var bytes = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(value), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        public static LayoutSyntaxType LayoutSyntaxType { get { return LayoutSyntaxType.Default; } }
    }
}

namespace AlveZa
{
    using AlveZa.DesignerSettings;

    /// <summary>Edits the designer's settings; OK saves them.</summary>
    public class SettingsDialog : Form
    {
        public SettingsDialog()
        {
            Text = "Designer Settings";
            Size = new System.Drawing.Size(520, 480);
            StartPosition = FormStartPosition.CenterParent;
            var grid = new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = DesignerSettings.Properties.Settings.Default };
            var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            Controls.Add(grid);
            Controls.Add(ok);
            AcceptButton = ok;
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            if (DialogResult == DialogResult.OK)
                DesignerSettings.Properties.Settings.Default.Save();
            else
                DesignerSettings.Properties.Settings.Default.Reload();
            base.OnFormClosed(e);
        }
    }
}

namespace AlveZa.DesignerSettings.Properties
{
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("")]
        public string TableDefinition { get { return (string)this["TableDefinition"]; } set { this["TableDefinition"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string TargetDllVersion { get { return (string)this["TargetDllVersion"]; } set { this["TargetDllVersion"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastExtensionFolder { get { return (string)this["LastExtensionFolder"]; } set { this["LastExtensionFolder"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string LastSaveLocation { get { return (string)this["LastSaveLocation"]; } set { this["LastSaveLocation"] = value; } }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool AutoSaveJsonCopy { get { return (bool)this["AutoSaveJsonCopy"]; } set { this["AutoSaveJsonCopy"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool DetectCompatibility { get { return (bool)this["DetectCompatibility"]; } set { this["DetectCompatibility"] = value; } }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ShowSaveToNavInformation { get { return (bool)this["ShowSaveToNavInformation"]; } set { this["ShowSaveToNavInformation"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string FinSqlPath { get { return (string)this["FinSqlPath"]; } set { this["FinSqlPath"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SqlServerName { get { return (string)this["SqlServerName"]; } set { this["SqlServerName"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SqlDatabaseName { get { return (string)this["SqlDatabaseName"]; } set { this["SqlDatabaseName"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SqlUserName { get { return (string)this["SqlUserName"]; } set { this["SqlUserName"] = value; } }

        [UserScopedSetting, DefaultSettingValue("")]
        public string SqlPassword { get { return (string)this["SqlPassword"]; } set { this["SqlPassword"] = value; } }

        [UserScopedSetting, DefaultSettingValue("Windows_Authentication")]
        public string SqlAuthenticationType { get { return (string)this["SqlAuthenticationType"]; } set { this["SqlAuthenticationType"] = value; } }
    }
}
