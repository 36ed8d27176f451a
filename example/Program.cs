// The start: runs the plugin in the stand-in game at about 60 frames a second, takes commands from
// standard input (one a frame) and prints what the player would see as it changes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Configuration;
using ModMenu.Behaviours.OptionList;
using ModMenu.Behaviours.OptionList.Dummies;
using TMPro;
using UnityEngine;

namespace Example;

static class Program
{
    /// <summary>
    /// The one world every command and every frame goes through; Main builds it before the reader
    /// thread starts, and the command handlers and Print use it from then on.
    /// </summary>
    static World world;
    /// <summary>
    /// The last text printed for each screen part, keyed by the part's name, with null for a part
    /// that was absent; Show compares against it so that only changes are printed.
    /// </summary>
    static readonly Dictionary<string, string> shown = new Dictionary<string, string>();
    static long waiting; // frames left of a :wait, run at the loop's pace before the next command

    static int Main(string[] args)
    {
        string data = "run", name = "Player", title = "Friday lobby";
        // Options are read in pairs, so a last option without a value is skipped silently. For
        // example, "--name Ann --lobby" sets only the name.
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            if (args[i] == "--data") data = args[i + 1];
            else if (args[i] == "--name") name = args[i + 1];
            else if (args[i] == "--lobby") title = args[i + 1];
            else { Console.Error.WriteLine("Options: --data DIR, --name NAME, --lobby TITLE"); return 2; }
        }
        world = new World(data, name, title);
        var commands = new ConcurrentQueue<string>();
        bool ended = false;
        // Console.ReadLine blocks, so input is read on its own thread and frames keep running
        // while no line arrives. IsBackground lets the process end after the loop breaks, even
        // while this thread still waits on input.
        new Thread(() =>
        {
            for (string line; (line = Console.ReadLine()) != null;) commands.Enqueue(line);
            // This is set only once standard input closes. The loop then ends after the queue is
            // empty and any :wait has run out.
            ended = true;
        }) { IsBackground = true }.Start();
        var clock = Stopwatch.StartNew();
        for (long frame = 0; ; frame++)
        {
            // A frame either runs one command or advances the world by one frame, never both.
            // While a :wait is counting down, no command is taken.
            if (waiting == 0 && commands.TryDequeue(out string command))
            {
                Console.WriteLine("> " + command);
                // :quit ends the loop at once, and any commands still queued are dropped.
                if (command.Trim() == ":quit") break;
                // Only these exception types are printed as "! message" and the loop goes on; any
                // other exception ends the program. Bad numbers, unknown keys, missing files and
                // closed menus all raise one of these types.
                try { Run(command); }
                catch (Exception e) when (e is ArgumentException or IOException or FormatException or InvalidDataException)
                { Console.WriteLine("! " + e.Message); }
            }
            else if (ended && waiting == 0) break;
            else
            {
                world.Frame();
                if (waiting > 0) waiting--;
            }
            Print(false);
            // This is how far the wall clock is behind this frame's planned start. With a frame
            // time of 0.02 s, frame 100 is due at 2000 ms; if 1990 ms have passed, the loop sleeps
            // 10 ms. When it is behind, it does not sleep, so frames run back to back until it
            // catches up.
            int ahead = (int)(frame * 1000 * World.FrameSeconds - clock.ElapsedMilliseconds);
            if (ahead > 0) Thread.Sleep(ahead);
        }
        world.Quit();
        return 0;
    }

    static void Run(string command)
    {
        // Any line that does not start with ':' is typed into the game as text.
        if (!command.StartsWith(':'))
        {
            world.Type(command);
            return;
        }
        // The line is split into at most three parts, so the third part keeps its inner spaces, as
        // in a chat message or a setting value.
        string[] parts = command.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string verb = parts[0], first = parts.Length > 1 ? parts[1] : "", rest = parts.Length > 2 ? parts[2] : null;
        switch (verb)
        {
            case ":join": world.Join(first, rest); break;
            case ":say": world.Say(first, rest ?? ""); break;
            case ":mute": world.Player(first).textMuted = true; break;
            case ":unmute": world.Player(first).textMuted = false; break;
            case ":explore": world.Steam.isInExplorationMap = first == "on"; break;
            case ":key": world.Press(Enum.Parse<KeyCode>(first)); break;
            // Seconds are parsed with the invariant culture, so "0.5" works on every system. The
            // value is turned into frames and rounded up, so any positive wait lasts at least one
            // frame.
            case ":wait": waiting = (long)Math.Ceiling(float.Parse(first, System.Globalization.CultureInfo.InvariantCulture) / World.FrameSeconds); break;
            // If the menu is closed, Escape is pressed to open it; if it is already open, one
            // frame passes so the change can show.
            case ":menu": if (world.Menu == null) world.Press(KeyCode.Escape); else world.Frame(); break;
            case ":click":
                // A row without a button, or with a button that is not interactable, does nothing,
                // but a frame still runs.
                ButtonDummy button = Row(first).GetComponent<ButtonDummy>();
                if (button != null && button.button.interactable) button.button.onClick.Invoke();
                world.Frame();
                break;
            case ":hover": Row(first).GetComponent<ButtonDummy>()?.Hover(); world.Frame(); break;
            case ":set":
                // A setting key may contain spaces, so the text after the section is matched
                // against each key in that section followed by a space, and the longest match
                // wins. With keys "Size" and "Size max", the text "Size max 12" picks "Size max"
                // with the value "12".
                ConfigEntryBase entry = world.Plugin.Config.Entries.Where(e => e.Definition.Section == first &&
                        rest != null && rest.StartsWith(e.Definition.Key + " "))
                    .OrderByDescending(e => e.Definition.Key.Length).FirstOrDefault()
                    ?? throw new ArgumentException("No setting " + first + " " + rest + ".");
                world.Set(first, entry.Definition.Key, rest.Substring(entry.Definition.Key.Length + 1));
                break;
            case ":voice": world.Voice(first, Wav(rest)); break;
            case ":mic": world.Mic(Wav(first)); break;
            case ":screen": Print(true); break;
            default: throw new ArgumentException("Unknown command " + verb + ".");
        }
    }

    static GameObject Row(string number)
    {
        // Rows are numbered from 1, as Print shows them.
        List<GameObject> rows = world.Menu?.Rows ?? throw new ArgumentException("The menu is closed: :menu opens it.");
        int index = int.Parse(number) - 1;
        return index >= 0 && index < rows.Count ? rows[index] : throw new ArgumentException("No row " + number + ".");
    }

    /// <summary>The samples of a 16-bit mono PCM WAV file at 16 kHz.</summary>
    static byte[] Wav(string path)
    {
        // The method walks the RIFF chunks, starting at byte 12, just past the "RIFF", size and
        // "WAVE" header.
        byte[] file = File.ReadAllBytes(path ?? throw new ArgumentException("Which WAV file?"));
        bool format = false;
        for (int at = 12; at + 8 <= file.Length;)
        {
            string chunk = System.Text.Encoding.ASCII.GetString(file, at, 4);
            int size = BitConverter.ToInt32(file, at + 4);
            // The fmt chunk is accepted only for PCM (format tag 1 at +8), one channel (+10),
            // VoiceStream.SampleRate (+12) and 16 bits per sample (+22).
            if (chunk == "fmt ")
                format = BitConverter.ToInt16(file, at + 8) == 1 && BitConverter.ToInt16(file, at + 10) == 1 &&
                         BitConverter.ToInt32(file, at + 12) == VoiceStream.SampleRate && BitConverter.ToInt16(file, at + 22) == 16;
            else if (chunk == "data" && format) return file[(at + 8)..Math.Min(file.Length, at + 8 + size)];
            // Chunks with an odd size are followed by one pad byte. For example, a chunk of size 5
            // moves the position on by 14.
            at += 8 + size + (size & 1);
        }
        throw new InvalidDataException(path + " is not a 16-bit mono PCM WAV at 16 kHz.");
    }

    /// <summary>Prints each part of the screen that changed since it was last printed, or all of it.</summary>
    static void Print(bool all)
    {
        string[] rows = world.Rows();
        // Each chat row is its own part, so only the rows that changed are printed again.
        for (int i = 0; i < rows.Length; i++) Show("chat " + (i + 1), rows[i], all);
        Show("hud", world.Hud, all);
        Show("picker", Picker(), all);
        OptionList menu = world.Menu;
        // The number printed before each row is the one that :click and :hover take.
        Show("menu", menu == null ? null : string.Join("\n", menu.Rows.Select((row, i) => $"  {i + 1}. {MenuRow(row)}")), all);
        Show("info", menu?.InfoTitle == null ? null : $"{menu.InfoTitle} ({menu.InfoSubtitle}): {menu.InfoBody}", all);
        // Every non-empty text named "Caption" in the scene is listed, one per line.
        Show("voice", string.Join("\n", UnityEngine.Object.FindObjectsOfType<TextMeshProUGUI>()
            .Where(text => text.name == "Caption" && text.text.Length > 0).Select(text => "  " + text.text)), all);
    }

    static void Show(string part, string text, bool all)
    {
        // Empty text counts as absent, so an empty part and a missing part compare equal.
        text = string.IsNullOrEmpty(text) ? null : text;
        if (!all && shown.GetValueOrDefault(part) == text) return;
        shown[part] = text;
        // In a full print, absent parts are left out. In change mode, a part that has disappeared
        // prints "(gone)". Text spanning several lines starts on the line below the part's name.
        if (text != null || !all) Console.WriteLine(part + ": " + (text == null ? "(gone)" : text.Contains('\n') ? "\n" + text : text));
    }

    /// <summary>The open picker's visible rows, the selected one marked.</summary>
    static string Picker()
    {
        GameObject picker = GameObject.Find("STRAFCHAT language picker");
        // When no picker object exists, the picker part is absent.
        if (picker == null) return null;
        var texts = new List<TextMeshProUGUI>();
        Collect(picker.transform, texts);
        // Only enabled texts named "Row" are listed, from top to bottom, since UI y grows upward.
        // The row drawn at full alpha is marked "  >" as the selected one.
        return string.Join("\n", texts.Where(row => row.name == "Row" && row.enabled)
            .OrderByDescending(row => row.rectTransform.anchoredPosition.y)
            .Select(row => (row.color.a >= 1f ? "  > " : "    ") + row.text + Native(texts, row)));
    }

    static string Native(List<TextMeshProUGUI> texts, TextMeshProUGUI row)
    {
        // A native name belongs to the row that sits at exactly the same y.
        TextMeshProUGUI native = texts.FirstOrDefault(text => text.name == "Native" && text.enabled &&
            text.rectTransform.anchoredPosition.y == row.rectTransform.anchoredPosition.y);
        return native == null ? "" : " (" + native.text + ")";
    }

    static void Collect(Transform at, List<TextMeshProUGUI> texts)
    {
        if (at.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI text) texts.Add(text);
        // The search is depth-first, so texts are collected in hierarchy order, a parent before
        // its children.
        for (int i = 0; i < at.childCount; i++) Collect(at.GetChild(i), texts);
    }

    static string MenuRow(GameObject row)
    {
        string label = row.GetComponent<TextMeshProUGUI>().text;
        // A row holding a button shows its label and the button's text, with "(off)" when the
        // button is not interactable. A row holding a dropdown shows its current value and its
        // options. Any other row is printed as a section heading.
        if (row.GetComponent<ButtonDummy>() is ButtonDummy button)
            return $"{label} [{button.ButtonText}]" + (button.button.interactable ? "" : " (off)");
        if (row.GetComponent<DropdownDummy>() is DropdownDummy picker)
            return $"{label}: {picker.Entry.BoxedValue} (of {picker.Options.Length}: {string.Join(", ", picker.Options)})";
        return "== " + label + " ==";
    }
}
