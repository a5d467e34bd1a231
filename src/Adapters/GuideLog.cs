/*
 * Sends each message to BepInEx, at error level when HookFailure recognises it and at info level
 * otherwise. It then appends the message, with a local millisecond timestamp, to the plugin's own
 * log file, which stays open between writes.
 */
namespace FieldGuide.Adapters;

using System;
using System.IO;
using BepInEx.Logging;
using FieldGuide.Core;

/// <summary>BepInEx's log, and a file of this plugin's own.</summary>
internal sealed class GuideLog(ManualLogSource bepinex, string path)
{
    private readonly object _gate = new();
    private StreamWriter? _file;

    public void Write(string message)
    {
        try
        {
            // Exceptions from the BepInEx log are swallowed, so writing a log line never throws
            // into the caller.
            if (HookFailure.Is(message)) bepinex.LogError(message);
            else bepinex.LogInfo(message);
        }
        catch (Exception)
        {
        }

        // The lock serialises callers on the one shared StreamWriter, including its lazy opening.
        lock (_gate)
        {
            AppendToFile($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
        }
    }

    /// <summary>
    /// Opens once, and flushes every line.
    /// </summary>
    /// <remarks>
    /// Flushed per line because a line here exists to be found after something goes wrong. A failed
    /// write closes the file, and the next line opens it again.
    /// </remarks>
    private void AppendToFile(string line)
    {
        try
        {
            _file ??= OpenFile();
            _file.WriteLine(line);
        }
        catch (Exception)
        {
            CloseFile();
        }
    }

    // Write-share, not the default no-share: anything may still read the log while we append.
    private StreamWriter OpenFile() => new(
        new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) {AutoFlush = true};

    private void CloseFile()
    {
        try
        {
            _file?.Dispose();
        }
        catch (Exception)
        {
        }

        // Cleared even when Dispose throws, so the next write always opens a fresh stream.
        _file = null;
    }
}
