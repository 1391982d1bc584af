/*
 * Installs or upgrades the player by unpacking the embedded "payload.zip" into a folder under
 * Program Files, then adding desktop shortcuts and an Apps and Features entry. Main picks a mode
 * from the command-line flags: the dialog, a silent install, or one of two test modes that call
 * Deploy or Extract directly. Deploy first extracts into a temporary stage folder inside the
 * target through Extract. It then copies the staged files over the installed ones, keeping backups
 * so that a failed copy can be undone. Install wraps Deploy with the shortcut and registry steps
 * and updates the shared button and status controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.IO.Compression;
using System.Windows.Forms;
using Microsoft.Win32;

internal class Setup : Form
{
    /// <summary>
    /// Fixed install folder. Deploy, the shortcuts, the registry entry and the launch button all
    /// build their paths from it.
    /// </summary>
    private string target = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Alroza Spilarinn");
    private CheckBox shortcut = new CheckBox();
    private Button install = new Button();
    private Label status = new Label();

    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        // An updating copy can pass its own process id, so this copy waits for that process to end
        // before touching its files. The flag combines with the other modes, which are checked
        // afterwards.
        int waitIndex = Array.IndexOf(args, "--wait-pid");
        if (waitIndex >= 0)
        {
            int processId;
            // A missing, non-numeric or non-positive id after the flag ends the run with exit code
            // 1.
            if (waitIndex + 1 >= args.Length || !int.TryParse(args[waitIndex + 1], out processId) || processId <= 0) return 1;
            // GetProcessById throws ArgumentException when the process has already exited, which
            // counts as finished. A process still running after 30 seconds aborts with code 1.
            try { using (Process oldProcess = Process.GetProcessById(processId)) { if (!oldProcess.WaitForExit(30000)) { MessageBox.Show("Spilarinn er enn að lokast. Reyndu uppsetningu aftur.", "Alroza Spilarinn"); return 1; } } }
            catch (ArgumentException) { }
        }
        // The form is built but never shown, so its default settings apply, including the checked
        // shortcut box.
        if (Array.IndexOf(args, "--install-silent") >= 0) { return new Setup().Install(true) ? 0 : 1; }
        // The test modes write the full exception next to the given path as "<path>.error.txt" and
        // return 1 on failure.
        if (args.Length >= 2 && args[0] == "--upgrade-test")
        {
            try { Deploy(Path.GetFullPath(args[1])); return 0; }
            catch (Exception exception) { File.WriteAllText(args[1] + ".error.txt", exception.ToString()); return 1; }
        }
        if (args.Length >= 2 && args[0] == "--extract-test")
        {
            try { Extract(Path.GetFullPath(args[1])); return 0; }
            catch (Exception exception) { File.WriteAllText(args[1] + ".error.txt", exception.ToString()); return 1; }
        }
        Application.Run(new Setup());
        return 0;
    }

    private Setup()
    {
        Text = "Alroza Spilarinn · Uppsetning"; ClientSize = new Size(640, 430); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.FromArgb(11, 18, 28); ForeColor = Color.White; Font = new Font("Segoe UI", 10);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        PictureBox icon = new PictureBox();
        icon.Left = 25; icon.Top = 22; icon.Width = 116; icon.Height = 116; icon.SizeMode = PictureBoxSizeMode.Zoom;
        Stream logoStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("brand.png");
        // GetManifestResourceStream returns null when "brand.png" is not embedded, so the
        // constructor depends on that resource being present. The image is copied because a
        // Bitmap keeps reading its source stream, which is disposed below.
        try { using (Bitmap loaded = new Bitmap(logoStream)) icon.Image = new Bitmap(loaded); }
        finally { if (logoStream != null) logoStream.Dispose(); }
        Controls.Add(icon);
        Controls.Add(new Label { Left = 163, Top = 35, Width = 440, Height = 45, Text = "ALROZA SPILARINN", Font = new Font("Segoe UI", 20, FontStyle.Bold) });
        Controls.Add(new Label { Left = 165, Top = 89, Width = 440, Height = 40, Text = "Norðurljós yfir Akranesi  ·  Útgáfa 0.9.8", ForeColor = Color.Aquamarine });
        Controls.Add(new Label { Left = 30, Top = 160, Width = 580, Height = 56, Text = "Tónlist, myndir, myndskeið og streymi.\nAlroza Spilarinn — allt á einum stað." });
        Controls.Add(new Label { Left = 30, Top = 225, Width = 580, Height = 45, Text = "Uppsetningarstaður:\n" + target, ForeColor = Color.LightSteelBlue });
        shortcut.SetBounds(30, 285, 570, 28); shortcut.Text = "Búa til flýtileið á skjáborði með Akranes-iconinu"; shortcut.Checked = true;
        Controls.Add(shortcut);
        status.SetBounds(30, 325, 580, 30); status.Text = "Eldri útgáfa verður uppfærð. Lagalistar og stillingar haldast."; Controls.Add(status);
        install.SetBounds(410, 370, 195, 38); install.Text = "Setja upp / uppfæra"; install.BackColor = Color.Aquamarine; install.ForeColor = Color.FromArgb(11,18,28); install.FlatStyle = FlatStyle.Flat;
        // Tag stays null until Install succeeds. After that, the same button launches the
        // installed program and closes the dialog instead of installing again.
        install.Click += delegate { if (install.Tag != null) { Process.Start(Path.Combine(target, "Alroza Spilarinn.exe")); Close(); } else Install(false); };
        Controls.Add(install);
    }

    private static void Extract(string destination)
    {
        // Extraction only goes into a missing or empty folder. Deploy satisfies this by passing a
        // new, uniquely named stage folder.
        if (Directory.Exists(destination) && Directory.GetFileSystemEntries(destination).Length > 0) throw new IOException("Uppsetningarmappan er ekki tóm. Fjarlægðu fyrri útgáfu fyrst.");
        Directory.CreateDirectory(destination);
        using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
        using (ZipArchive archive = new ZipArchive(resource, ZipArchiveMode.Read))
        {
            string root = Path.GetFullPath(destination).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (ZipArchiveEntry item in archive.Entries)
            {
                string targetPath = Path.GetFullPath(Path.Combine(root, item.FullName));
                // An entry such as "../x.dll" resolves outside root and stops the whole extraction
                // with an IOException.
                if (!targetPath.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new IOException("Ógild slóð í pakka.");
                // Entries with an empty Name are directory entries, such as "assets/", so only the
                // folder is created.
                if (item.Name.Length == 0) Directory.CreateDirectory(targetPath);
                else { Directory.CreateDirectory(Path.GetDirectoryName(targetPath)); item.ExtractToFile(targetPath, false); }
            }
        }
    }

    private static void Deploy(string target)
    {
        // With a trailing separator, folder + ".stage-" is the exact prefix of the stage path
        // checked in the finally block.
        string folder = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string app = Path.Combine(folder, "Alroza Spilarinn.exe");
        foreach (Process runningProcess in Process.GetProcessesByName("Alroza Spilarinn"))
        {
            // Only instances started from this folder are asked to close. One without a main
            // window, or one that is still open after 10 seconds, aborts the update before any
            // file changes. Win32Exception from reading MainModule skips that process.
            try { if (string.Equals(runningProcess.MainModule.FileName, app, StringComparison.OrdinalIgnoreCase) && (!runningProcess.CloseMainWindow() || !runningProcess.WaitForExit(10000))) throw new IOException("Lokaðu Alroza Spilarinn áður en þú uppfærir. Uppsetningin eyðir ekki gögnum."); }
            catch (System.ComponentModel.Win32Exception) { }
        }
        string manifest = Path.Combine(folder, "installed-files.txt");
        // A non-empty folder is accepted only if it holds the manifest or the program itself,
        // meaning it looks like an earlier install.
        if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length > 0 && !File.Exists(manifest) && !File.Exists(app)) throw new IOException("Mappan inniheldur annað efni. Uppsetningu hætt.");
        string stage = Path.Combine(folder,".stage-" + Guid.NewGuid().ToString("N"));
        List<string> changed = new List<string>();
        Dictionary<string,string> rollback = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
        // If anything fails, the catch restores files in reverse order: from their backups when
        // one exists, or by deletion otherwise. It then rethrows. The finally block runs after
        // this, so the backups are still there when they are read.
        try {
            Extract(stage);
            HashSet<string> managed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The new manifest is the union of the old and packaged lists. Entries from earlier
            // versions are kept even when the new package lacks them.
            if (File.Exists(manifest)) foreach (string managedFile in File.ReadAllLines(manifest)) managed.Add(managedFile);
            foreach (string packageFile in File.ReadAllLines(Path.Combine(stage, "installed-files.txt"))) managed.Add(packageFile);
            // GetFiles returns its array before the loop starts. Backups written into
            // stage\.rollback during the loop are therefore never copied into the install.
            foreach (string source in Directory.GetFiles(stage, "*", SearchOption.AllDirectories))
            {
                // For example, stage "C:\P\A\.stage-ab" and source "C:\P\A\.stage-ab\bin\x.dll"
                // give a relative path of "bin\x.dll".
                string relative = source.Substring(stage.Length + 1); string final = Path.GetFullPath(Path.Combine(folder, relative));
                if (!final.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) throw new IOException("Ógild uppfærsluslóð.");
                // The previous file is backed up before being overwritten, and the rollback map is
                // keyed by its final path.
                if (File.Exists(final)) { string oldCopy = Path.Combine(stage,".rollback",relative); Directory.CreateDirectory(Path.GetDirectoryName(oldCopy)); File.Copy(final,oldCopy,true); rollback[final]=oldCopy; }
                Directory.CreateDirectory(Path.GetDirectoryName(final));
                // The path is recorded before copying, so a copy that fails partway is still
                // undone.
                changed.Add(final); File.Copy(source, final, true);
            }
            // This overwrites the packaged installed-files.txt, which the loop copied in, with the
            // merged list.
            File.WriteAllLines(manifest, managed);
        }
        catch { foreach (string changedPath in changed.AsEnumerable().Reverse()) try { if (rollback.ContainsKey(changedPath)) File.Copy(rollback[changedPath], changedPath, true); else if (File.Exists(changedPath)) File.Delete(changedPath); } catch { } throw; }
        finally { if (Directory.Exists(stage) && Path.GetFullPath(stage).StartsWith(folder + ".stage-", StringComparison.OrdinalIgnoreCase)) Directory.Delete(stage, true); }
    }

    private bool Install(bool silent)
    {
        // DoEvents lets the disabled button and the new status repaint before the blocking deploy
        // starts.
        install.Enabled = false; status.Text = "Set upp forrit og spilunarvél…"; Application.DoEvents();
        try
        {
            Deploy(target);
            string fileName = Path.Combine(target, "Alroza Spilarinn.exe");

            if (shortcut.Checked)
            {
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(shellType);
                // Shortcuts are created through the WScript.Shell COM object using late binding.
                // Save writes the .lnk file, replacing one with the same name.
                dynamic link = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Alroza Skin Creator.lnk"));
                link.TargetPath = Path.Combine(target, "Alroza Skin Creator.exe");
                link.WorkingDirectory = target; link.Save();
                link = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Alroza Spilarinn.lnk"));
                link.TargetPath = fileName;
                link.WorkingDirectory = target;
                // The ",0" suffix selects the first icon in the .ico file.
                link.IconLocation = Path.Combine(target, "assets", "alroza-spilarinn-076.ico") + ",0";
                link.Description = "Alroza Spilarinn · Norðurljós yfir Akranesi";
                link.Save();
                string oldShortcut = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Fusion Player.lnk");
                if (File.Exists(oldShortcut))
                {
                    dynamic old = shell.CreateShortcut(oldShortcut);
                    string oldApp = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                        "AppData","Local","Programs","FusionPlayer","FusionPlayer.exe");
                    // The old desktop shortcut is removed only if it points at that specific
                    // per-user executable.
                    if (string.Equals((string)old.TargetPath,oldApp,StringComparison.OrdinalIgnoreCase)) File.Delete(oldShortcut);
                }
            }

            // Registering in installed programs is useful but not essential.
            try
            {
                // Writing under HKLM needs administrator rights. Only UnauthorizedAccessException
                // is treated as non-fatal and recorded in a notes file. Any other exception goes
                // to the outer catch and reports the install as failed, even though the files are
                // already deployed.
                using (RegistryKey uninstall = Registry.LocalMachine.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AlrozaSpilarinn"))
                {
                    uninstall.SetValue("DisplayName", "Alroza Spilarinn · Akranes");
                    uninstall.SetValue("DisplayVersion", "0.9.8");
                    uninstall.SetValue("InstallLocation", target);
                    uninstall.SetValue("DisplayIcon", Path.Combine(target, "assets", "alroza-spilarinn-076.ico"));
                    uninstall.SetValue("UninstallString", "\"" + Path.Combine(target, "Uninstall.exe") + "\"");
                    uninstall.SetValue("NoModify", 1); uninstall.SetValue("NoRepair", 1);
                }
            }
            catch (UnauthorizedAccessException) { File.WriteAllText(Path.Combine(target, "INSTALL-NOTES.txt"), "Installed successfully. Windows blocked registration in Apps and Features. To uninstall, close Alroza Spilarinn and run Uninstall.exe from this folder."); }
            status.Text = "Uppsetningu lokið.";
            install.Text = "Opna Alroza Spilarinn";
            // Setting Tag switches the button's click handler into launch mode.
            install.Enabled = true; install.Tag = true;
            if (!silent)MessageBox.Show("Alroza Spilarinn er uppsett. Flýtileið er á skjáborðinu ef hún var valin.", "Uppsetningu lokið");
            return true;
        }
        catch (Exception exception)
        {
            // Silent runs show no dialog, so the full exception goes to a fixed file in the temp
            // folder instead.
            if (!silent)MessageBox.Show(exception.Message, "Uppsetning mistókst", MessageBoxButtons.OK, MessageBoxIcon.Error);
            else File.WriteAllText(Path.Combine(Path.GetTempPath(),"AlrozaSpilarinn-install-error.txt"),exception.ToString());
            // The button is re-enabled with Tag still null, so clicking it retries the
            // installation.
            install.Enabled = true;
            return false;
        }
    }
}
