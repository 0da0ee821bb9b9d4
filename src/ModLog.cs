/*
 * Sends every log line both to the BepInEx log source and to a per-session file, and uses the STEP
 * lines in that file as a crash trail. Init must run first: it copies the old file aside, scans it
 * for its last STEP, then recreates the file. Until Init has run, or if opening the file fails,
 * lines go only to the console. Step, StepOnce and the Info/Warn/Error family all end in ToFile,
 * which writes one timestamped, flushed line. Once and Throttle are never cleared, so a once-key
 * fires at most once per game start, not once per objective.
 */
using BepInEx;
using BepInEx.Logging;

namespace SpellBrigadeLamaPen;

/// <summary>
/// Everything goes to the BepInEx console AND to
/// BepInEx/SpellBrigadeLamaPen.log, which is rotated on every start: the previous
/// session's log is kept as SpellBrigadeLamaPen.prev.log.
///
/// Besides the normal log lines the file gets a heartbeat of STEPS: "STEP  ..." lines. Each step is
/// flushed to disk as soon as it is logged. The steps around game code and native calls are written
/// BEFORE the call, so if the game dies inside it the last STEP line in the file, e.g.
///     02:10:13.283 STEP  first decharm: TransitionToIdleState() fallback
/// shows exactly where execution died. The next start reports that step as a crash, and the file
/// ends with a clean-exit marker when the game closes normally.
/// </summary>
internal static class ModLog
{
    private static ManualLogSource? _log;
    private static System.IO.StreamWriter? _file;

    /// <summary>
    /// Keys already used by the *Once methods. StepOnce prefixes "step:" so that a step key and an
    /// Info/Warn key with the same text do not block each other.
    /// </summary>
    private static readonly HashSet<string> Once = new();
    /// <summary>
    /// Per key, the time at which ErrorThrottled last wrote a full trace.
    /// </summary>
    private static readonly Dictionary<string, float> Throttle = new();

    /// <summary>The marker a clean shutdown ends the log with.</summary>
    public const string CleanExit = "clean exit";

    /// <summary>This session's log.</summary>
    public static string FilePath => Path.Combine(Paths.BepInExRootPath, "SpellBrigadeLamaPen.log");

    /// <summary>
    /// Last session's log, copied before this one is created. Its name says what it is, so it is not
    /// read back as this session's log.
    /// </summary>
    public static string PreviousFilePath => Path.Combine(Paths.BepInExRootPath, "SpellBrigadeLamaPen.prev.log");

    /// <summary>
    /// Set when the previous session did not end with a clean-exit marker: the step it was on when it
    /// went down. Null after a normal close.
    /// </summary>
    public static string? PreviousCrashStep { get; private set; }

    public static void Init(ManualLogSource log)
    {
        _log = log;

        try
        {
            if (System.IO.File.Exists(FilePath))
            {
                // The copy is made before the file is recreated below, because FileMode.Create
                // truncates it.
                System.IO.File.Copy(FilePath, PreviousFilePath, overwrite: true);

                string? last = null;
                foreach (var line in System.IO.File.ReadAllLines(FilePath))
                {
                    // ToFile writes the level "STEP " followed by a space, so every step line
                    // contains " STEP  " with two spaces. For "02:10:13.283 STEP  Load: done" the
                    // text after the match is "Load: done". Each later match overwrites the
                    // earlier one, leaving the file's last step.
                    var at = line.IndexOf(" STEP  ", StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        last = line[(at + " STEP  ".Length)..].Trim();
                    }
                }
                // A log with no STEP line at all, or one whose last step is the clean-exit marker,
                // reports no crash.
                if (last != null && last != CleanExit)
                {
                    PreviousCrashStep = last;
                }
            }
        }
        catch (Exception e)
        {
            log.LogWarning($"Could not read the previous {FilePath}: {e.Message}");
        }

        try
        {
            // FileShare.ReadWrite lets other readers open the file while the game runs. AutoFlush
            // pushes each line to disk, so a STEP survives a crash inside the very next call.
            _file = new System.IO.StreamWriter(new System.IO.FileStream(FilePath, System.IO.FileMode.Create,
                System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
            {
                AutoFlush = true
            };
            // This header is written straight to the file rather than through ToFile, so it
            // carries no level and is never taken for a step.
            _file.WriteLine($"{Plugin.Name} {Plugin.Version} log, started {DateTime.Now:yyyy-MM-dd HH:mm:ss}");

            if (PreviousCrashStep != null)
            {
                _file.WriteLine("Previous session did not exit cleanly; its last step was: " + PreviousCrashStep
                                + " (log kept as SpellBrigadeLamaPen.prev.log)");
            }
        }
        catch (Exception e)
        {
            log.LogWarning($"Could not open {FilePath}: {e.Message}");
        }
    }

    public static void Info(string msg)
    {
        _log?.LogInfo(msg);
        ToFile("INFO ", msg);
    }
    public static void Warn(string msg)
    {
        _log?.LogWarning(msg);
        ToFile("WARN ", msg);
    }
    public static void Error(string msg)
    {
        _log?.LogError(msg);
        ToFile("ERROR", msg);
    }
    public static void Debug(string msg)
    {
        _log?.LogDebug(msg);
        ToFile("DEBUG", msg);
    }

    /// <summary>
    /// A breadcrumb for the crash trail in SpellBrigadeLamaPen.log. STEP lines go only to the file,
    /// never to the BepInEx console. They are flushed as soon as they are written, so the last one
    /// in the file is the last step executed even when the game dies mid-call.
    /// </summary>
    public static void Step(string msg) => ToFile("STEP ", msg);

    /// <summary>A STEP line, only once for a given key.</summary>
    public static void StepOnce(string key, string msg)
    {
        if (Once.Add("step:" + key))
        {
            Step(msg);
        }
    }

    /// <summary>An Info line, only once for a given key.</summary>
    public static void InfoOnce(string key, string msg)
    {
        if (Once.Add(key))
        {
            Info(msg);
        }
    }

    /// <summary>A Warn line, only once for a given key.</summary>
    public static void WarnOnce(string key, string msg)
    {
        if (Once.Add(key))
        {
            Warn(msg);
        }
    }

    /// <summary>
    /// Exceptions inside an Update are logged every frame if allowed to throw; this caps it at one
    /// full trace per <paramref name="seconds"/> per <paramref name="key"/>.
    /// </summary>
    public static void ErrorThrottled(string key, Exception ex, float now, float seconds = 10f)
    {
        // A key seen for the first time always logs. Example with the default 10 s: a trace at
        // now=5 is written, one at 12 is dropped (7 < 10), and one at 15 is written and becomes
        // the new mark. Dropped exceptions leave nothing in either log.
        if (Throttle.TryGetValue(key, out var t) && now - t < seconds)
        {
            return;
        }

        Throttle[key] = now;

        Error($"[{key}] {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
    }

    private static void ToFile(string level, string msg)
    {
        if (_file == null)
        {
            return;
        }

        try
        {
            // Locking on the writer keeps lines whole if ToFile is ever reached from more than one
            // thread.
            lock (_file)
            {
                // The timestamp has no date, so lines written around midnight sort only by their
                // order in the file.
                _file.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {msg}");
            }
        }
        catch
        {
            // The log file is a convenience, never a reason to throw.
        }
    }
}
