/*
 * Shows a small fixed dialog that lets the user choose Thai or English for setup, picking the
 * first choice from a saved registry value or else the current UI culture. Changing the selection
 * retranslates the prompt and buttons at once. Pressing OK sets SetupLanguage.Thai and saves the
 * choice under the current user's registry key. With "/preview-language" followed by a path, the
 * dialog saves a screenshot of itself to that path and closes with Cancel.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

internal sealed class LanguageDialog : Form
{
    private readonly ComboBox languages = new ComboBox();
    private readonly Label prompt = new Label();
    private readonly Button ok = new Button();
    private readonly Button cancel = new Button();

    internal LanguageDialog(string[] args)
    {
        Text = "Select Setup Language / เลือกภาษา";
        ClientSize = new Size(370, 158);
        Font = new Font("Tahoma", 9F);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;
        MinimizeBox = false;
        Icon = new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("App.ico"));
        Controls.Add(new PictureBox {Image = SetupProgram.Logo(), SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(16, 22, 42, 42)});
        prompt.Bounds = new Rectangle(74, 17, 278, 43);
        Controls.Add(prompt);
        languages.DropDownStyle = ComboBoxStyle.DropDownList;
        languages.DrawMode = DrawMode.OwnerDrawFixed;
        languages.ItemHeight = 18;
        languages.DrawItem += (sender, e) => {
            e.DrawBackground();
            // When the event reports no item (-1), the current selection is drawn instead; with no
            // selection, only the background and focus rectangle are drawn.
            int itemIndex = e.Index >= 0 ? e.Index : languages.SelectedIndex;
            if (itemIndex >= 0) TextRenderer.DrawText(e.Graphics, languages.Items[itemIndex].ToString(), languages.Font, e.Bounds, e.ForeColor, TextFormatFlags.VerticalCenter);
            e.DrawFocusRectangle();
        };
        languages.Bounds = new Rectangle(74, 68, 278, 25);
        languages.Items.AddRange(new object[] {"ไทย", "English"});
        Controls.Add(languages);
        string current = null;
        // Any registry failure is ignored and leaves current null, so the culture fallback
        // decides.
        try
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\CastScreen\Setup")) current = key == null ? null : key.GetValue("Language") as string;
        }
        catch { }
        // A saved "th" or "en" wins; otherwise a Thai UI culture gives Thai. For example, with no
        // saved value and culture "th-TH", the two-letter name is "th", so index 0 is chosen.
        languages.SelectedIndex = current == "th" ? 0 : current == "en" ? 1 : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "th" ? 0 : 1;
        ok.Bounds = new Rectangle(196, 116, 75, 25);
        ok.DialogResult = DialogResult.OK;
        Controls.Add(ok);
        cancel.Bounds = new Rectangle(277, 116, 75, 25);
        cancel.DialogResult = DialogResult.Cancel;
        Controls.Add(cancel);
        AcceptButton = ok;
        CancelButton = cancel;
        // This handler is attached after SelectedIndex is set, so the explicit call below is what
        // fills the initial texts.
        languages.SelectedIndexChanged += (sender, e) => RefreshText();
        RefreshText();
        // Runs before the dialog closes with OK, so the caller sees the updated flag; a failed
        // save is ignored.
        ok.Click += (sender, e) => {
            SetupLanguage.Thai = languages.SelectedIndex == 0;
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\CastScreen\Setup")) key.SetValue("Language", SetupLanguage.Thai ? "th" : "en");
            }
            catch { }
        };
        int index = Array.IndexOf(args, "/preview-language");
        // If "/preview-language" is the last argument, no path follows and no preview is made.
        if (index >= 0 && index + 1 < args.Length)
        {
            string file = args[index + 1];
            Shown += (sender, e) =>
            {
                // The 300 ms wait lets the form paint before capture. Stopping the timer first
                // makes Tick run once, and closing with Cancel skips the OK handler, so nothing is
                // saved.
                var render = new Timer {Interval = 300};
                render.Tick += (x, y) => {
                    render.Stop();
                    render.Dispose();
                    using (var bitmap = new Bitmap(Width, Height)) { DrawToBitmap(bitmap, new Rectangle(Point.Empty, Size)); bitmap.Save(file); }
                    DialogResult = DialogResult.Cancel;
                    Close();
                };
                render.Start();
            };
        }
    }

    private void RefreshText()
    {
        // Index 0 is Thai, matching the order of the items added above.
        bool thai = languages.SelectedIndex == 0;
        prompt.Text = thai ? "เลือกภาษาที่ต้องการใช้\r\nระหว่างการติดตั้ง" : "Select the language to use\r\nduring the installation.";
        ok.Text = thai ? "ตกลง" : "OK";
        cancel.Text = thai ? "ยกเลิก" : "Cancel";
    }
}
