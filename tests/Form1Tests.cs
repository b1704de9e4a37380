/*
 * Drives Form1 through its private event handlers by reflection, mostly without showing it, and
 * checks the setting string, code images, files and dialogs those handlers produce. Find, All and
 * Run reach controls and handlers by name, and RunAnswering answers modal dialogs from a timer so
 * that handlers blocked in ShowDialog can finish. The expected strings share one layout: a
 * 13-character prefix, then the hex of a 38-byte block. In that block, bytes 0-3 are option bytes,
 * the preamble starts at byte 4, the postamble at byte 20, and find and replace sit at bytes 36
 * and 37. Save writes this same block and Open reads it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace MS852W_GenerateSettings.Tests
{
    public class Form1Tests
    {
        /// <summary>
        /// Combo boxes the tests expect to be enabled only while dongleMode is at index 0;
        /// dongleMode itself is the switch, so it is left out.
        /// </summary>
        static readonly string[] HidControls = { "terminator", "encoding", "kbBlockDelay", "kbCharDelay", "kbCase", "kbLanguage", "preambleEZAppend", "postambleEZAppend" };

        /// <summary>
        /// Searches nested containers too; a missing name throws IndexOutOfRangeException from [0]
        /// instead of returning null, and a wrong type throws InvalidCastException.
        /// </summary>
        static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        static void Run(Form form, string handler, EventArgs args = null)
        {
            // Handlers are private, so they are found with NonPublic binding and called with a
            // null sender. A misspelled name makes GetMethod return null and the call throw
            // NullReferenceException, and anything the handler throws arrives wrapped in
            // TargetInvocationException.
            form.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, new object[] { null, args ?? EventArgs.Empty });
        }

        static IEnumerable<Control> All(Control parent)
        {
            // Pre-order walk: each control comes before its own children, so the order follows the
            // tree as laid out, which Choose's ElementAt(1) depends on.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));
        }

        // Runs the handler while a timer answers each dialog that it opens: with the next answer
        // given, else by closing it. Returns each message box's text, or the dialog's title.
        static List<string> RunAnswering(Form1 form, string handler, params Action<Form>[] answers)
        {
            // Dialogs already handled; a dialog stays open and visible across several ticks, so
            // without this list it would be answered again.
            List<Form> seen = new List<Form>();
            List<string> texts = new List<string>();
            // A Windows Forms timer ticks on this thread, so ticks run only while a modal dialog's
            // message loop is pumping inside the handler; disposing the timer after Run returns
            // stops any later ticks.
            using (System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    // Any visible form other than Form1 that has not been seen counts as the new
                    // dialog.
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible && !seen.Contains(f));
                    if (dialog == null)
                        return;
                    seen.Add(dialog);
                    // Forms with a private msgbox_text field are treated as message boxes and
                    // report that text; others, such as file dialogs, report their title.
                    FieldInfo message = dialog.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
                    texts.Add(message != null ? (string)message.GetValue(dialog) : dialog.Text);
                    // Answers are used in the order dialogs appear, so the first dialog gets
                    // answers[0]; with no answers, as in the validation tests, every dialog is
                    // simply closed.
                    if (texts.Count <= answers.Length)
                        answers[texts.Count - 1](dialog);
                    else
                        dialog.Close();
                };
                timer.Start();
                // Blocks until the handler returns, which requires the timer to have closed every
                // modal dialog the handler opened.
                Run(form, handler);
            }
            return texts;
        }

        // Answers a save or open dialog with the path, returning the file name it offered.
        static Action<Form> Choose(string path, Action<string> offered)
        {
            return dialog =>
            {
                // Takes the file-name box to be the second ComboBox in pre-order, so this depends
                // on the dialog's control layout.
                ComboBox fileName = All(dialog).OfType<ComboBox>().ElementAt(1);
                // Reports what the dialog suggested before it is overwritten, so Save's default
                // name can be checked.
                offered(fileName.Text);
                fileName.Text = path;
                // Clicking Save or Open accepts the path and closes the dialog, which lets the
                // handler continue.
                All(dialog).OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
            };
        }

        static string Generate(Form1 form)
        {
            Run(form, "buttonGenerate_Click");
            // A refused generate leaves this box empty, so callers can tell success from refusal.
            return Find<TextBox>(form, "settingStringTextBox").Text;
        }

        static string TempFile(byte[] content)
        {
            // A GUID in N format gives 32 hex digits with no hyphens, so each test gets its own
            // file; with null content no file is created, which leaves Save to create it.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".MS852W");
            if (content != null)
                File.WriteAllBytes(path, content);
            return path;
        }

        [Fact]
        public void StartShowsDefaultsWithHidOptionsEnabled()
        {
            using (Form1 form = new Form1())
            {
                foreach (string name in HidControls.Concat(new[] { "dongleMode" }))
                {
                    Assert.Equal(0, Find<ComboBox>(form, name).SelectedIndex);
                    Assert.True(Find<ComboBox>(form, name).Enabled);
                }
                Assert.True(Find<RadioButton>(form, "QRCodeRadioButton").Checked);
                Assert.Equal("Untitled", Find<TextBox>(form, "settingNameTextBox").Text);
            }
        }

        [Fact]
        public void GenerateQrCodeShowsPrefixedHexAndPicture()
        {
            using (Form1 form = new Form1())
            {
                // Expected: the prefix, eight hex digits for four zero option bytes, then 68 F's
                // for the other 34 bytes, all 0xFF with empty text fields: 4 + 34 = 38 bytes.
                Assert.Equal("//LMS852W2600" + "00000000" + new string('F', 68), Generate(form));
                Panel panel = Find<Panel>(form, "CodePanel");
                // QR output is one label followed by one picture.
                Assert.Equal(2, panel.Controls.Count);
                Assert.Equal(Find<TextBox>(form, "settingStringTextBox").Text, ((Label)panel.Controls[0]).Text);
                Assert.NotNull(((PictureBox)panel.Controls[1]).Image);
            }
        }

        [Fact]
        public void GenerateCode128ShowsHeaderChangedChunksAndChecksum()
        {
            using (Form1 form = new Form1())
            {
                Find<RadioButton>(form, "Code128RadioButton").Checked = true;
                Find<CheckBox>(form, "vibrationEnabledCheckbox").Checked = true;

                // One header line, then only the chunk at offset 00, whose option bytes vibration
                // changed to 00 02 00 00, then a trailer; every line ends with \n, including the
                // last.
                string[] codes = { "//lms852w1d", "//0000020000", "//lms852wxde20" };
                Assert.Equal(string.Join("\n", codes) + "\n", Generate(form));
                Control[] panel = Find<Panel>(form, "CodePanel").Controls.Cast<Control>().ToArray();
                Assert.Equal(codes, panel.OfType<Label>().Select(l => l.Text));
                // Each code adds a label and then a picture, so three codes make six alternating
                // controls.
                Assert.Equal(6, panel.Length);
                for (int i = 0; i < panel.Length; i += 2)
                {
                    Assert.IsType<Label>(panel[i]);
                    Assert.NotNull(((PictureBox)panel[i + 1]).Image);
                }
            }
        }

        /// <summary>
        /// An escaped byte plus 16 characters is 17 bytes, one over the 16-byte preamble limit, and
        /// the postamble case uses 17 plain characters. \0 and \4 lack a second hex digit, \zz is
        /// not hex, "ab" and \621 are more than one byte, and find and replace must be given
        /// together.
        /// </summary>
        [Theory]
        [InlineData("\\0D0123456789abcdef", "", "", "", "Preamble Length Overflow!")]
        [InlineData("", "0123456789abcdefg", "", "", "Postamble Length Overflow!")]
        [InlineData("\\0", "", "", "", "Preamble field invalid!")]
        [InlineData("", "\\zz", "", "", "Postamble field invalid!")]
        [InlineData("", "", "ab", "b", "Find field invalid!")]
        [InlineData("", "", "\\4", "b", "Find field invalid!")]
        [InlineData("", "", "a", "\\621", "Replace field invalid!")]
        [InlineData("", "", "a", "", "Replace field empty!")]
        [InlineData("", "", "", "b", "Find field empty!")]
        public void GenerateRefusesInvalidInput(string preamble, string postamble, string find, string replace, string message)
        {
            using (Form1 form = new Form1())
            {
                // Generating once first fills the text box, so the final check shows that a
                // refused generate clears earlier output.
                Generate(form);
                Find<TextBox>(form, "preambleTextBox").Text = preamble;
                Find<TextBox>(form, "postambleTextBox").Text = postamble;
                Find<TextBox>(form, "findTextBox").Text = find;
                Find<TextBox>(form, "replaceTextBox").Text = replace;

                List<string> messages = RunAnswering(form, "buttonGenerate_Click");

                // Exactly one dialog must open; StartsWith allows more text after the message.
                Assert.StartsWith(message, Assert.Single(messages));
                Assert.Equal("", Find<TextBox>(form, "settingStringTextBox").Text);
            }
        }

        [Fact]
        public void EzFuncCodeAppendsEscapeAndResets()
        {
            using (Form1 form = new Form1())
            {
                Find<ComboBox>(form, "preambleEZAppend").SelectedIndex = 1;
                Find<ComboBox>(form, "postambleEZAppend").SelectedIndex = 38;

                // Each selection appends its escape to the matching text box, and the combo
                // returns to index 0.
                Assert.Equal("\\80", Find<TextBox>(form, "preambleTextBox").Text);
                Assert.Equal("\\AF", Find<TextBox>(form, "postambleTextBox").Text);
                Assert.Equal(0, Find<ComboBox>(form, "preambleEZAppend").SelectedIndex);
                Assert.Equal(0, Find<ComboBox>(form, "postambleEZAppend").SelectedIndex);
            }
        }

        [Fact]
        public void UsbInterfaceOutsideHidLocksAndSkipsHidFields()
        {
            using (Form1 form = new Form1())
            {
                ComboBox dongleMode = Find<ComboBox>(form, "dongleMode");
                dongleMode.SelectedIndex = 1;
                // Index 1 disables every HID combo, and index 0 enables them all again.
                Assert.All(HidControls, name => Assert.False(Find<ComboBox>(form, name).Enabled));
                dongleMode.SelectedIndex = 0;
                Assert.All(HidControls, name => Assert.True(Find<ComboBox>(form, name).Enabled));

                Find<ComboBox>(form, "terminator").SelectedIndex = 1;
                Find<ComboBox>(form, "kbCase").SelectedIndex = 1;
                Find<ComboBox>(form, "kbLanguage").SelectedIndex = 1;
                dongleMode.SelectedIndex = 2;
                // Nonzero HID choices made while the combos were enabled leave no trace once
                // dongleMode is 2: the options read 10 00 00 00, carrying only the dongle value in
                // the first byte.
                Assert.StartsWith("//LMS852W2600" + "10000000", Generate(form));
            }
        }

        [Fact]
        public void OptionsLandInTheirBits()
        {
            using (Form1 form = new Form1())
            {
                Find<CheckBox>(form, "goodReadBeepCheckbox").Checked = false;
                Find<CheckBox>(form, "vibrationEnabledCheckbox").Checked = true;
                Find<CheckBox>(form, "autoSensingCheckbox").Checked = false;
                Find<ComboBox>(form, "terminator").SelectedIndex = 3;
                Find<ComboBox>(form, "encoding").SelectedIndex = 2;
                Find<ComboBox>(form, "kbBlockDelay").SelectedIndex = 5;
                Find<ComboBox>(form, "kbCharDelay").SelectedIndex = 4;
                Find<ComboBox>(form, "kbCase").SelectedIndex = 2;
                Find<ComboBox>(form, "kbLanguage").SelectedIndex = 12;

                // OpenFillsEveryFieldFromFile reads these same four bytes, 00 5F A5 0C, back into
                // exactly these settings, so save and open agree on every field.
                Assert.StartsWith("//LMS852W2600" + "005FA50C", Generate(form));
            }
        }

        [Fact]
        public void PreambleFitsSixteenStoredBytesAndPostambleStartsAtTwenty()
        {
            using (Form1 form = new Form1())
            {
                Find<TextBox>(form, "preambleTextBox").Text = "\\0D" + new string('a', 15);
                Find<TextBox>(form, "postambleTextBox").Text = "B";

                // The preamble fills bytes 4-19 with 0D plus fifteen 0x61. The postamble byte 0x42
                // lands at byte 20 with no separator, and bytes 21-37 stay 0xFF, which is 34 F's.
                string expected = "0D" + string.Concat(Enumerable.Repeat("61", 15)) + "42" + new string('F', 34);
                // Skips the 13-character prefix and the 8 hex digits of the option bytes.
                Assert.Equal(expected, Generate(form).Substring(13 + 8));
            }
        }

        [Fact]
        public void Code128ChunksStartEvenPadAtTheEndAndChecksumIsHighByteFirst()
        {
            using (Form1 form = new Form1())
            {
                Find<RadioButton>(form, "Code128RadioButton").Checked = true;
                Find<TextBox>(form, "preambleTextBox").Text = "\\FFA";
                Find<TextBox>(form, "postambleTextBox").Text = "C";
                Find<TextBox>(form, "findTextBox").Text = "a";
                Find<TextBox>(form, "replaceTextBox").Text = "b";

                // Each chunk line is // plus a lowercase offset byte and four data bytes. Offset
                // 0x04 holds FF 41 from \FFA, and 0x14 (20) holds 43 from C. Offset 0x24 (36)
                // holds find 61 and replace 62, then 00 00 past the 38-byte end. Ranges that equal
                // the defaults, such as the 00 option bytes, get no line.
                Assert.Equal("//lms852w1d\n//04ff41ffff\n//1443ffffff\n//2461620000\n//lms852wxe0d7\n", Generate(form));
            }
        }

        [Fact]
        public void SaveWritesSettingsToChosenFile()
        {
            using (Form1 form = new Form1())
            {
                Find<TextBox>(form, "settingNameTextBox").Text = "scanner1";
                Find<TextBox>(form, "preambleTextBox").Text = "\\0D";
                string path = TempFile(null);
                string offered = null;

                // Answers the save dialog with the temp path and records the name the dialog
                // offered.
                RunAnswering(form, "saveToolStripMenuItem_Click", Choose(path, name => offered = name));

                Assert.Equal("scanner1", offered);
                string hex = string.Concat(File.ReadAllBytes(path).Select(b => b.ToString("X2")));
                // The file holds the raw 38 bytes, and their hex equals the QR text without its
                // 13-character prefix.
                Assert.Equal(Generate(form).Substring(13), hex);
                File.Delete(path);
            }
        }

        [Fact]
        public void SaveWritesNothingForInvalidInput()
        {
            using (Form1 form = new Form1())
            {
                Find<TextBox>(form, "findTextBox").Text = "a";

                List<string> dialogs = RunAnswering(form, "saveToolStripMenuItem_Click");

                // The validation message is the only dialog, so the save dialog never opens.
                Assert.StartsWith("Replace field empty!", Assert.Single(dialogs));
            }
        }

        [Fact]
        public void OpenFillsEveryFieldFromFile()
        {
            // Builds a 38-byte block of 0xFF holding options 00 5F A5 0C, a preamble of FF 41 from
            // byte 4, a postamble of 42 43 at byte 20, find 61 at byte 36 and replace 62 at byte
            // 37.
            byte[] content = Enumerable.Repeat((byte)0xFF, 38).ToArray();
            new byte[] { 0x00, 0x5F, 0xA5, 0x0C, 0xFF, 0x41 }.CopyTo(content, 0);
            new byte[] { 0x42, 0x43 }.CopyTo(content, 20);
            new byte[] { 0x61, 0x62 }.CopyTo(content, 36);
            string path = TempFile(content);
            using (Form1 form = new Form1())
            {
                RunAnswering(form, "openToolStripMenuItem_Click", Choose(path, name => { }));

                Assert.False(Find<CheckBox>(form, "goodReadBeepCheckbox").Checked);
                Assert.True(Find<CheckBox>(form, "vibrationEnabledCheckbox").Checked);
                Assert.False(Find<CheckBox>(form, "autoSensingCheckbox").Checked);
                Assert.Equal(new[] { 0, 3, 2, 5, 4, 2, 12 }, new[] { "dongleMode", "terminator", "encoding", "kbBlockDelay", "kbCharDelay", "kbCase", "kbLanguage" }.Select(name => Find<ComboBox>(form, name).SelectedIndex));
                // Bytes read back as \XX escapes even when they are printable. The 0xFF at byte 4
                // does not appear in the preamble, and the setting name becomes the file name
                // including its extension.
                Assert.Equal(new[] { "\\41", "\\42\\43", "\\61", "\\62", Path.GetFileName(path) }, new[] { "preambleTextBox", "postambleTextBox", "findTextBox", "replaceTextBox", "settingNameTextBox" }.Select(name => Find<TextBox>(form, name).Text));
            }
            File.Delete(path);
        }

        [Fact]
        public void OpenReportsValueOutOfRange()
        {
            byte[] content = Enumerable.Repeat((byte)0xFF, 38).ToArray();
            // Only the first option byte differs from a block that otherwise reads back, so this
            // value is what causes the error.
            content[0] = 0x18;
            string path = TempFile(content);
            using (Form1 form = new Form1())
            {
                List<string> dialogs = RunAnswering(form, "openToolStripMenuItem_Click", Choose(path, name => { }));

                // dialogs[0] is the open dialog's title, and dialogs[1] is the error message box.
                Assert.Equal(2, dialogs.Count);
                Assert.StartsWith("Error: Could not read file from disk.", dialogs[1]);
            }
            File.Delete(path);
        }

        [Fact]
        public void PrintPageDrawsPanelCodesInOrder()
        {
            using (Form1 form = new Form1())
            using (Bitmap page = new Bitmap(400, 600))
            {
                Find<RadioButton>(form, "Code128RadioButton").Checked = true;
                Generate(form);
                PageSettings settings = new PageSettings();
                // PageSettings.PrintableArea has no public setter, so its backing field is set to
                // give the handler a 400 x 600 area without a printer.
                typeof(PageSettings).GetField("printableArea", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(settings, new RectangleF(0, 0, 400, 600));
                using (Graphics graphics = Graphics.FromImage(page))
                {
                    graphics.Clear(Color.White);
                    Run(form, "myPrintDocument_PrintPage", new PrintPageEventArgs(graphics, Rectangle.Empty, Rectangle.Empty, settings));
                }

                // Expected layout: items drawn at x = 20 starting at y = 20, each taking its
                // height plus 5, with pictures taking 20 px more.
                int top = 20;
                foreach (Control control in Find<Panel>(form, "CodePanel").Controls)
                {
                    if (control is PictureBox)
                    {
                        Bitmap code = (Bitmap)((PictureBox)control).Image;
                        // Row 15 of each picture must match the page pixel for pixel as dark or
                        // light, over at most the control's width.
                        for (int x = 0; x < Math.Min(code.Width, control.Width); ++x)
                            Assert.Equal(code.GetPixel(x, 15).R < 128, page.GetPixel(20 + x, top + 15).R < 128);
                        top += 20;
                    }
                    else
                    {
                        // A label only needs some dark pixel inside its box, because text
                        // rendering varies.
                        Assert.Contains(Enumerable.Range(top, control.Height), y => Enumerable.Range(20, control.Width).Any(x => page.GetPixel(x, y).R < 128));
                    }
                    top += control.Height + 5;
                }
            }
        }

        [Fact]
        public void AboutShowsNameAndVersionAndOkCloses()
        {
            using (Form1 form = new Form1())
            {
                // Run returns while the about box is still open, so the box is shown modeless and
                // can be found through OpenForms.
                Run(form, "aboutToolStripMenuItem_Click");

                AboutBox1 about = Application.OpenForms.OfType<AboutBox1>().Single();
                string[] texts = All(about).Select(c => c.Text).ToArray();
                // AboutBox1 shows the assembly name, which these tests expect to be
                // GenerateSettings.
                Assert.Contains("GenerateSettings", texts);
                Assert.Contains("Version " + typeof(Form1).Assembly.GetName().Version, texts);
                Find<Button>(about, "okButton").PerformClick();
                // Closing a modeless form disposes it, so IsDisposed proves that OK closed the
                // box.
                Assert.True(about.IsDisposed);
            }
        }

        [Fact]
        public void ExitClosesTheWindows()
        {
            Form1 form = new Form1();
            // The handler runs once the form is shown inside Application.Run; Run returning with
            // the form disposed shows that exit closed the form and ended the loop.
            form.Shown += delegate { Run(form, "exitToolStripMenuItem_Click"); };

            Application.Run(form);

            Assert.True(form.IsDisposed);
        }
    }
}
