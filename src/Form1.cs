/*
 * Turns the form's scanner options into a fixed 38-byte settings block and shows it as scannable
 * codes, saves it to a file or loads it back from one. scanSettings is the only writer of
 * settingsByteArray: it validates the fields, fills the block and returns false after showing a
 * message if any field is invalid. The Generate handler and Save both call it first and then read
 * the block, so the array is only meaningful straight after a true result. Generate renders either
 * one QR code holding the whole block or a run of Code 128 labels holding its changed 4-byte
 * chunks plus a checksum. Open decodes a saved block back into the controls, and Print draws
 * whatever is in CodePanel.
 */
using System;
using System.Windows.Forms;
using MessagingToolkit.QRCode.Codec;
using System.IO;
using System.Drawing.Printing;
using System.Drawing;
using System.Text;
using GenCode128;

namespace MS852W_GenerateSettings
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Layout: [0] interface mode, [1..3] packed option bits, [4..19] preamble (16 bytes),
        /// [20..35] postamble (16 bytes), [36] find byte, [37] replace byte; 0xFF marks an unused
        /// slot from index 4 on.
        /// </summary>
        private byte[] settingsByteArray = new byte[38];
        /// <summary>
        /// One backslash-hex token per non-blank item of the EZ Func Code lists, by position: list
        /// item n uses entry n-1, and both hold 38 entries. Each token goes into the preamble or
        /// postamble text, where scanSettings parses it as one byte.
        /// </summary>
        string[] functionCodesMapping = new string[]
        {
            "\\80",
            "\\81",
            "\\82",
            "\\83",
            "\\84",
            "\\85",
            "\\86",
            "\\87",
            "\\88",
            "\\89",
            "\\8A",
            "\\8B",

            "\\94",
            "\\95",
            "\\96",
            "\\97",
            "\\98",
            "\\99",
            "\\9A",
            "\\9B",
            "\\9C",
            "\\9D",
            "\\9E",
            "\\9F",
            "\\A0",
            "\\A1",
            "\\A2",
            "\\A3",
            "\\A4",
            "\\A6",
            "\\A7",
            "\\A8",
            "\\A9",
            "\\AA",
            "\\AB",
            "\\AC",
            "\\AE",
            "\\AF"
        };
        /// <summary>
        /// Selecting index 0 on every list gives each field a value before the first scanSettings
        /// call. dongleMode going from -1 to 0 also raises its SelectedIndexChanged handler, which
        /// enables the HID fields.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            dongleMode.SelectedIndex = 0;
            terminator.SelectedIndex = 0;
            encoding.SelectedIndex = 0;
            kbBlockDelay.SelectedIndex = 0;
            kbCharDelay.SelectedIndex = 0;
            kbCase.SelectedIndex = 0;
            kbLanguage.SelectedIndex = 0;
            preambleEZAppend.SelectedIndex = 0;
            postambleEZAppend.SelectedIndex = 0;
        }

        /// <summary>
        /// Rebuilds settingsByteArray from the controls in block order and returns true only when
        /// every field passes. On false the array may be half-written, so callers must not use it.
        /// </summary>
        bool scanSettings()
        {
            byte dongleModeByte = 0;
            byte settingsByte1 = 0;
            byte settingsByte2 = 0;
            byte settingsByte3 = 0;
            byte[] convertedCharToByte;
            string byteString;

            // Resetting to 0xFF first makes every preamble, postamble and find/replace slot that
            // is not written below read as unused.
            for(int i = 0; i < settingsByteArray.Length; ++i)
            {
                settingsByteArray[i] = 0xFF;
            }

            // The interface index sits in bits 3-4 of byte 0, so CDC (SPP) at index 1 gives 0x08
            // and OPOS at index 2 gives 0x10.
            dongleModeByte |= (byte)(dongleMode.SelectedIndex << 3);
            // Byte 1 bits 0 and 2 are set when their option is off, while bit 1 is set when
            // vibration is on. Open reverses each test the same way.
            if (goodReadBeepCheckbox.Checked == false)
                settingsByte1 |= (0x01); 
            if (vibrationEnabledCheckbox.Checked == true)
                settingsByte1 |= (0x02);
            if (autoSensingCheckbox.Checked == false)
                settingsByte1 |= (0x04);

            // The keyboard fields are packed only for HID. For other modes they stay 0 whatever
            // the lists show. Byte 1 takes the terminator in bits 3-4 and the encoding in bits
            // 5-6. Byte 2 takes block delay in bits 0-2, char delay in bits 3-5 and case in bits
            // 6-7. Byte 3 takes the language index.
            if(dongleMode.SelectedIndex == 0)
            {
                settingsByte1 |= (byte)(terminator.SelectedIndex << 3);
                settingsByte1 |= (byte)(encoding.SelectedIndex << 5);
                settingsByte2 |= (byte)(kbBlockDelay.SelectedIndex);
                settingsByte2 |= (byte)(kbCharDelay.SelectedIndex << 3);
                settingsByte2 |= (byte)(kbCase.SelectedIndex << 6);
                settingsByte3 |= (byte)(kbLanguage.SelectedIndex);
            }

            // count is the next free slot and starts after the four packed bytes, so the preamble
            // begins at index 4.
            int count = 0;
            settingsByteArray[count++] = dongleModeByte;
            settingsByteArray[count++] = settingsByte1;
            settingsByteArray[count++] = settingsByte2;
            settingsByteArray[count++] = settingsByte3;

            char[] preambleCharArray = preambleTextBox.Text.ToCharArray();
            for(int i = 0; i < preambleCharArray.Length; ++i)
            {
                // The limit is checked before each write, so slots 4..19 hold at most 16 bytes. A
                // 16-byte preamble passes, and a 17th byte stops with a message.
                if(count >= 20)
                {
                    MessageBox.Show("Preamble Length Overflow!");
                    return false;
                }
                if(preambleCharArray[i].Equals('\\'))
                {
                    // A backslash needs two hex digits after it. "\0D" passes, while a trailing
                    // "\0" or "\G1" fails because index i+2 must exist and both characters must be
                    // hex.
                    if(i + 2 >= preambleCharArray.Length || !Uri.IsHexDigit(preambleCharArray[i + 1]) || !Uri.IsHexDigit(preambleCharArray[i + 2]))
                    {
                        MessageBox.Show("Preamble field invalid!");
                        return false;
                    }
                    // i is moved onto the two digits and then onto the last one, so the loop's ++i
                    // continues after the token. "A\0D" therefore yields 0x41, 0x0D, two bytes
                    // against the 16-byte limit.
                    ++i;
                    byteString = new string(preambleCharArray, i, 2);
                    ++i;
                    settingsByteArray[count++] = Convert.ToByte(byteString, 16);
                }
                else
                {
                    // Plain characters are stored as one ASCII byte each. ASCIIEncoding
                    // substitutes '?' (0x3F) for characters outside 0..127.
                    convertedCharToByte = System.Text.Encoding.ASCII.GetBytes(preambleCharArray[i].ToString());
                    settingsByteArray[count++] = convertedCharToByte[0];
                }
            }

            // The postamble always starts at slot 20, whatever length the preamble had, and is
            // limited to slots 20..35 by the same rules.
            count = 20;
            char[] postambleCharArray = postambleTextBox.Text.ToCharArray();
            for (int i = 0; i < postambleCharArray.Length; ++i)
            {
                if (count >= 36)
                {
                    MessageBox.Show("Postamble Length Overflow!");
                    return false;
                }
                if (postambleCharArray[i].Equals('\\'))
                {
                    if (i + 2 >= postambleCharArray.Length || !Uri.IsHexDigit(postambleCharArray[i + 1]) || !Uri.IsHexDigit(postambleCharArray[i + 2]))
                    {
                        MessageBox.Show("Postamble field invalid!");
                        return false;
                    }
                    ++i;
                    string postambleByteString = new string(postambleCharArray, i, 2);
                    ++i;
                    settingsByteArray[count++] = Convert.ToByte(postambleByteString, 16);
                }
                else
                {
                    convertedCharToByte = System.Text.Encoding.ASCII.GetBytes(postambleCharArray[i].ToString());
                    settingsByteArray[count++] = convertedCharToByte[0];
                }
            }
            // Both boxes empty leaves bytes 36 and 37 at 0xFF. Exactly one filled box is rejected
            // in the else branch below.
            if(!(string.IsNullOrEmpty(findTextBox.Text)) || !(string.IsNullOrEmpty(replaceTextBox.Text)))
            {
                if(!(string.IsNullOrEmpty(findTextBox.Text)) && !(string.IsNullOrEmpty(replaceTextBox.Text)))
                {
                    count = 36;
                    char[] findCharArray = findTextBox.Text.ToCharArray();
                    char[] replaceCharArray = replaceTextBox.Text.ToCharArray();

                    // && binds tighter than ||, so this rejects either a backslash not followed by
                    // exactly two hex digits ("\4" or "\41x") or plain text longer than one
                    // character ("ab").
                    if(findCharArray[0].Equals('\\') && (findCharArray.Length != 3 || !Uri.IsHexDigit(findCharArray[1]) || !Uri.IsHexDigit(findCharArray[2])) || !(findCharArray[0].Equals('\\')) && findCharArray.Length > 1)
                    {
                        MessageBox.Show("Find field invalid!");
                        return false;
                    }
                    if(replaceCharArray[0].Equals('\\') && (replaceCharArray.Length != 3 || !Uri.IsHexDigit(replaceCharArray[1]) || !Uri.IsHexDigit(replaceCharArray[2])) || !(replaceCharArray[0].Equals('\\')) && replaceCharArray.Length > 1)
                    {
                        MessageBox.Show("Replace field invalid!");
                        return false;
                    }
                    // Find goes to slot 36 and replace to slot 37, each as one byte parsed from
                    // the hex digits or taken from the single ASCII character.
                    if(findCharArray[0].Equals('\\'))
                    {
                        byteString = new string(findCharArray, 1, 2);
                        settingsByteArray[count++] = Convert.ToByte(byteString, 16);
                    }
                    else
                    {
                        convertedCharToByte = System.Text.Encoding.ASCII.GetBytes(findCharArray[0].ToString());
                        settingsByteArray[count++] = convertedCharToByte[0];
                    }
                    if(replaceCharArray[0].Equals('\\'))
                    {
                        byteString = new string(replaceCharArray, 1, 2);
                        settingsByteArray[count++] = Convert.ToByte(byteString, 16);
                    }
                    else
                    {
                        convertedCharToByte = System.Text.Encoding.ASCII.GetBytes(replaceCharArray[0].ToString());
                        settingsByteArray[count++] = convertedCharToByte[0];
                    }
                }
                else
                {
                    if (!(string.IsNullOrEmpty(findTextBox.Text)) && string.IsNullOrEmpty(replaceTextBox.Text))
                    {
                        MessageBox.Show("Replace field empty! Must specify what to replace " + findTextBox.Text + " with!");
                        return false;
                    }
                    else
                    {
                        MessageBox.Show("Find field empty! Must specify what to find to replace with " + replaceTextBox.Text + "!");
                        return false;
                    }
                }
            }

            // Reaching here means every section fitted its slots and all escapes parsed.
            return true;
        }

        /// <summary>
        /// Runs scanSettings, then replaces CodePanel's contents and settingStringTextBox's text
        /// with codes for the new block. If validation fails, only the text box is cleared and the
        /// old codes stay in the panel.
        /// </summary>
        private void buttonGenerate_Click(object sender, EventArgs e)
        {
            if(scanSettings())
            {
                settingStringTextBox.Text = string.Empty;
                // The controls are copied out before Clear so they can still be disposed. Their
                // images are disposed too, because disposing a PictureBox does not release its
                // Image.
                Control[] oldCodes = new Control[CodePanel.Controls.Count];
                CodePanel.Controls.CopyTo(oldCodes, 0);
                CodePanel.Controls.Clear();
                foreach (Control oldCode in oldCodes)
                {
                    if (oldCode is PictureBox && ((PictureBox)oldCode).Image != null)
                        ((PictureBox)oldCode).Image.Dispose();
                    oldCode.Dispose();
                }
                if (QRCodeRadioButton.Checked)
                {
                    PictureBox qrcodePict = new PictureBox();
                    qrcodePict.Location = new System.Drawing.Point(38, 65);
                    qrcodePict.Name = "qrCodePicture";
                    qrcodePict.Size = new System.Drawing.Size(165, 165);

                    StringBuilder sb = new StringBuilder();
                    // The whole block follows the prefix as uppercase hex, two characters per byte
                    // (76 in all), and that single string is what the QR encoder receives.
                    sb.Append("//LMS852W2600");

                    for(int i = 0; i < settingsByteArray.Length; ++i)
                    {
                        sb.Append(settingsByteArray[i].ToString("X2"));
                    }

                    settingStringTextBox.Text = sb.ToString();

                    Label qrCode = new Label();
                    qrCode.AutoSize = true;
                    qrCode.Location = new System.Drawing.Point(38, 5);
                    qrCode.Size = new System.Drawing.Size(165, 0);
                    qrCode.MaximumSize = new System.Drawing.Size(165, 0);
                    qrCode.Text = settingStringTextBox.Text;
                    CodePanel.Controls.Add(qrCode);

                    QRCodeEncoder encoder = new QRCodeEncoder();
                    Bitmap img = encoder.Encode(sb.ToString());
                    qrcodePict.Image = img;

                    CodePanel.Controls.Add(qrcodePict);
                }
                else
                {
                    // Layout in pixels: each label is 13 high with a 30-high barcode under it, and
                    // each label/barcode pair after the first starts 40 lower. Labels therefore
                    // sit at y = 2, 55, 108 and so on.
                    int lineHeight = 30;
                    int lineSpace = 10;
                    int yMarginPos = 2;
                    int labelHeight = 13;

                    // A chunk starts at least four indexes after the previous one, so 38 bytes
                    // produce at most 10 chunks, well under 20.
                    string[] chunkCodes = new string[20];
                    int arrayCounter = 0;

                    StringBuilder sb;
                    for (int i = 0; i < settingsByteArray.Length; ++i)
                    {
                        // A byte "differs" when the first four are non-zero or later ones are not
                        // 0xFF. Only chunks containing such a byte are emitted, so unchanged
                        // ranges cost no barcode.
                        if ((i < 4 && settingsByteArray[i] != 0x00) || (!(i < 4) && settingsByteArray[i] != 0xFF))
                        {
                            sb = new StringBuilder();
                            // Chunks start on an even offset. If byte 5 alone differs, i drops
                            // back to 4 and the chunk holds bytes 4..7. Byte 4 was already checked
                            // and skipped, so no byte is covered twice.
                            if(i % 2 == 1) i--;
                            sb.Append("//");
                            sb.Append(i.ToString("x2"));
                            // The first three appends advance i and the fourth does not, leaving i
                            // on the chunk's last byte. The outer ++i then resumes at start+4.
                            for (int j = 0; j < 4; ++j)
                            {
                                if(i < settingsByteArray.Length)
                                {
                                    if (j < 3)
                                        sb.Append(settingsByteArray[i++].ToString("x2"));
                                    else
                                        sb.Append(settingsByteArray[i].ToString("x2"));
                                }
                                else
                                {
                                    // Past the end of the block the chunk is padded with "00". The
                                    // chunk at 36 becomes "//24" + [36] + [37] + "0000".
                                    sb.Append("00");
                                }
                            }
                            chunkCodes[arrayCounter++] = sb.ToString();
                        }
                    }

                    // A fixed header code goes first, before the data chunks, both in the panel
                    // and in the text box.
                    Label settingCodeLabel = new Label();
                    settingCodeLabel.AutoSize = true;
                    settingCodeLabel.Location = new System.Drawing.Point(2, yMarginPos);
                    settingCodeLabel.Size = new System.Drawing.Size(58, labelHeight);
                    settingCodeLabel.Text = "//lms852w1d";
                    CodePanel.Controls.Add(settingCodeLabel);
                    settingStringTextBox.AppendText(settingCodeLabel.Text);
                    settingStringTextBox.AppendText("\n");

                    PictureBox settingCodePicture = new PictureBox();
                    // yMarginPos is advanced inside each Location expression, so the order of
                    // these statements sets the vertical layout.
                    settingCodePicture.Location = new System.Drawing.Point(2, yMarginPos += labelHeight);
                    settingCodePicture.Size = new System.Drawing.Size(200, lineHeight);
                    Image img = Code128Rendering.MakeBarcodeImage(settingCodeLabel.Text, 1, true);
                    settingCodePicture.Image = img;
                    CodePanel.Controls.Add(settingCodePicture);

                    // Each chunk gets its label text, a line in settingStringTextBox and a barcode
                    // rendered from the same string.
                    for(int i = 0; i < arrayCounter; ++i)
                    {
                        Label funcCodeLabel = new Label();
                        funcCodeLabel.AutoSize = true;
                        funcCodeLabel.Location = new System.Drawing.Point(2, yMarginPos += (lineHeight + lineSpace));
                        funcCodeLabel.Size = new System.Drawing.Size(58, labelHeight);
                        funcCodeLabel.Text = chunkCodes[i];
                        CodePanel.Controls.Add(funcCodeLabel);
                        settingStringTextBox.AppendText(funcCodeLabel.Text);
                        settingStringTextBox.AppendText("\n");

                        PictureBox funcCodePicture = new PictureBox();
                        funcCodePicture.Location = new System.Drawing.Point(2, yMarginPos += labelHeight);
                        funcCodePicture.Size = new System.Drawing.Size(200, lineHeight);
                        img = Code128Rendering.MakeBarcodeImage(chunkCodes[i], 1, true);
                        funcCodePicture.Image = img;
                        CodePanel.Controls.Add(funcCodePicture);
                    }

                    // All 38 bytes are summed (at most 38 × 255 = 9690) and then negated in two's
                    // complement. The low 16 bits of sum plus checksum are then zero: a sum of
                    // 0x1234 gives 0xEDCC.
                    int checksum = 0;
                    for (int i = 0; i < settingsByteArray.Length; i++)
                    {
                        checksum += settingsByteArray[i];
                    }
                    checksum = ~checksum+1;

                    StringBuilder checksumBuilder = new StringBuilder();
                    checksumBuilder.Append("//lms852wx");
                    // The high byte and then the low byte of the negated sum are written as four
                    // lowercase hex digits after the prefix.
                    checksumBuilder.Append(((byte)(checksum >> 8)).ToString("x2"));
                    checksumBuilder.Append(((byte)(checksum)).ToString("x2"));
                    Label checksumCodeLabel = new Label();
                    checksumCodeLabel.AutoSize = true;
                    checksumCodeLabel.Location = new System.Drawing.Point(2, yMarginPos += (lineHeight + lineSpace));
                    checksumCodeLabel.Size = new System.Drawing.Size(58, labelHeight);
                    checksumCodeLabel.Text = checksumBuilder.ToString();
                    CodePanel.Controls.Add(checksumCodeLabel);
                    settingStringTextBox.AppendText(checksumCodeLabel.Text);
                    settingStringTextBox.AppendText("\n");

                    PictureBox checksumCodePicture = new PictureBox();
                    checksumCodePicture.Location = new System.Drawing.Point(2, yMarginPos += labelHeight);
                    checksumCodePicture.Size = new System.Drawing.Size(200, lineHeight);
                    img = Code128Rendering.MakeBarcodeImage(checksumCodeLabel.Text, 1, true);
                    checksumCodePicture.Image = img;
                    CodePanel.Controls.Add(checksumCodePicture);
                }
            }
            else
            {
                settingStringTextBox.Text = string.Empty;
            }
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            AboutBox1 about = new AboutBox1();
            about.Show();
        }

        #region File Methods
        /// <summary>
        /// Shows an open dialog and decodes the first 38 bytes of the chosen file into the
        /// controls. This reverses scanSettings' packing. Any exception from reading or from
        /// setting a control is shown as a message, and controls already set keep their new values.
        /// </summary>
        private void openToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Stream myStream = null;
            OpenFileDialog openFileDialog1 = new OpenFileDialog();

            openFileDialog1.InitialDirectory = "c:\\";
            openFileDialog1.Filter = "MS852W files|*.MS852W|All files (*.*)|*.*";
            openFileDialog1.FilterIndex = 1;
            openFileDialog1.RestoreDirectory = true;
            
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    if ((myStream = openFileDialog1.OpenFile()) != null)
                    {
                        using (myStream)
                        {
                            // The buffer starts as zeros, so a file shorter than 38 bytes leaves
                            // the unread tail as 0x00.
                            byte[] settingFile = new byte[38];
                            int count = 0;

                            myStream.Read(settingFile, 0, settingFile.Length);

                            byte dongleModeByte = settingFile[count++];
                            byte settingsByte1 = settingFile[count++];
                            byte settingsByte2 = settingFile[count++];
                            byte settingsByte3 = settingFile[count++];

                            // Setting dongleMode raises its SelectedIndexChanged handler, which
                            // enables or disables the HID fields before they are filled. A decoded
                            // index past a list's last item makes the SelectedIndex setter throw,
                            // and the catch below reports it.
                            dongleMode.SelectedIndex = ((dongleModeByte >> 3) & 0x03);
                            // The inverted sense matches scanSettings: bit 0 and bit 2 clear mean
                            // the option is on, and bit 1 set means vibration is on.
                            if((settingsByte1 & 0x01) == 0)
                                goodReadBeepCheckbox.Checked = true;
                            else
                                goodReadBeepCheckbox.Checked = false;
                            if(((settingsByte1 >> 1) & 0x01) == 0)
                                vibrationEnabledCheckbox.Checked = false;
                            else
                                vibrationEnabledCheckbox.Checked = true;
                            if(((settingsByte1 >> 2) & 0x01) == 0)
                                autoSensingCheckbox.Checked = true;
                            else
                                autoSensingCheckbox.Checked = false;
                            // The HID fields are decoded only for HID mode, matching the packing,
                            // and otherwise keep their current selections.
                            if(dongleMode.SelectedIndex == 0)
                            {
                                terminator.SelectedIndex = ((settingsByte1 >> 3) & 0x03);
                                encoding.SelectedIndex = ((settingsByte1 >> 5) & 0x03);
                                kbBlockDelay.SelectedIndex = (settingsByte2 & 0x07);
                                kbCharDelay.SelectedIndex = ((settingsByte2 >> 3) & 0x07);
                                kbCase.SelectedIndex = ((settingsByte2 >> 6) & 0x03);
                                kbLanguage.SelectedIndex = (settingsByte3 & 0x0F);
                            }

                            // Every non-0xFF byte comes back as a "\XX" token, even if it was
                            // typed as a plain character, and scanSettings parses that token back
                            // to the same byte. 0xFF slots are skipped wherever they fall.
                            StringBuilder preambleBuilder = new StringBuilder();
                            while (count < 20)
                            {
                                if (settingFile[count].Equals((byte)0xFF))
                                {
                                    ++count;
                                    continue;
                                }
                                preambleBuilder.Append("\\");
                                preambleBuilder.Append(settingFile[count++].ToString("X2"));
                            }
                            StringBuilder postambleBuilder = new StringBuilder();
                            while (count < 36)
                            {
                                if (settingFile[count].Equals((byte)0xFF))
                                {
                                    ++count;
                                    continue;
                                }
                                postambleBuilder.Append("\\");
                                postambleBuilder.Append(settingFile[count++].ToString("X2"));
                            }
                            preambleTextBox.Text = preambleBuilder.ToString();
                            postambleTextBox.Text = postambleBuilder.ToString();

                            // Find and replace are always restored as "\XX". An unused pair (0xFF)
                            // reloads as "\FF" in both boxes.
                            StringBuilder findBuilder = new StringBuilder();
                            findBuilder.Append("\\");
                            findBuilder.Append(settingFile[count++].ToString("X2"));
                            findTextBox.Text = findBuilder.ToString();
                            StringBuilder replaceBuilder = new StringBuilder();
                            replaceBuilder.Append("\\");
                            replaceBuilder.Append(settingFile[count].ToString("X2"));
                            replaceTextBox.Text = replaceBuilder.ToString();

                            // The setting name becomes the file name including its extension, and
                            // Save later offers it as the default name.
                            settingNameTextBox.Text = System.IO.Path.GetFileName(openFileDialog1.FileName);
                        }
                        myStream.Close();
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Writes the raw 38-byte block only after scanSettings succeeds, so an invalid form never
        /// reaches disk. Cancelling the dialog writes nothing.
        /// </summary>
        private void saveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (scanSettings() == true)    // only save the file if the parameter are right
            {

                Stream myStream;
                SaveFileDialog saveFileDialog1 = new SaveFileDialog();

                // An empty setting name falls back to "Setting" as the suggested file name.
                if (!settingNameTextBox.Text.Equals(""))
                {
                    saveFileDialog1.FileName = settingNameTextBox.Text;
                }
                else
                {
                    saveFileDialog1.FileName = "Setting";
                }
                saveFileDialog1.Filter = "MS852W files|*.MS852W|All files (*.*)|*.*";
                saveFileDialog1.FilterIndex = 1;
                saveFileDialog1.RestoreDirectory = true;

                if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                {
                    if ((myStream = saveFileDialog1.OpenFile()) != null)
                    {
                        myStream.Write(settingsByteArray, 0, settingsByteArray.Length);
                        myStream.Close();

                    }
                }
            }
        }
        #endregion File Methods

        #region Printing
        // The PrintPage event is raised for each page to be printed.
        private void myPrintDocument_PrintPage(object sender, PrintPageEventArgs e)
        {
            // The page image is built in a bitmap the size of the printable area, then stretched
            // back over that same area.
            System.Drawing.RectangleF printableArea = e.PageSettings.PrintableArea;
            float ratio = printableArea.Height / printableArea.Width;

            Bitmap bmp = new Bitmap((int)printableArea.Width, (int)printableArea.Height);

            int left = 20;
            int top = 20;

            // Controls are stacked in the order they were added to CodePanel, 5 pixels apart, with
            // 20 more after each barcode picture. Positions are recomputed here, so the panel's
            // scroll state does not matter. An empty panel prints a blank page.
            foreach (Control control in CodePanel.Controls)
            {
                control.DrawToBitmap(bmp, new Rectangle(left, top, control.Width, control.Height));
                top += control.Height + 5;
                if (control is PictureBox)
                {
                    top += 20;
                }
            }

            // ratio × width equals the printable height, so the bitmap fills the printable area
            // exactly.
            e.Graphics.DrawImage(bmp, printableArea.Left,
                                       printableArea.Top,
                                       printableArea.Width,
                                       ratio * printableArea.Width);
            bmp.Dispose();
        }
        #endregion Printing

        #region Misc methods
        /// <summary>
        /// A new PrintDocument is created on each print. Its PrintPage handler draws one page, and
        /// printing starts only if the dialog returns OK.
        /// </summary>
        private void printToolStripMenuItem_Click(object sender, EventArgs e)
        {
            PrintDocument myPrintDocument = new System.Drawing.Printing.PrintDocument();
            PrintDialog myPrintDialog = new PrintDialog();

            myPrintDocument.PrintPage += new PrintPageEventHandler(this.myPrintDocument_PrintPage);

            myPrintDialog.Document = myPrintDocument;

            if (myPrintDialog.ShowDialog() == DialogResult.OK)
            {
                myPrintDocument.Print();
            }
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        /// <summary>
        /// Appends the token for the chosen key to the preamble text, then returns the list to the
        /// blank item. That reset raises this event again, and the != 0 test ignores it.
        /// </summary>
        private void preambleEZAppend_SelectedIndexChanged(object sender, EventArgs e)
        {
            if(preambleEZAppend.SelectedIndex != 0)
            {
                preambleTextBox.AppendText(functionCodesMapping[preambleEZAppend.SelectedIndex - 1]);
                // The reset lets the same key be picked again to append it a second time.
                preambleEZAppend.SelectedIndex = 0;
            }
        }
        private void postambleEZAppend_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (postambleEZAppend.SelectedIndex != 0)
            {
                postambleTextBox.AppendText(functionCodesMapping[postambleEZAppend.SelectedIndex-1]);
                postambleEZAppend.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// For any interface other than HID, the keyboard fields and both EZ lists are disabled.
        /// scanSettings also ignores the keyboard fields then, but the preamble and postamble boxes
        /// stay editable.
        /// </summary>
        private void dongleMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            if(dongleMode.SelectedIndex != 0)
            {
                terminator.Enabled = false;
                encoding.Enabled = false;
                kbBlockDelay.Enabled = false;
                kbCharDelay.Enabled = false;
                kbCase.Enabled = false;
                kbLanguage.Enabled = false;
                preambleEZAppend.Enabled = false;
                postambleEZAppend.Enabled = false;
            }
            else
            {
                terminator.Enabled = true;
                encoding.Enabled = true;
                kbBlockDelay.Enabled = true;
                kbCharDelay.Enabled = true;
                kbCase.Enabled = true;
                kbLanguage.Enabled = true;
                preambleEZAppend.Enabled = true;
                postambleEZAppend.Enabled = true;
            }
        }
        #endregion Misc methods
    }
}
