/*
 * Replaces the named file with one new file holding the message as a single line, so the file
 * keeps just the latest message.
 */
namespace mga_downloader;

public static class MessageWriter
{
    public static void Write(string filename, string msg)
    {
        ArgumentNullException.ThrowIfNull(filename, nameof(filename));

        if (File.Exists(filename))
        {
            File.Delete(filename);
        }

        using var fs = File.Create(filename);
        using TextWriter writer = new StreamWriter(fs);
        writer.WriteLine(msg);
    }
}
