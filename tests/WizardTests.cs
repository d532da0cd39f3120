/*
 * Opens the wizard and the language dialog in-process and drives them through controls found by
 * their visible text. Find searches the control tree depth-first and returns the first match, so a
 * text that appears twice resolves to the earlier control. The dialog test writes and then deletes
 * a per-user registry key, and answers the modal dialog from a timer because Choose does not
 * return until it closes. The preview tests pass a random temp PNG path and check the file that
 * results.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class WizardTests
{
    private static T Find<T>(Control parent, string text) where T : Control
    {
        foreach (Control child in parent.Controls)
        {
            // A null text matches any control of type T, and string.Contains compares ordinally,
            // so the case must match.
            if (child is T && (text == null || child.Text.Contains(text))) return (T)child;
            T found = Find<T>(child, text);
            if (found != null) return found;
        }
        return null;
    }

    private static string Png()
    {
        return Path.Combine(Path.GetTempPath(), "castscreen-preview-" + Path.GetRandomFileName() + ".png");
    }

    [Fact]
    public void NextAndBackKeepTheChosenOptions()
    {
        SetupLanguage.Thai = false;
        using (Wizard wizard = new Wizard(new string[0]))
        {
            // Show creates and shows the controls; PerformClick does nothing on a control that
            // cannot be selected, such as one that is hidden.
            wizard.Show();
            Find<Button>(wizard, "Next >").PerformClick();
            Find<CheckBox>(wizard, "Create a desktop shortcut").Checked = false;
            Find<Button>(wizard, "Next >").PerformClick();
            // The summary reflects the checkboxes from the previous page, one option per line
            // joined with CRLF.
            Assert.NotNull(Find<Label>(wizard, "Desktop shortcut: No\r\nStart with Windows: Yes"));
            Find<Button>(wizard, "< Back").PerformClick();
            Assert.False(Find<CheckBox>(wizard, "Create a desktop shortcut").Checked);
            Find<CheckBox>(wizard, "Start CastScreen with Windows").Checked = false;
            // Going back to the first page and forward again must still keep both unchecked
            // options.
            Find<Button>(wizard, "< Back").PerformClick();
            Find<Button>(wizard, "Next >").PerformClick();
            Assert.False(Find<CheckBox>(wizard, "Start CastScreen with Windows").Checked);
            Find<Button>(wizard, "Next >").PerformClick();
            Assert.NotNull(Find<Label>(wizard, "Desktop shortcut: No\r\nStart with Windows: No"));
            Assert.NotNull(Find<Button>(wizard, "Install"));
        }
    }

    [Fact]
    public void LanguageDialogSavesTheChoiceAndPreviewSavesNothing()
    {
        const string Key = @"Software\CastScreen\Setup";
        // Seeds a saved English choice, so the assertions below show that the dialog's answer
        // overwrites it.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Key)) key.SetValue("Language", "en");
        SetupLanguage.Thai = false;
        // A Windows Forms timer ticks on the UI thread inside the dialog's modal loop and polls
        // every 100 ms until the dialog is open.
        Timer answer = new Timer { Interval = 100 };
        answer.Tick += delegate
        {
            LanguageDialog dialog = Application.OpenForms.OfType<LanguageDialog>().FirstOrDefault();
            if (dialog == null) return;
            answer.Stop();
            // Index 0 must be Thai, as the assertions after Choose show.
            Find<ComboBox>(dialog, null).SelectedIndex = 0;
            Find<Button>(dialog, "ตกลง").PerformClick();
        };
        answer.Start();
        Assert.True(SetupLanguage.Choose(new string[0]));
        Assert.True(SetupLanguage.Thai);
        using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Key)) Assert.Equal("th", key.GetValue("Language"));

        // Passing false makes the delete silent if the key is missing; removing the key lets the
        // last assertion show that preview writes none.
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        string png = Png();
        // Preview mode returns false, writes the PNG and leaves the registry untouched.
        Assert.False(SetupLanguage.Choose(new[] { "/preview-language", png }));
        Assert.True(File.Exists(png));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Key));
    }

    [Fact]
    public void PreviewWritesThePageAtTheWizardsSize()
    {
        string png = Png();
        Size size;
        using (Wizard wizard = new Wizard(new[] { "/preview", png, "/finish" }))
        {
            // Read before Run, which returns only once the wizard has closed itself.
            size = wizard.Size;
            Application.Run(wizard);
        }
        // Image.FromFile keeps the file open until the image is disposed, which the using does.
        using (Image image = Image.FromFile(png)) Assert.Equal(size, image.Size);
    }
}
