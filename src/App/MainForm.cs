using System.Drawing;
using System.Windows.Forms;
using SlidePress.Core;
using SlidePress.Properties;

namespace SlidePress.App;

internal sealed class MainForm : Form
{
    private readonly AppSettings settings = Program.Store.Load();
    private readonly Label passwordLabel = new() { Dock = DockStyle.Top };
    internal readonly ListBox Files = new() { Dock = DockStyle.Fill, AllowDrop = true };
    internal readonly PropertyGrid Grid = new() { Dock = DockStyle.Fill };
    internal readonly TextBox Password = new() { Dock = DockStyle.Top, UseSystemPasswordChar = true };
    internal readonly TextBox Log = new() { Dock = DockStyle.Bottom, Height = 220, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
    internal readonly Button Add = new() { Dock = DockStyle.Top }, Export = new() { Dock = DockStyle.Bottom };
    internal readonly CheckBox Arabic = new() { Dock = DockStyle.Bottom };

    public MainForm()
    {
        (Icon, Size, Grid.SelectedObject, Arabic.Checked) = (Resources.AppIcon, new Size(settings.Width, settings.Height), settings.Export, settings.Arabic);
        var left = new Panel { Dock = DockStyle.Left, Width = 400 };
        left.Controls.AddRange([Files, Add, Arabic, Export]);
        Controls.AddRange([Grid, Password, passwordLabel, Log, left]);
        Relabel();
        Arabic.CheckedChanged += (_, _) => Relabel();
        Add.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Multiselect = true };
            if (dialog.ShowDialog(this) == DialogResult.OK) AddFiles(dialog.FileNames);
        };
        Files.DragEnter += (_, e) => e.Effect = DragDropEffects.Copy;
        Files.DragDrop += (_, e) => AddFiles((string[])e.Data!.GetData(DataFormats.FileDrop)!);
        Export.Click += async (_, _) =>
        {
            if (Files.Items.Count == 0)
            {
                Write(Lang.T("Add files first."));
                return;
            }
            Export.Enabled = false;
            var converter = new Converter(settings.Export, new WinPlatform(), Password.Text);
            var inputs = Files.Items.Cast<string>().ToList();
            await Task.Run(() => inputs.ForEach(input => Cli.Export(converter, input, Write)));
            Export.Enabled = true;
        };
    }

    internal void AddFiles(string[] paths) => Files.Items.AddRange(paths);

    private void Write(string line) => BeginInvoke(new Action(() => Log.AppendText(line + Environment.NewLine)));

    private void Relabel()
    {
        Lang.Arabic = settings.Arabic = Arabic.Checked;
        (Text, Add.Text, Export.Text, Arabic.Text) = (Lang.AppName, Lang.T("Add files…"), Lang.T("Export"), "العربية");
        passwordLabel.Text = Lang.T("Open password for PDF output (optional)");
        (RightToLeft, RightToLeftLayout) = (Arabic.Checked ? RightToLeft.Yes : RightToLeft.No, Arabic.Checked);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        (settings.Width, settings.Height) = (Width, Height);
        Program.Store.Save(settings);
        base.OnFormClosing(e);
    }
}
