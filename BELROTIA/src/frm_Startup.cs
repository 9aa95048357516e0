using BELROTIA.Common;
using System;
using System.Windows.Forms;

namespace BELROTIA
{
    /// <summary>
    /// Lets the user pick the instance among the lines of config.ini; the default instance comes
    /// selected.
    /// </summary>
    public class frm_Startup : Form
    {
        internal ListBox lst_Instances = new ListBox();
        internal Button btn_OK = new Button();

        public frm_Startup(string[] lines)
        {
            Text = "BELROTIA - choose the instance";
            StartPosition = FormStartPosition.CenterScreen;

            lst_Instances.Dock = DockStyle.Fill;
            lst_Instances.Items.AddRange(lines);
            // If the default name is not among the lines, nothing comes selected.
            lst_Instances.SelectedItem = AppSettings.default_instance_name;

            btn_OK.Text = "OK";
            btn_OK.Dock = DockStyle.Bottom;
            btn_OK.Click += btn_OK_Click;

            Controls.Add(lst_Instances);
            Controls.Add(btn_OK);
            AcceptButton = btn_OK;
        }

        private void btn_OK_Click(object sender, EventArgs e)
        {
            // With nothing selected, OK keeps the instance name already set and still closes.
            if (lst_Instances.SelectedItem != null)
            {
                AppSettings.instance_name = lst_Instances.SelectedItem.ToString();
            }
            Close();
        }
    }
}
