// The game's part for MunShot: a flight scene, the mod loaded as the loader does, a frame loop and the player's
// input, driven by commands from a script file or standard input (see README).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using KSP.Game;
using MunShot;
using SpaceWarp2.UI.API.Appbar;
using Stubs;
using UnityEngine;

namespace MunShotHost
{
    public static class Host
    {
        public static void Main(string[] args)
        {
            // When a path is given as the first argument, commands are read from that script file;
            // otherwise they are read from standard input, so the same command set works
            // interactively.
            TextReader commands = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            Start();
            // Commands run one at a time until the input ends or Run returns false on quit.
            for (string line; (line = commands.ReadLine()) != null;)
                if (!Run(line))
                    break;
        }

        /// <summary>Builds the flight scene, loads the mod as the loader does and enters flight.</summary>
        public static MunShotPlugin Start()
        {
            FlightScene.Build();
            // The mod folder is the directory of the assembly that contains MunShotPlugin.
            string modFolder = Path.GetDirectoryName(typeof(MunShotPlugin).Assembly.Location);
            var mod = ModLoader.Load<MunShotPlugin>("MunShot", modFolder);
            FlightScene.SetState(GameState.FlightView);
            Engine.RunFrame();
            Console.WriteLine($"Flight: photos and settings go to {Application.persistentDataPath}");
            return mod;
        }

        /// <summary>Carries out one command; false on quit.</summary>
        public static bool Run(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines whose first word begins with '#' are skipped silently, without
            // being echoed.
            if (words.Length == 0 || words[0].StartsWith('#')) return true;
            Console.WriteLine("> " + line.Trim());
            // The rest of the line after the command word keeps its inner spacing; for "click
            // Save  As" it is "Save  As".
            string rest = line.Trim().Substring(words[0].Length).Trim();
            try
            {
                switch (words[0])
                {
                    // A missing argument raises IndexOutOfRangeException and a bad number raises
                    // FormatException; the catch below reports both.
                    case "frames": Frames(int.Parse(words[1])); break;
                    case "key": Press(Keys(words[1]), 1); break;
                    case "hold": Press(Keys(words[1]), int.Parse(words[2])); break;
                    // Unlike key and hold, press and release leave a key down or up across later
                    // commands.
                    case "press": foreach (KeyCode key in Keys(words[1])) InputState.Press(key); Frames(1); break;
                    case "release": foreach (KeyCode key in Keys(words[1])) InputState.Release(key); Frames(1); break;
                    case "mouse": InputState.MousePosition = new Vector2(Number(words[1]), Number(words[2])); Frames(1); break;
                    case "down": InputState.SetButton(Button(words[1]), true); Frames(1); break;
                    case "up": InputState.SetButton(Button(words[1]), false); Frames(1); break;
                    case "wheel": InputState.AddScroll(Number(words[1])); Frames(1); break;
                    case "click":
                        // For "click Name hello world", text is "hello world"; with only one
                        // argument it is null.
                        string text = words.Length > 2 ? rest.Substring(words[1].Length).Trim() : null;
                        // The appbar is tried first, then the pause menu with the whole rest, then
                        // panels; Panels.LastError is printed only when all three decline.
                        if (!Appbar.Click(words[1]) && !FlightScene.ClickPauseMenu(rest) && !Panels.Click(words[1], text))
                            Console.WriteLine(Panels.LastError);
                        Frames(1);
                        break;
                    case "set":
                        // The name or label can be several words: the longest that names a shown control, the rest the value.
                        int cut = Math.Max(2, words.Length - 1);
                        while (!Panels.Set(string.Join(' ', words[1..cut]), string.Join(' ', words[cut..]))
                               && cut > 2 && Panels.LastError.StartsWith("No control named")) cut--;
                        if (Panels.LastError != null) Console.WriteLine(Panels.LastError);
                        Frames(1);
                        break;
                    case "menu":
                        if (!Panels.ChooseMenu(rest)) Console.WriteLine(Panels.LastError);
                        Frames(1);
                        break;
                    case "screen": Screen(); break;
                    case "inspect": Inspect(rest); break;
                    // The state name is matched without regard to case; an unknown name throws
                    // ArgumentException, which the catch reports.
                    case "state": FlightScene.SetState(Enum.Parse<GameState>(words[1], true)); Frames(1); break;
                    case "language": I2.Loc.LocalizationManager.CurrentLanguage = rest; Frames(1); break;
                    case "quit": return false;
                    default: Console.WriteLine($"Unknown command '{words[0]}'"); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException)
            {
                // Only format, index and argument errors are reported here. Any other exception,
                // such as OverflowException from int.Parse on a too-large count, leaves Run.
                Console.WriteLine($"Can't read '{line.Trim()}': {e.Message}");
            }
            return true;
        }

        static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.RunFrame();
        }

        /// <summary>
        /// "hold w+s 3" holds both keys for 3 frames, releases them, then runs 1 more frame so the
        /// release is seen: 4 frames in all. When Escape is among the keys, PressEscape runs after
        /// the release and before that last frame.
        /// </summary>
        static void Press(KeyCode[] keys, int frames)
        {
            foreach (KeyCode key in keys) InputState.Press(key);
            Frames(frames);
            foreach (KeyCode key in keys) InputState.Release(key);
            if (keys.Contains(KeyCode.Escape)) FlightScene.PressEscape();
            Frames(1);
        }

        /// <summary>
        /// "leftShift+w" gives LeftShift and W. Names are trimmed and matched without regard to
        /// case; an unknown name throws ArgumentException.
        /// </summary>
        static KeyCode[] Keys(string names) => names.Split('+').Select(name => Enum.Parse<KeyCode>(name.Trim(), true)).ToArray();
        /// <summary>
        /// The match is case-sensitive: only "left" (0) and "right" (1) are accepted.
        /// </summary>
        static int Button(string name) => name == "right" ? 1 : name == "left" ? 0 : throw new FormatException("left or right");
        /// <summary>
        /// Invariant culture means "1.5" parses the same under every locale.
        /// </summary>
        static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

        static void Screen()
        {
            foreach (string shown in Panels.Describe()) Console.WriteLine(shown);
            var menu = FlightScene.Game.UI.EscapeMenu.ShownEntries();
            // The pause menu heading is printed only when the menu shows at least one entry.
            if (menu.Count > 0) Console.WriteLine("[pause menu]");
            foreach (var entry in menu) Console.WriteLine($"  {entry.name} \"{entry.DisplayText}\"");
        }

        static void Inspect(string name)
        {
            // Inactive objects are included. Every transform whose name matches exactly is
            // printed, with world position, Euler rotation and lossy scale.
            var found = UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(t => t.name == name).ToList();
            if (found.Count == 0) Console.WriteLine($"Nothing named '{name}'");
            foreach (Transform t in found)
                Console.WriteLine($"{name}: position {t.position} rotation {t.eulerAngles} scale {t.lossyScale} active {t.gameObject.activeInHierarchy}");
        }
    }
}
