/*
 * Driven by Tick, called repeatedly, and by Shutdown at the end. A session id and CSV path are
 * created lazily on the first enabled Tick, and rows are buffered and appended to the file when
 * flushed. Each Tick compares the hero's position with the previous one. A large jump within the
 * same scene is a warp, and a scene change writes an exit row and then an arrival row; otherwise
 * samples are taken on an interval. An arrival becomes bench_warp or door_warp after a recent
 * signal, warp when movement in the window was small, and enter otherwise.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace DaldaZo;

/// <summary>
/// Logs Hornet's room-local position to CSV while in gameplay.
/// </summary>
internal sealed class PositionTracker
{
    /// <summary>
    /// Matches the six comma-separated fields that Write appends per row.
    /// </summary>
    private const string Header = "utc,event,scene,x,y,z";

    private readonly PluginConfig _config;
    private readonly ManualLogSource _log;
    private readonly string _pluginDir;
    /// <summary>
    /// Rows waiting for the next Flush; cleared only after a successful append, so a failed write
    /// keeps them for a retry.
    /// </summary>
    private readonly StringBuilder _buffer = new();

    /// <summary>
    /// Empty until EnsureSession runs; Write drops rows while it is empty.
    /// </summary>
    private string _sessionId = "";
    private string _csvPath = "";
    private string _room = "";
    private Vector3 _lastPos;
    private bool _inRoom;
    private float _nextSampleAt;
    private float _nextFlushAt;
    /// <summary>
    /// Movement window: its start time, its origin, the furthest distance from that origin seen
    /// since, and the peak of the window before it, used to judge whether a room change was a
    /// teleport.
    /// </summary>
    private float _movementWindowStart;
    private Vector3 _movementWindowOrigin;
    private float _movementInWindow;
    private float _movementInPreviousWindow;
    /// <summary>
    /// Set by NotifyPendingWarp and consumed by the next arrival, unless _pendingWarpUntil has
    /// passed.
    /// </summary>
    private WarpSource _pendingWarp = WarpSource.None;
    private float _pendingWarpUntil;

    internal enum WarpSource
    {
        None,
        Bench,
        Door,
    }

    public PositionTracker(PluginConfig config, ManualLogSource log, string pluginDir)
    {
        _config = config;
        _log = log;
        _pluginDir = pluginDir;
    }

    /// <summary>
    /// A second call replaces the source and restarts the timeout; unscaled time keeps pauses and
    /// slow motion from affecting it.
    /// </summary>
    public void NotifyPendingWarp(WarpSource source)
    {
        _pendingWarp = source;
        _pendingWarpUntil = Time.unscaledTime + PendingWarpTimeoutSeconds();
    }

    public void Tick()
    {
        // Turning tracking off mid-room writes and flushes an exit row; the session stays, so
        // turning it back on continues in the same file.
        if (!_config.EnablePositionTracking.Value)
        {
            if (_inRoom)
            {
                Write("exit", _room, _lastPos, flush: true);
                _inRoom = false;
                _room = "";
            }
            return;
        }

        // Runs before the gameplay check, so the session and path exist from the first enabled
        // frame.
        EnsureSession();

        var gm = GameManager.instance;
        var hero = HeroController.instance;
        if (gm == null || hero == null || !gm.IsGameplayScene())
        {
            if (_inRoom)
            {
                Write("exit", _room, _lastPos, flush: true);
                _inRoom = false;
                _room = "";
            }
            return;
        }

        var scene = gm.GetSceneNameString();
        // An empty scene name leaves all state untouched for this frame.
        if (string.IsNullOrEmpty(scene))
            return;

        var pos = hero.transform.position;
        var now = Time.unscaledTime;

        // Tested before the scene change. A jump of at least WarpDistance since the previous frame
        // writes a warp row and restarts the window and the sample timer; at the default 15, going
        // from (0,0,0) to (20,0,0) counts.
        if (_inRoom && string.Equals(scene, _room, StringComparison.Ordinal) && IsSameRoomWarp(pos, _lastPos))
        {
            Write("warp", scene, pos, flush: true);
            _lastPos = pos;
            ResetMovementWindow(pos, now);
            _nextSampleAt = now + SampleInterval();
            return;
        }

        // The exit row uses the last position seen in the old room.
        if (_inRoom && !string.Equals(scene, _room, StringComparison.Ordinal))
        {
            Write("exit", _room, _lastPos, flush: true);
            _inRoom = false;
        }

        if (!_inRoom)
        {
            _room = scene;
            _inRoom = true;
            // A pending signal takes priority; otherwise the peak measured before this arrival
            // decides. With WalkThreshold 3, a peak of 1.2 gives warp and 8 gives enter, and a
            // session's first arrival has a peak of 0, so it is logged as warp.
            var arrivalEvent = ConsumePendingWarpEvent()
                ?? (LikelyTeleportArrival() ? "warp" : "enter");
            Write(arrivalEvent, scene, pos, flush: true);
            _nextSampleAt = now + SampleInterval();
            _lastPos = pos;
            ResetMovementWindow(pos, now);
            return;
        }

        // Reached only while staying in the same room.
        UpdateMovementWindow(pos, now);
        _lastPos = pos;

        if (now >= _nextSampleAt)
        {
            Write("sample", scene, pos, flush: false);
            _nextSampleAt = now + SampleInterval();
        }

        // Samples are buffered without flushing, so this timed flush is what writes them.
        if (now >= _nextFlushAt)
            Flush();
    }

    /// <summary>
    /// The exit row is buffered and then written by the final Flush, whatever the flush timer says.
    /// </summary>
    public void Shutdown()
    {
        if (_inRoom)
        {
            Write("exit", _room, _lastPos, flush: false);
            _inRoom = false;
            _room = "";
        }
        Flush();
    }

    /// <summary>
    /// Each reader clamps to a minimum, so zero or negative settings cannot sample or flag a warp
    /// on every frame.
    /// </summary>
    private float SampleInterval() =>
        Mathf.Max(0.1f, _config.TrackingSampleIntervalSeconds.Value);

    private float FlushInterval() =>
        Mathf.Max(1f, _config.TrackingFlushIntervalSeconds.Value);

    private float WarpDistance() =>
        Mathf.Max(1f, _config.TrackingWarpDistance.Value);

    private float MovementWindowSeconds() =>
        Mathf.Max(0.5f, _config.TrackingMovementWindowSeconds.Value);

    private float WalkThreshold() =>
        Mathf.Max(0.5f, _config.TrackingWalkThreshold.Value);

    /// <summary>
    /// Reads the raw setting, not the clamped one; 2 gives max(5, 30) = 30 s, and 0.2 gives 5 s.
    /// </summary>
    private float PendingWarpTimeoutSeconds() =>
        Mathf.Max(5f, _config.TrackingMovementWindowSeconds.Value * 15f);

    /// <summary>
    /// Clears the signal in every case, so one signal labels at most one arrival; an expired signal
    /// is dropped and yields null.
    /// </summary>
    private string? ConsumePendingWarpEvent()
    {
        if (_pendingWarp == WarpSource.None || Time.unscaledTime > _pendingWarpUntil)
        {
            _pendingWarp = WarpSource.None;
            return null;
        }
        var eventName = _pendingWarp switch
        {
            WarpSource.Bench => "bench_warp",
            WarpSource.Door => "door_warp",
            _ => null,
        };
        _pendingWarp = WarpSource.None;
        return eventName;
    }

    private bool IsSameRoomWarp(Vector3 pos, Vector3 previous) =>
        Vector3.Distance(pos, previous) >= WarpDistance();

    private bool LikelyTeleportArrival() =>
        Mathf.Max(_movementInWindow, _movementInPreviousWindow) < WalkThreshold();

    private void ResetMovementWindow(Vector3 pos, float now, float previousPeak = 0f)
    {
        _movementWindowStart = now;
        _movementWindowOrigin = pos;
        _movementInWindow = 0f;
        _movementInPreviousWindow = previousPeak;
    }

    /// <summary>
    /// Once the window is older than MovementWindowSeconds it restarts at the current position and
    /// its peak is kept as the previous window's, so a door walked through just after the restart
    /// still counts the walking before it. The peak is the largest straight-line distance from the
    /// origin, so walking away and back counts only the furthest point.
    /// </summary>
    private void UpdateMovementWindow(Vector3 pos, float now)
    {
        if (now - _movementWindowStart > MovementWindowSeconds())
        {
            ResetMovementWindow(pos, now, _movementInWindow);
            return;
        }
        _movementInWindow = Mathf.Max(
            _movementInWindow,
            Vector3.Distance(pos, _movementWindowOrigin));
    }

    /// <summary>
    /// 16 random bytes give a 32-character hex id. The path and the first flush deadline are fixed
    /// here for the whole session, so later CsvRelativePath changes take effect only in a new
    /// session.
    /// </summary>
    private void EnsureSession()
    {
        if (!string.IsNullOrEmpty(_sessionId))
            return;

        var bytes = new byte[16];
        using (var rng = RandomNumberGenerator.Create())
            rng.GetBytes(bytes);
        _sessionId = ToHex(bytes);
        _csvPath = BuildSessionCsvPath(_pluginDir, _config.TrackingCsvRelativePath.Value, DateTime.UtcNow, _sessionId);
        _nextFlushAt = Time.unscaledTime + FlushInterval();
        _log.LogInfo($"Position tracking session {_sessionId} -> {_csvPath}");
    }

    // Path relative to the plugin folder, with timestamp + short session id so each run is a distinct file.
    private static string BuildSessionCsvPath(string pluginDir, string relativeTemplate, DateTime utc, string sessionId)
    {
        var full = Path.GetFullPath(Path.Combine(pluginDir, relativeTemplate));
        var dir = Path.GetDirectoryName(full) ?? pluginDir;
        var baseName = Path.GetFileNameWithoutExtension(full);
        if (string.IsNullOrEmpty(baseName))
            baseName = "positions";
        var ext = Path.GetExtension(full);
        if (string.IsNullOrEmpty(ext))
            ext = ".csv";
        var stamp = utc.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        var shortId = sessionId.Length >= 8 ? sessionId.Substring(0, 8) : sessionId;
        return Path.Combine(dir, $"{baseName}_{stamp}_{shortId}{ext}");
    }

    private void Write(string eventName, string scene, Vector3 pos, bool flush)
    {
        if (string.IsNullOrEmpty(_sessionId) || string.IsNullOrEmpty(scene))
            return;

        var inv = CultureInfo.InvariantCulture;
        // Invariant culture keeps the decimal point from clashing with the comma separator, and
        // "0.###" rounds to three places, so 1.23456 becomes 1.235.
        _buffer.Append(DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", inv))
            .Append(',')
            .Append(eventName)
            .Append(',')
            .Append(scene)
            .Append(',')
            .Append(pos.x.ToString("0.###", inv))
            .Append(',')
            .Append(pos.y.ToString("0.###", inv))
            .Append(',')
            .Append(pos.z.ToString("0.###", inv))
            .Append('\n');

        if (flush)
            Flush();
    }

    /// <summary>
    /// Pushes the deadline forward even when there is nothing to write. The header is written only
    /// when the file does not exist yet, and on an exception the buffer and deadline stay as they
    /// are, so each following Tick tries again.
    /// </summary>
    private void Flush()
    {
        if (_buffer.Length == 0 || string.IsNullOrEmpty(_csvPath))
        {
            _nextFlushAt = Time.unscaledTime + FlushInterval();
            return;
        }

        try
        {
            var dir = Path.GetDirectoryName(_csvPath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            if (!File.Exists(_csvPath))
                File.WriteAllText(_csvPath, Header + "\n");

            File.AppendAllText(_csvPath, _buffer.ToString());
            _buffer.Clear();
            _nextFlushAt = Time.unscaledTime + FlushInterval();
        }
        catch (Exception ex)
        {
            _log.LogError($"Position CSV write failed: {ex}");
        }
    }

    /// <summary>
    /// Two lower-case hex digits per byte.
    /// </summary>
    private static string ToHex(byte[] bytes)
    {
        var sb = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes)
            sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
        return sb.ToString();
    }
}
