using System;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MS852W_GenerateSettings.Tests
{
    public class Form1Tests
    {
        static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        static void Run(Form form, string handler)
        {
            form.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, EventArgs.Empty });
        }

        [Fact]
        public void GenerateQrCodeShowsPrefixedHexAndPicture()
        {
            using (Form1 form = new Form1())
            {
                Run(form, "buttonGenerate_Click");

                Assert.Equal("//LMS852W2600" + "00000000" + new string('F', 68), Find<TextBox>(form, "settingStringTextBox").Text);
                Panel panel = Find<Panel>(form, "CodePanel");
                Assert.Equal(2, panel.Controls.Count);
                Assert.Equal(Find<TextBox>(form, "settingStringTextBox").Text, ((Label)panel.Controls[0]).Text);
                Assert.NotNull(((PictureBox)panel.Controls[1]).Image);
            }
        }
    }
}
