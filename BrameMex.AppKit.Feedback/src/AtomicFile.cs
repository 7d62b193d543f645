namespace BrameMex.AppKit.Feedback;

/// <summary>
/// Writes a whole file or nothing: the bytes go to a <c>.tmp</c> file beside the target, which is then
/// moved over it. A write cut off half way leaves only the <c>.tmp</c>, which the outbox later removes.
/// </summary>
public static class AtomicFile
{
    public static void Write(string path, byte[] bytes)
    {
        // A name of its own per write, so two programs writing the same file do not share one.
        var tmp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(tmp, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(tmp)) File.Delete(tmp);
        }
    }
}
