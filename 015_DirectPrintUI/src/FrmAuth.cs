using DirectPrint;
using AlveZa;
using System;
using System.Windows.Forms;

namespace DirectPrintUI
{
    /// <summary>
    /// Edits how the handler signs in to one environment and saves the configuration; the service
    /// restarts that environment's handler when its file changes.
    /// </summary>
    public partial class FrmAuth : Form
    {
        public ServiceConfig.EnvironmentConfiguration Config { get; set; }

        public FrmAuth()
        {
            InitializeComponent();
            cmbAuthentication.DataSource = Enum.GetValues(typeof(ServiceConfig.AuthType));
        }

        private void FrmAuth_Load(object sender, EventArgs e)
        {
            Text = "Authentication - " + Config.ServiceName + " " + Config.EnvironmentName;
            cmbAuthentication.SelectedItem = Config.Authentication;
            txtUserName.Text = Config.UserName;
            txtPassword.Text = Config.Password;
        }

        private void CmbAuthentication_SelectedIndexChanged(object sender, EventArgs e)
        {
            // An AAD token is requested for the service itself, so it takes no user.
            txtUserName.Enabled = txtPassword.Enabled = !ServiceConfig.AuthType.AAD_Token.Equals(cmbAuthentication.SelectedItem);
        }

        private void BtnOk_Click(object sender, EventArgs e)
        {
            try
            {
                Config.Authentication = (ServiceConfig.AuthType)cmbAuthentication.SelectedItem;
                Config.UserName = txtUserName.Text;
                Config.Password = txtPassword.Text;
                Config.SaveConfiguration();
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Unable to save the authentication.\n\n" + ExceptionHelper.ExtractMessage(ex), "Authentication", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
