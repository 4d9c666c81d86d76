using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.Passkeys.Logger;

/// <summary>
/// Writes the plugin's debug lines to one log file under App_Data
/// </summary>
public class ZENDATRALogger
{
    #region Fields

    private static readonly SemaphoreSlim _lock = new(1, 1);
    private readonly bool _enableLogging;

    #endregion

    #region Ctor

    public ZENDATRALogger(bool enableLogging)
    {
        _enableLogging = enableLogging;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the path of the log file
    /// </summary>
    public string GetLogFilePath()
    {
        return EngineContext.Current.Resolve<INopFileProvider>().MapPath("~/App_Data/Passkeys/passkeys-debug.log");
    }

    /// <summary>
    /// Appends a line to the log file
    /// </summary>
    /// <param name="message">Message</param>
    public async Task LogMessageAsync(string message)
    {
        if (!_enableLogging)
            return;

        var path = GetLogFilePath();
        await _lock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            await File.AppendAllTextAsync(path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Reads the log file
    /// </summary>
    /// <returns>The file's bytes; null when there is no log file</returns>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        var path = GetLogFilePath();
        return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
    }

    /// <summary>
    /// Empties the log file
    /// </summary>
    public void ClearLogFile()
    {
        var path = GetLogFilePath();
        _lock.Wait();
        try
        {
            if (File.Exists(path))
                File.WriteAllText(path, string.Empty);
        }
        finally
        {
            _lock.Release();
        }
    }

    #endregion
}
