using BELROTIA.Common;
using System;
using System.Windows.Forms;

namespace BELROTIA
{
    /// <summary>
    /// The main window: the site settings and the jobs. Program sets the m_auto flags from the
    /// command line.
    /// </summary>
    public class frm_Main : Form
    {
        public bool m_autoProcessLogs = false;
        public bool m_autoReadSettings = false;
        public bool m_autoSynch = false;
        public bool m_autoDoorOpen = false;

        internal TextBox txt_SiteUrl = new TextBox();
        internal TextBox txt_Company = new TextBox();
        internal TextBox txt_ScdCode = new TextBox();
        internal Button btn_Save = new Button();
        internal FlowLayoutPanel pnl_Jobs = new FlowLayoutPanel();
        internal Label lbl_Status = new Label();

        public frm_Main()
        {
            Text = "BELROTIA";
            Width = 520;
            Height = 260;

            TableLayoutPanel pnl_Settings = new TableLayoutPanel();
            pnl_Settings.Dock = DockStyle.Top;
            pnl_Settings.Height = 100;
            pnl_Settings.ColumnCount = 2;
            pnl_Settings.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            pnl_Settings.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            pnl_Settings.Controls.Add(new Label { Text = "Site URL" }, 0, 0);
            pnl_Settings.Controls.Add(txt_SiteUrl, 1, 0);
            pnl_Settings.Controls.Add(new Label { Text = "Company" }, 0, 1);
            pnl_Settings.Controls.Add(txt_Company, 1, 1);
            pnl_Settings.Controls.Add(new Label { Text = "SCD code" }, 0, 2);
            pnl_Settings.Controls.Add(txt_ScdCode, 1, 2);
            txt_SiteUrl.Dock = txt_Company.Dock = txt_ScdCode.Dock = DockStyle.Fill;

            btn_Save.Text = "Save";
            btn_Save.Click += btn_Save_Click;
            pnl_Jobs.Dock = DockStyle.Fill;
            pnl_Jobs.Controls.Add(btn_Save);

            lbl_Status.Dock = DockStyle.Bottom;
            lbl_Status.Height = 40;

            Controls.Add(pnl_Jobs);
            Controls.Add(pnl_Settings);
            Controls.Add(lbl_Status);

            Load += frm_Main_Load;
        }

        private void frm_Main_Load(object sender, EventArgs e)
        {
            AppSettings.ReadSettings();
            AppSettings.ReadSettingsService();
            txt_SiteUrl.Text = AppSettings.site_url;
            txt_Company.Text = AppSettings.company;
            txt_ScdCode.Text = AppSettings.scd_code;
        }

        private void btn_Save_Click(object sender, EventArgs e)
        {
            AppSettings.site_url = txt_SiteUrl.Text;
            AppSettings.company = txt_Company.Text;
            AppSettings.scd_code = txt_ScdCode.Text;
            AppSettings.SaveSettings();
            lbl_Status.Text = "Settings saved.";
        }
    }
}
