/*
 * Watches the configuration file and raises a signal that MenuTextService takes on its next tick.
 * Change, create and rename events arm the signal a short debounce ahead, so an editor's burst of
 * writes leads to one re-read. Times are in 100 ns ticks, the unit the service's intervals use.
 */
namespace CustomLobbyCode;

using System;
using System.IO;

/// <summary>
/// File watch for the configuration; a path that cannot be watched leaves IsWatching false.
/// </summary>
internal sealed class ConfigFileWatcher
{
    /// <summary>Delay between a file event and the re-read it prompts (0.2 s).</summary>
    private const long DebounceTicks = 2_000_000;

    private readonly FileSystemWatcher? _watcher;

    public ConfigFileWatcher(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        var full = Path.GetFullPath(path);
        _watcher = new FileSystemWatcher(Path.GetDirectoryName(full)!, Path.GetFileName(full))
        {
            NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.FileName | NotifyFilters.Size,
        };
        _watcher.Changed += OnFileEvent;
        _watcher.Created += OnFileEvent;
        _watcher.Renamed += OnFileEvent;
        _watcher.Error += (_, e) => LastError = e.GetException()?.Message;
        _watcher.EnableRaisingEvents = true;
    }

    public Signal Signal { get; } = new();

    public bool IsWatching => _watcher is { EnableRaisingEvents: true };

    public string? LastError { get; private set; }

    /// <summary>A monotonic clock in 100 ns ticks.</summary>
    public static long NowTicks() => Environment.TickCount64 * TimeSpan.TicksPerMillisecond;

    public void Dispose() => _watcher?.Dispose();

    private void OnFileEvent(object sender, FileSystemEventArgs e) => Signal.Arm(NowTicks() + DebounceTicks);
}

/// <summary>A re-read request that becomes due at a given tick; safe across threads.</summary>
internal sealed class Signal
{
    private readonly object _gate = new();
    private bool _armed;
    private long _dueTicks;

    /// <summary>Armed and not yet taken.</summary>
    public bool IsPending
    {
        get
        {
            lock (_gate)
            {
                return _armed;
            }
        }
    }

    public void Arm(long dueTicks)
    {
        lock (_gate)
        {
            _armed = true;
            _dueTicks = dueTicks;
        }
    }

    /// <summary>Takes and clears the signal once its due time has come.</summary>
    public bool TryTake(long now)
    {
        lock (_gate)
        {
            if (!_armed || now < _dueTicks)
            {
                return false;
            }

            _armed = false;
            return true;
        }
    }
}
