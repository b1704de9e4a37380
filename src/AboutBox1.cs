/*
 * Shows the assembly's name and version in the designer-built labels, which are filled after
 * InitializeComponent creates them; OK closes the form.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

namespace MS852W_GenerateSettings
{
    public partial class AboutBox1 : Form
    {
        public AboutBox1()
        {
            InitializeComponent();
            AssemblyName assemblyName = typeof(AboutBox1).Assembly.GetName();
            labelProductName.Text = assemblyName.Name;
            labelVersion.Text = "Version " + assemblyName.Version;
        }

        private void okButton_Click(object sender, EventArgs e)
        {
            Close();
        }
    }
}
