using System.Text.RegularExpressions;
using System.Windows.Forms;
using SlidePress.App;
using SlidePress.Core;
using Xunit;

namespace SlidePress.Tests;

// The window needs a display (xvfb-run) and stubs/ on PATH for the Explorer stand-in.
public class AppTests
{
    [Fact]
    public void HelpExitsZero() => Assert.Equal(0, Cli.Run(["--help"]));

    [Theory]
    [InlineData("--bogus", "a.pdf")]
    [InlineData("--suffix")]
    [InlineData("-f", "gif", "a.pdf")]
    [InlineData("-q", "custom", "a.pdf")]
    [InlineData]
    public void UsageMistakesExitTwo(params string[] args) => Assert.Equal(2, Cli.Run(args));

    [Fact]
    public void FailuresDoNotStopTheOthers()
    {
        File.WriteAllText(ConverterTests.Folder + "/broken.pdf", "");
        Assert.Equal(1, Cli.Run(["-o", ConverterTests.Folder, ConverterTests.Folder + "/broken.pdf", ConverterTests.Data("sample.pdf")]));
        Assert.True(File.Exists(ConverterTests.Folder + "/sample.pdf"));
    }

    private static MainForm Open()
    {
        WinWords.Add();
        Lang.AppName = Program.Product.DisplayName;
        var form = new MainForm();
        form.Show();
        return form;
    }

    private static string Export(MainForm form)
    {
        form.Log.Clear();
        form.Export.PerformClick();
        for (var end = DateTime.Now.AddMinutes(1); (!form.Export.Enabled || form.Log.Text == "") && DateTime.Now < end;) Application.DoEvents();
        Application.DoEvents();
        return form.Log.Text;
    }

    [Fact]
    public void WindowExportsTheListedFilesWithItsSettings()
    {
        using var form = Open();
        Assert.Equal(("Slide PRESS", 16, "Add files first."), (form.Text, form.Icon.Width, Export(form).Trim()));
        ((ExportSettings)form.Grid.SelectedObject).PageRange = "1";
        form.Password.Text = "pw";
        form.AddFiles([ConverterTests.Pages(2)]);
        var output = Regex.Match(Export(form), @"> pages2\.pdf\r?\n  OK .*\r?\n    (.*pages2.*\.pdf)\r?\n    note: ").Groups[1].Value;
        ((ExportSettings)form.Grid.SelectedObject).PageRange = "";
        Assert.Equal("1", Qpdf.Run(["--password=pw", "--show-npages", output], ConverterTests.Folder).Trim());
        Assert.Throws<ConversionException>(() => Qpdf.Run(["--check", output], ConverterTests.Folder));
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
