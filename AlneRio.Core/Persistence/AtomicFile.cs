using System.Text;

namespace AlneRio.Core.Persistence;

/// <summary>
/// Replaces a file whole: the text goes to a temporary file beside it, which then takes the file's
/// name, so a crash or a power cut in the middle leaves the old file as it was.
/// </summary>
public static class AtomicFile
{
    public static void Write(string path, string text)
    {
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                stream.Write(Encoding.UTF8.GetBytes(text));
                // On the disk before the rename, or a power cut could leave the name on an empty file.
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            File.Delete(temp);
            throw;
        }
    }
}
