/*
 * Builds a WinForms window whose toolbar buttons drive one WorkspaceImporter. Added files and
 * folders are imported into a per-window temporary work directory and listed with their origin,
 * size, source URL and note. Log writes each message to the bottom text box and to AppLog, and the
 * same Log is handed to the importer and the zip packager so their messages show there too.
 * Checking a GLB runs GlbValidator on a chosen file, logs its counts and problems, and offers the
 * Babylon.js Sandbox only when there are no errors. Export copies the work directory's "src"
 * folder to a new folder under a chosen destination, then zips it.
 */
using System.Drawing;
using System.Windows.Forms;
using SketExport.Core;

namespace SketExport;

/// <summary>
/// Fenêtre principale : import des sources dans un dossier de travail, contrôle d'un GLB et
/// export vérifié. Les contrôles sont créés dans le code.
/// </summary>
internal sealed class MainForm : Form
{
    /// <summary>
    /// A new GUID on every window gives each run its own work directory under the temp path, so two
    /// running copies never share imported files.
    /// </summary>
    private readonly string _workDir = Path.Combine(Path.GetTempPath(), "sketexport-" + Guid.NewGuid().ToString("N"));
    private readonly WorkspaceImporter _importer;
    private readonly CheckBox _medium = new() { Text = "Appliquer les corrections de confiance moyenne", AutoSize = true };
    private readonly ListView _files = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
    private readonly TextBox _log = new() { Dock = DockStyle.Bottom, Height = 200, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false };

    public MainForm()
    {
        Text = "SketExport";
        ClientSize = new Size(1000, 600);
        // Passing Log lets the importer's own messages, such as repair notes and duplicate
        // warnings, appear in the window and in AppLog.
        _importer = new WorkspaceImporter(_workDir, Log);
        _medium.CheckedChanged += (_, _) => _importer.ApplyMediumRepairs = _medium.Checked;
        // The five columns must stay in the same order as the five cells built for each row in
        // ShowFiles.
        foreach (var (title, width) in new[] { ("Nom", 160), ("Origine", 170), ("Taille", 80), ("URL d'origine", 260), ("Note", 400) })
            _files.Columns.Add(title, width);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        bar.Controls.Add(Button("Ajouter des fichiers…", AddFiles));
        bar.Controls.Add(Button("Ajouter un dossier…", AddFolder));
        bar.Controls.Add(Button("Vider", ClearFiles));
        bar.Controls.Add(Button("Vérifier un GLB…", CheckGlb));
        bar.Controls.Add(Button("Exporter…", Export));
        bar.Controls.Add(_medium);
        // The Fill list is added before the docked log and bar, so WinForms lays it out last and
        // it gets only the space they leave.
        Controls.Add(_files);
        Controls.Add(_log);
        Controls.Add(bar);
        Log("Dossier de travail : " + _workDir);
    }

    /// <summary>
    /// Wraps a parameterless action as the Click handler, so each toolbar entry is one line in the
    /// constructor.
    /// </summary>
    private static Button Button(string text, Action onClick)
    {
        var b = new Button { Text = text, AutoSize = true };
        b.Click += (_, _) => onClick();
        return b;
    }

    private void Log(string message)
    {
        _log.AppendText(message + Environment.NewLine);
        AppLog.Write(message);
    }

    private void AddFiles()
    {
        using var dialog = new OpenFileDialog { Multiselect = true, Title = "Ajouter des fichiers" };
        if (dialog.ShowDialog(this) == DialogResult.OK) AddPaths(dialog.FileNames);
    }

    private void AddFolder()
    {
        using var dialog = new FolderBrowserDialog { Description = "Dossier à ajouter" };
        if (dialog.ShowDialog(this) == DialogResult.OK) AddPaths(new[] { dialog.SelectedPath });
    }

    /// <summary>
    /// Each path is imported on its own: an I/O, format or access error is logged and shown, then
    /// the loop goes on with the next path. Any other exception type is not caught here. The list
    /// is rebuilt once, after all paths, even when some failed.
    /// </summary>
    private void AddPaths(IEnumerable<string> paths)
    {
        foreach (var path in paths)
        {
            try { _importer.Add(path); }
            catch (Exception x) when (x is IOException or InvalidDataException or UnauthorizedAccessException)
            {
                Log("Erreur : " + x.Message);
                MessageBox.Show(this, x.Message, "Import impossible", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        ShowFiles();
    }

    /// <summary>
    /// Rebuilds the whole list from importer.Files rather than adding rows, so it also reflects
    /// removals. BeginUpdate and EndUpdate keep the control from redrawing once per row.
    /// </summary>
    private void ShowFiles()
    {
        _files.BeginUpdate();
        _files.Items.Clear();
        foreach (var f in _importer.Files)
            _files.Items.Add(new ListViewItem(new[] { f.Name, f.Origin, f.Size.ToString("N0") + " o", f.SourceUrl ?? "", f.Note ?? "" }));
        _files.EndUpdate();
    }

    private void ClearFiles()
    {
        _importer.Clear();
        // Les copies de travail partent aussi ; les fichiers d'origine ne sont pas touchés.
        string sources = Path.Combine(_workDir, "src");
        // The existence check keeps Vider from throwing when nothing has been imported yet and
        // "src" was never created.
        if (Directory.Exists(sources)) Directory.Delete(sources, recursive: true);
        ShowFiles();
        Log("Liste vidée.");
    }

    private void CheckGlb()
    {
        using var dialog = new OpenFileDialog { Title = "Vérifier un GLB", Filter = "Fichiers GLB (*.glb)|*.glb|Tous les fichiers (*.*)|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var r = GlbValidator.ValidateFile(dialog.FileName);
        Log($"Contrôle de {Path.GetFileName(dialog.FileName)} : {r.Meshes} maillage(s), {r.Primitives} primitive(s), " +
            $"{r.Vertices} sommet(s), {r.Triangles} triangle(s), {r.Images} image(s) dont {r.ImagesValid} lisible(s), " +
            $"{r.Materials} matériau(x), {r.Animations} animation(s), {r.Skins} skin(s).");
        // Bounds are logged only when the validator set both arrays, and the code reads exactly
        // three components from each.
        if (r.BoundsMin is { } min && r.BoundsMax is { } max)
            Log($"Boîte englobante : ({min[0]:0.###} ; {min[1]:0.###} ; {min[2]:0.###}) → ({max[0]:0.###} ; {max[1]:0.###} ; {max[2]:0.###})");
        foreach (var e in r.Errors) Log("Erreur : " + e);
        foreach (var w in r.Warnings) Log("Avertissement : " + w);
        Log(r.Errors.Count == 0 ? "GLB valide." : $"GLB invalide : {r.Errors.Count} erreur(s).");
        // The && short-circuits, so an invalid GLB never shows the question.
        if (r.Errors.Count == 0 && MessageBox.Show(this, "Ouvrir ce GLB dans Babylon.js Sandbox ?", "SketExport",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            OpenInSandbox(dialog.FileName);
    }

    private void OpenInSandbox(string glb)
    {
        // When the sandbox is missing, the user may open its install page but the file is not
        // opened. Otherwise TryOpen reports failure through its error text, which is both logged
        // and shown.
        if (!BabylonViewer.IsInstalled)
        {
            if (MessageBox.Show(this, BabylonViewer.InstallHelp, "Babylon.js Sandbox", MessageBoxButtons.YesNo,
                    MessageBoxIcon.Information) == DialogResult.Yes)
                BabylonViewer.OpenInstallPage();
        }
        else if (BabylonViewer.TryOpen(glb, out string error))
            Log("Ouvert dans Babylon.js Sandbox : " + glb);
        else
        {
            Log("Ouverture impossible dans Babylon.js Sandbox : " + error);
            MessageBox.Show(this, error, "Babylon.js Sandbox", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void Export()
    {
        // Stops before the folder dialog when nothing was imported, since "src" would then be
        // empty or absent.
        if (_importer.Files.Count == 0)
        {
            Log("Rien à exporter : ajoutez d'abord des sources.");
            return;
        }
        using var dialog = new FolderBrowserDialog { Description = "Dossier de destination de l'export" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // PublishDirectory returns the folder it actually created: the tests show " (2)" is
        // appended when the target exists, so a repeated export never overwrites. The zip is named
        // from that returned path.
        string published = OutputPackager.PublishDirectory(Path.Combine(_workDir, "src"), Path.Combine(dialog.SelectedPath, "SketExport"));
        Log("Export publié : " + published);
        // Log is passed in so that the packager's verification messages reach the window.
        OutputPackager.CreateVerifiedZip(published, published + ".zip", Log);
        Log("Archive : " + published + ".zip");
    }
}
