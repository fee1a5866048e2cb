using System.Text.RegularExpressions;
using System.Windows.Forms;
using SlidePress.App;
using SlidePress.Core;
using Xunit;

namespace SlidePress.Tests;

// Needs a display (xvfb-run) and stubs/ on PATH for the Explorer stand-in.
public class WindowTests
{
    private static MainForm Open()
    {
        WinWords.Add();
        Lang.AppName = Program.Product.DisplayName;
        var form = new MainForm();
        form.Show();
        return form;
    }

    private static string Pump(MainForm form)
    {
        form.Log.Clear();
        form.Export.PerformClick();
        for (var end = DateTime.Now.AddMinutes(1); (!form.Export.Enabled || form.Log.Text == "") && DateTime.Now < end;) Application.DoEvents();
        Application.DoEvents();
        return form.Log.Text;
    }

    [Fact]
    public void OpensWithNameAndIcon()
    {
        using var form = Open();
        Assert.Equal(("Slide PRESS", 16), (form.Text, form.Icon.Width));
    }

    [Fact]
    public void ExportsTheListedFilesWithTheGridSettings()
    {
        using var form = Open();
        Assert.Equal("Add files first.", Pump(form).Trim());
        ((ExportSettings)form.Grid.SelectedObject).PageRange = "1";
        form.Password.Text = "pw";
        form.AddFiles([TestPdf.Pages(2)]);
        var log = Regex.Match(Pump(form), @"> pages2\.pdf\r?\n  OK .*\r?\n    (.*pages2.*\.pdf)\r?\n    note: ");
        ((ExportSettings)form.Grid.SelectedObject).PageRange = "";
        Assert.Equal("1", Qpdf.Run(["--password=pw", "--show-npages", log.Groups[1].Value], TestPdf.Folder).Trim());
        Assert.Throws<ConversionException>(() => Qpdf.Run(["--check", log.Groups[1].Value], TestPdf.Folder));
    }

    [Fact]
    public void ArabicIsRightToLeftAndRemembered()
    {
        var form = Open();
        form.Arabic.Checked = true;
        Assert.Equal(("تصدير", RightToLeft.Yes), (form.Export.Text, form.RightToLeft));
        form.Width = 900;
        form.Close();
        Assert.Equal((true, 900), (Program.Store.Load().Arabic, Program.Store.Load().Width));
        form = Open();
        form.Arabic.Checked = false;
        form.Close();
        Assert.False(Lang.Arabic);
    }
}
