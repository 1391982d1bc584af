using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// Uninstall.exe, the program that Setup's uninstall entry and INSTALL-NOTES.txt name. It lies in
/// the install folder, removes the files installed-files.txt lists there, the uninstall key and
/// the desktop shortcuts. The user's own files and the player's data in the profile folder stay.
/// </summary>
internal static class Uninstall
{
    private const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

    /// <summary>
    /// "--silent" shows no message; the exit code is 0 on success and 1 on failure, as Setup's
    /// "--install-silent" gives.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        bool silent = Array.IndexOf(args, "--silent") >= 0;
        try
        {
            Remove(Assembly.GetEntryAssembly().Location);
            if (!silent) MessageBox.Show("Alroza Spilarinn hefur verið fjarlægður. Lagalistar og stillingar haldast.", "Alroza Spilarinn");
            return 0;
        }
        catch (Exception exception)
        {
            if (!silent) MessageBox.Show(exception.Message, "Fjarlæging mistókst", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static void Remove(string self)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(self)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string manifest = Path.Combine(folder, "installed-files.txt");
        // Without the manifest nothing tells the player's files from the user's, so nothing goes.
        if (!File.Exists(manifest)) throw new IOException("Skráalistinn installed-files.txt finnst ekki í " + folder + ". Engu var eytt.");
        bool pending = false;
        foreach (string listed in File.ReadAllLines(manifest).Concat(new[] { "installed-files.txt", "INSTALL-NOTES.txt" }))
        {
            string path = Path.GetFullPath(Path.Combine(folder, listed));
            // Only paths inside the folder, as Deploy checks, so an edited manifest reaches nothing else.
            if (!path.StartsWith(folder, StringComparison.OrdinalIgnoreCase) || !File.Exists(path)) continue;
            // Windows refuses to delete the running exe, so it goes at the next start of Windows.
            try { File.Delete(path); }
            catch (UnauthorizedAccessException) { if (!string.Equals(path, Path.GetFullPath(self), StringComparison.OrdinalIgnoreCase) || !MoveFileEx(path, null, MOVEFILE_DELAY_UNTIL_REBOOT)) throw; pending = true; }
        }
        // Deepest first, so a folder whose subfolders were all emptied is empty in its turn.
        foreach (string directory in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories).OrderByDescending(path => path.Length))
            if (!Directory.EnumerateFileSystemEntries(directory).Any()) Directory.Delete(directory);
        if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        else if (pending && Directory.GetFileSystemEntries(folder).Length == 1) MoveFileEx(folder.TrimEnd(Path.DirectorySeparatorChar), null, MOVEFILE_DELAY_UNTIL_REBOOT);
        Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\AlrozaSpilarinn", false);
        foreach (string name in new[] { "Alroza Spilarinn.lnk", "Alroza Skin Creator.lnk" })
        {
            string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name);
            if (File.Exists(link)) File.Delete(link);
        }
    }
}
