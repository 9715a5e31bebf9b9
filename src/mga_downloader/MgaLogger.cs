/*
 * Keeps a run log named mga_downloader.log in the given folder. The constructor creates the folder
 * if needed and empties the log, and each Write appends one line that starts with the local time
 * in brackets.
 */
namespace mga_downloader;

public class MgaLogger
{
    private readonly string _logName;

    public MgaLogger(string logFolder)
    {
        ArgumentNullException.ThrowIfNull(logFolder, nameof(logFolder));
        
        _logName = Path.Combine(logFolder, "mga_downloader.log");

        if (!Directory.Exists(logFolder))
        {
            Directory.CreateDirectory(logFolder);
        }

        InitLog();
    }

    public void InitLog()
    {
        if (File.Exists(_logName))
        {
            File.Delete(_logName);
        }

        File.Create(_logName).Dispose();
    }

    public void Write(string msg)
    {
        File.AppendAllLines(_logName, ["[" + DateTime.Now.ToString("yyy-MM-dd HH:mm:ss") + "] " + msg]);
    }
}
