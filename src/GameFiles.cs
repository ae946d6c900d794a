using System.Diagnostics;
using System.Xml;
using WinFormsMessageBox = System.Windows.Forms.MessageBox;

namespace EnglishSquares;

internal static class GameFiles
{
    /// <summary>
    /// User-options file in per-user local appdata. The executable folder is
    /// often read-only (Program Files, OneDrive-redirected Desktop).
    /// </summary>
    public static string UserOptionsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "EnglishSquares2027", "es_options.xml");

    /// <summary>Reads options from the user file, else the shipped defaults.</summary>
    public static string ReadOptionsPath =>
        File.Exists(UserOptionsPath)
            ? UserOptionsPath
            : Path.Combine(AppContext.BaseDirectory, "es_options.xml");

    /// <summary>
    /// Writes to a sibling temp file and renames it. An interrupted save never
    /// leaves a partial target file, and on the same volume the rename is atomic.
    /// </summary>
    public static void WriteXml(string path, Action<XmlWriter> write)
    {
        // GetFullPath resolves a relative path first, so the temp file is created in the same
        // folder, and therefore on the same volume, as the target.
        string folder = Path.GetDirectoryName(Path.GetFullPath(path))!;
        string temp = Path.Combine(folder, $".englishsquares-{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails rather than overwrite an existing file, and the writer and stream
            // are disposed before the move so every byte is flushed.
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            using (var writer = XmlWriter.Create(stream, new XmlWriterSettings { Indent = true }))
                write(writer);
            File.Move(temp, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp name no longer exists, and File.Delete does nothing
            // for a missing file, so this only removes leftovers from a failed write.
            File.Delete(temp);
        }
    }

    public static void OpenHelp() => OpenLink(Path.Combine(AppContext.BaseDirectory, "ReadMe.htm"));

    public static void OpenLink(string address)
    {
        try
        {
            ProcessStartInfo startInfo = new(address) { UseShellExecute = true };
            // The process handle is disposed at once because the panel never waits on the opened
            // program.
            using (Process.Start(startInfo)) { }
        }
        catch (System.ComponentModel.Win32Exception e)
        {
            // Only Win32Exception is caught, which covers a missing file or no registered handler.
            // Other exceptions still propagate.
            WinFormsMessageBox.Show(e.Message, "Unable to Open Link", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
