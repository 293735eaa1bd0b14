using AlneRio.Core.Persistence;
using AlneRio.Core.Syncing;

namespace AlneRio.Core;

/// <summary>
/// Keeps this PC's settings and the sync folder's settings file in step. It reads the file when it
/// starts, when asked to (the settings panel opening) and on a regular check, importing it when
/// another PC has changed it; and it writes this PC's settings shortly after they change here.
/// </summary>
/// <remarks>
/// The work is done on the thread that created the engine (the app's UI thread), since an import
/// changes what the windows show; only <see cref="StatusChanged"/> may come from elsewhere.
/// </remarks>
public sealed class SettingsSyncEngine : IDisposable
{
    /// <summary>A burst of changes, such as a few switches flipped in turn, makes one write.</summary>
    private static readonly TimeSpan WriteDelay = TimeSpan.FromSeconds(2);

    /// <summary>How often the folder is looked at for another PC's changes, and a failed write tried again.</summary>
    private static readonly TimeSpan CheckInterval = TimeSpan.FromMinutes(1);

    private readonly string _appId;
    private readonly string _version;
    private readonly ISyncedSettings _settings;
    private readonly ISettingsSyncPreferences _preferences;
    private readonly TimeProvider _time;
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly ITimer _writeTimer;
    private readonly ITimer _checkTimer;

    /// <summary>The file's text as this PC last read or wrote it, so that it is not imported again.</summary>
    private string? _seen;
    /// <summary>A local change that is not in the folder yet.</summary>
    private bool _pending;
    /// <summary>While the folder's settings are taken, the changes that makes are not sent back.</summary>
    private bool _importing;
    private bool _disposed;
    private SettingsSyncStatus _status;

    public SettingsSyncEngine(string appId, string version, ISyncedSettings settings, ISettingsSyncPreferences preferences, TimeProvider time)
    {
        _appId = appId;
        _version = version;
        _settings = settings;
        _preferences = preferences;
        _time = time;
        _writeTimer = time.CreateTimer(_ => OnOwnThread(Write), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        _checkTimer = time.CreateTimer(_ => OnOwnThread(Read), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    public SettingsSyncStatus Status
    {
        get => _status;
        private set
        {
            if (_status == value)
                return;
            _status = value;
            StatusChanged?.Invoke();
        }
    }

    /// <summary>Raised when <see cref="Status"/> changes, possibly off the UI thread.</summary>
    public event Action? StatusChanged;

    public void Start()
    {
        _checkTimer.Change(CheckInterval, CheckInterval);
        Read();
    }

    /// <summary>Takes the folder's settings if another PC changed them, and writes a change waiting here.</summary>
    public void Read() => Exchange(write: false);

    /// <summary>Writes this PC's settings to the folder, after taking another PC's changes found there.</summary>
    public void Write() => Exchange(write: true);

    /// <summary>As <see cref="Write"/>, and counts as synced now even when nothing had to move.</summary>
    public void SyncNow() => Exchange(write: true, force: true);

    /// <param name="useFolderSettings">True: the folder's settings are taken before this returns, and
    /// nothing is written. False: this PC's settings are written over the folder's.</param>
    public void Enable(string folder, bool useFolderSettings)
    {
        _preferences.SettingsSyncFolder = folder;
        _preferences.SettingsSyncEnabled = true;
        // What was seen of a folder before says nothing about what it holds now.
        _seen = null;
        if (useFolderSettings)
            Read();
        else
            Exchange(write: true, import: false);
    }

    /// <summary>Stops syncing; the folder stays chosen for the next time.</summary>
    public void Disable()
    {
        _preferences.SettingsSyncEnabled = false;
        _pending = false;
        _writeTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        Status = SettingsSyncStatus.Off;
    }

    /// <summary>Whether <paramref name="folder"/> holds settings of this app that can be read.</summary>
    public bool FolderHasSettings(string folder)
    {
        var path = SettingsFile.PathFor(folder, _appId);
        try
        {
            return File.Exists(path) && SettingsFile.Parse(File.ReadAllText(path), _appId) is { Shared.Count: > 0 };
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Something that travels changed here: it is written shortly.</summary>
    public void LocalChanged()
    {
        if (_importing || _disposed || !_preferences.SettingsSyncEnabled)
            return;
        _pending = true;
        Status = SettingsSyncStatus.Waiting;
        _writeTimer.Change(WriteDelay, Timeout.InfiniteTimeSpan);
    }

    public void Dispose()
    {
        _disposed = true;
        _writeTimer.Dispose();
        _checkTimer.Dispose();
    }

    /// <summary>
    /// Imports the folder's file when it differs from what this PC last saw, then writes this PC's
    /// settings when asked to or when the folder holds none of this app. A file that can't be read is neither
    /// imported nor written over; a folder out of reach is tried again on the next check.
    /// </summary>
    private void Exchange(bool write, bool import = true, bool force = false)
    {
        if (_disposed)
            return;
        if (!_preferences.SettingsSyncEnabled || _preferences.SettingsSyncFolder is not { Length: > 0 } folder)
        {
            Status = SettingsSyncStatus.Off;
            return;
        }
        _pending |= write;
        var path = SettingsFile.PathFor(folder, _appId);
        try
        {
            if (!Directory.Exists(folder))
            {
                Status = SettingsSyncStatus.Waiting;
                return;
            }
            var text = File.Exists(path) ? File.ReadAllText(path) : null;
            var exchanged = false;
            var none = text is null;
            if (text is not null && text != _seen)
            {
                if (SettingsFile.Parse(text, _appId) is not { } file)
                {
                    Status = SettingsSyncStatus.Unreadable;
                    return;
                }
                // A file that only other apps have written to yet holds nothing to take.
                none = file.Shared.Count == 0;
                if (import && !none)
                {
                    Import(file);
                    exchanged = true;
                }
                _seen = text;
            }
            if (_pending || none)
            {
                var merged = SettingsSection.Merged(text, _appId, _version, _settings.Export());
                if (merged != text)
                {
                    AtomicFile.Write(path, merged);
                    exchanged = true;
                }
                _seen = merged;
                _pending = false;
            }
            if (exchanged || force)
                _preferences.SettingsSyncLastSynced = _time.GetUtcNow();
            Status = SettingsSyncStatus.Synced;
        }
        catch (UnauthorizedAccessException)
        {
            Status = SettingsSyncStatus.Unreadable;
        }
        catch (IOException)
        {
            Status = SettingsSyncStatus.Waiting;
        }
    }

    private void Import(SettingsFile file)
    {
        _importing = true;
        try
        {
            _settings.Import(file.Shared, file.System);
        }
        finally
        {
            _importing = false;
        }
    }

    /// <summary>Timers call on the thread pool; the work goes to the engine's own thread where it has one.</summary>
    private void OnOwnThread(Action work)
    {
        if (_context is null)
            work();
        else
            _context.Post(_ => work(), null);
    }
}
