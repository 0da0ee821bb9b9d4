using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Logging;

namespace Earlier.SpellBrigadeLamaPen;

/// <summary>
/// The mod's log: every line goes to the BepInEx console and to BepInEx/SpellBrigadeLamaPen.log.
/// STEP lines only go to the file and mark how far the game got; the last one of the previous
/// session tells whether that session exited cleanly.
/// </summary>
internal static class ModLog
{
    /// <summary>
    /// Init checks whether the previous file's last step is exactly this text, so changing it makes
    /// every earlier clean exit look like a crash.
    /// </summary>
    public const string CleanExit = "clean exit";

    // A step line is "<time> STEP  <text>": the level is padded to five characters.
    private const string StepTag = " STEP  ";

    private static ManualLogSource? _log;
    private static StreamWriter? _file;

    /// <summary>
    /// Keys last for the whole session, so a "once" line is written once per process, not once per
    /// objective. StepOnce adds "step:" so its keys never clash with InfoOnce or WarnOnce keys of
    /// the same name.
    /// </summary>
    private static readonly HashSet<string> Once = new();
    private static readonly Dictionary<string, float> Throttle = new();

    public static string FilePath => Path.Combine(Paths.BepInExRootPath, "SpellBrigadeLamaPen.log");

    public static string PreviousFilePath => Path.Combine(Paths.BepInExRootPath, "SpellBrigadeLamaPen.prev.log");

    /// <summary>The last step of the previous session, when that session did not exit cleanly.</summary>
    public static string? PreviousCrashStep { get; private set; }

    public static void Init(ManualLogSource log)
    {
        _log = log;

        try
        {
            // Must run before the writer opens the file with FileMode.Create, which empties it and
            // would lose the previous session.
            if (File.Exists(FilePath))
            {
                // Overwrites any older prev.log, so only one earlier session is kept.
                File.Copy(FilePath, PreviousFilePath, true);
                string? lastStep = null;
                foreach (string line in File.ReadAllLines(FilePath))
                {
                    int at = line.IndexOf(StepTag, StringComparison.Ordinal);
                    // The last STEP line in the file wins. A file without step lines leaves
                    // PreviousCrashStep null.
                    if (at >= 0)
                        lastStep = line.Substring(at + StepTag.Length).Trim();
                }
                if (lastStep != null && lastStep != CleanExit)
                    PreviousCrashStep = lastStep;
            }
        }
        catch (Exception ex)
        {
            log.LogWarning("Could not read the previous " + FilePath + ": " + ex.Message);
        }

        try
        {
            // AutoFlush writes each line to disk at once, so a native crash still leaves its last
            // step in the file. FileShare.ReadWrite lets other programs open the file while the
            // game runs.
            _file = new StreamWriter(new FileStream(FilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
            {
                AutoFlush = true
            };
            _file.WriteLine("SpellBrigadeLamaPen " + Plugin.Version + " log, started "
                + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            if (PreviousCrashStep != null)
                _file.WriteLine("Previous session did not exit cleanly; its last step was: " + PreviousCrashStep
                    + " (log kept as SpellBrigadeLamaPen.prev.log)");
        }
        catch (Exception ex)
        {
            log.LogWarning("Could not open " + FilePath + ": " + ex.Message);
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

    /// <summary>A marker in the file only: names what the game is about to do.</summary>
    public static void Step(string msg)
    {
        ToFile("STEP ", msg);
    }

    public static void StepOnce(string key, string msg)
    {
        if (Once.Add("step:" + key))
            Step(msg);
    }

    public static void InfoOnce(string key, string msg)
    {
        if (Once.Add(key))
            Info(msg);
    }

    public static void WarnOnce(string key, string msg)
    {
        if (Once.Add(key))
            Warn(msg);
    }

    /// <summary>Logs the error, then stays quiet for this key for <paramref name="seconds"/>.</summary>
    public static void ErrorThrottled(string key, Exception ex, float now, float seconds = 10f)
    {
        // The first call for a key always logs. Example: logged at 3 s with seconds 10, so calls
        // up to just before 13 s are dropped, and the one at 13 s logs and restarts the wait.
        if (Throttle.TryGetValue(key, out float last) && now - last < seconds)
            return;
        Throttle[key] = now;
        Error("[" + key + "] " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
    }

    private static void ToFile(string level, string msg)
    {
        StreamWriter? file = _file;
        // When the file could not be opened, lines reach only the console, and Step lines are
        // dropped.
        if (file == null)
            return;
        try
        {
            // Serialises writes on the shared writer so two lines never interleave.
            lock (file)
            {
                file.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + level + " " + msg);
            }
        }
        catch
        {
            // The file log must never break the game.
        }
    }
}
