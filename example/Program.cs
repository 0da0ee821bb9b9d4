/*
 * The example host: plays the loader and the game on the stand-ins in stubs/. It points the loader
 * at GAME_FOLDER/BepInEx, loads the real plug-in, makes the keyboard, then reads one command a line
 * from standard input (see the README) and lets one frame of 1/60 s pass after each. The end of
 * the input without "quit" ends the program as a crash would, with no clean exit in the log.
 */
using System.Globalization;
using BepInEx;
using SpellBrigadeLamaPen;
using UnityEngine;
using UnityEngine.InputSystem;

// One frame at 60 frames a second; each PlayerLoop.Frame call adds it to Time.unscaledTime, so
// "wait" and the frame after each command move the clock the mod reads.
const float frame = 1f / 60f;

var gameFolder = args.Length > 0 ? args[0] : Environment.CurrentDirectory;
// This must come before new Plugin(), because BasePlugin's constructor builds the config path from
// BepInExRootPath and creates that folder; set later, the config would land under the current
// directory.
Paths.BepInExRootPath = Path.Combine(gameFolder, "BepInEx");
new Plugin().Load();
// The same Keyboard is kept in keyboard so that the ctrl commands can press its keys and the loop
// can release them.
var keyboard = Keyboard.current = new Keyboard();

ObjectiveDirector? director = null;
// Lamas are kept in spawn order; the user names them by their 1-based place here, not by instance
// ID.
var lamas = new List<HerdingTarget>();

string? line;
// ReadLine returns null at the end of the input, and the loop then ends without PlayerLoop.Quit,
// so OnApplicationQuit never runs.
while ((line = Console.ReadLine()) != null)
{
    // Because empty entries are dropped, a blank or all-space line runs no command and passes no
    // frame.
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0)
    {
        continue;
    }

    var reply = Run(words);
    if (reply == "quit")
    {
        PlayerLoop.Quit();
        return;
    }

    if (reply != null)
    {
        Console.WriteLine(reply);
    }

    // Every command except quit passes one frame, even one that only replied with an error.
    PlayerLoop.Frame(frame);
    // A press lasts one frame: ctrl+1 and ctrl+2 set these three keys before Frame, and clearing
    // them here keeps the next frame from seeing them again.
    foreach (var key in new[] { keyboard.leftCtrlKey, keyboard.digit1Key, keyboard.digit2Key })
    {
        key.isPressed = key.wasPressedThisFrame = false;
    }
}

// One command; returns what to tell the user, "quit", or null.
string? Run(string[] words)
{
    // Invariant culture means "1.5" parses and "1,5" does not; one bad word rejects the whole
    // command before anything changes.
    var numbers = new float[words.Length - 1];
    for (var i = 1; i < words.Length; i++)
    {
        if (!float.TryParse(words[i], NumberStyles.Float, CultureInfo.InvariantCulture, out numbers[i - 1]))
        {
            return $"not a number: {words[i]}";
        }
    }

    // herd is null with no director, with no active objective, or after End, which clears the
    // director's ActiveObjective.
    var herd = director?.ActiveObjective as HerdingObjectiveManager;
    HerdingTarget? lama = null;
    if (words[0] is "charm" or "move" or "arrive" && numbers.Length > 0)
    {
        var n = (int)numbers[0];
        // The lama number must be a whole number within range: "charm 2.5" fails because (int)2.5
        // is 2, and "charm 0" fails too.
        if (n != numbers[0] || n < 1 || n > lamas.Count)
        {
            return $"no lama {words[1]}";
        }

        lama = lamas[n - 1];
    }

    // The argument count is part of each case, so a known command with the wrong count falls
    // through to "not a command".
    switch (words[0], numbers.Length)
    {
        case ("host", 0):
        case ("client", 0):
            // Each host or client command makes a new director, and NetworkSingleton's constructor
            // makes it the new Instance.
            director = new ObjectiveDirector(IntPtr.Zero) { IsServer = words[0] == "host" };
            return null;
        case ("objective", 0):
            if (director == null)
            {
                return "not in a run: type host or client first";
            }

            director.StartObjective(Objective.Herding);
            return null;
        case ("lama", 2):
            if (herd == null)
            {
                return "no herding objective is running";
            }

            lamas.Add(herd.SpawnHerdingTarget(numbers[0], numbers[1]));
            return null;
        case ("charm", 1):
            // lama is set here, since ("charm", 1) means numbers.Length > 0 and the lookup above
            // ran.
            lama!.SetWillFollowHerders(true);
            lama.GetAnimationPlayer().SetIsLoving(true);
            return null;
        case ("move", 3):
            // The lama keeps its height; only x and z change.
            lama!.transform.position = new Vector3(numbers[1], lama.transform.position.y, numbers[2]);
            return null;
        case ("arrive", 1):
            // The lama jumps to the spot of its last WalkTowards, if any, and goes Idle, as if it
            // had finished the walk.
            if (lama!.WalkingTo is { } spot)
            {
                lama.transform.position = spot;
            }

            lama.TransitionToIdleState();
            return null;
        case ("ctrl+1", 0):
        case ("ctrl+2", 0):
            keyboard.leftCtrlKey.isPressed = true;
            var digit = words[0] == "ctrl+1" ? keyboard.digit1Key : keyboard.digit2Key;
            digit.isPressed = digit.wasPressedThisFrame = true;
            return null;
        case ("wait", 1):
            // The frame count is rounded: "wait 0.5" runs 30 frames and "wait 0" or a negative
            // wait runs none, besides the usual frame after the command.
            for (var i = 0; i < (int)MathF.Round(numbers[0] * 60f); i++)
            {
                PlayerLoop.Frame(frame);
            }

            return null;
        case ("end", 0):
            if (herd == null)
            {
                return "no herding objective is running";
            }

            // End sets despawning and clears ActiveObjective; the objective destroys itself on the
            // first Update a second later.
            herd.End();
            return null;
        case ("show", 0):
            for (var i = 0; i < lamas.Count; i++)
            {
                var l = lamas[i];
                var p = l.transform.position;
                // For example, HerdingTargetFollowState shows as Follow; a lama with no state
                // shows nothing.
                var state = l.currentState?.GetType().Name.Replace("HerdingTarget", "").Replace("State", "");
                Console.WriteLine($"lama {i + 1} (id {l.GetInstanceID()}): at ({p.x:0.0}, {p.z:0.0}), {state}, "
                                  + $"{(l.WillFollowHerders ? "charmed" : "not charmed")}, "
                                  + $"heart {(l.GetAnimationPlayer().IsLoving ? "on" : "off")}, "
                                  + $"{(l.IsInZone ? "in the pen" : "outside the pen")}");
            }

            return null;
        case ("quit", 0):
            return "quit";
        default:
            return $"not a command: {string.Join(' ', words)}";
    }
}
