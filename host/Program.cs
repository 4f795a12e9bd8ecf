/*
 * Runs the game from the console: Main builds one scene through Scenes from the command-line
 * arguments, then hands every line of standard input to Commands.Run until input ends or a line
 * reads quit. Commands turns each line into fixed-step frames, button clicks, mouse and key input,
 * reflective method calls, added units, spawned or moved objects, or a printout of what the screen
 * holds. Any exception a line raises is caught and printed, so a bad line never ends the session.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using GalraVik.CloudMeadow.Combat;
using GalraVik.CloudMeadow.Enum;
using GalraVik.CloudMeadow.Managers;
using GalraVik.CloudMeadow.Monsters;
using GalraVik.CloudMeadow.Serialization;
using GalraVik.CloudMeadow.UI.Window;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Host
{
    /// <summary>
    /// The start: plays the engine's part. Builds the scene the command names, then turns each line
    /// on standard input into the player's input.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Returns 1 after printing the usage when the arguments fit no scene, and 0 once input is
        /// exhausted or quit is read.
        /// </summary>
        public static int Main(string[] args)
        {
            var scene = args.FirstOrDefault();

            if (scene == "dungeon")
            {
                Scenes.BuildDungeon();
            }
            else if ((scene == "combat" || scene == "saves") && args.Length == 2)
            {
                // Both file scenes need exactly one path after the scene name; the file is JSON
                // read into StartFile, so combat uses only Status, Combat and ReturnScene while
                // saves uses Status, LevelName and SaveInLevel.
                var file = JsonUtility.FromJson<StartFile>(File.ReadAllText(args[1]));

                if (scene == "combat")
                {
                    Scenes.BuildCombat(file.Status, file.Combat, file.ReturnScene);
                }
                else
                {
                    Scenes.BuildSaves(file.Status, file.LevelName, file.SaveInLevel);
                }
            }
            else
            {
                Console.WriteLine("usage: combat FILE | saves FILE | dungeon");
                return 1;
            }

            // Registered only after the build call, so it reports the scene loads raised from then
            // on, such as those triggered by commands.
            SceneManager.sceneLoaded += (loaded, mode) => Console.WriteLine("Scene loaded: " + loaded.name);

            string line;

            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Commands.Run(line);
            }

            return 0;
        }
    }

    /// <summary>
    /// The file of a start command: the game in progress, and the fight or the level.
    /// </summary>
    public class StartFile
    {
        /// <summary>
        /// Public fields, because JsonUtility fills only public or serialized fields; a field the
        /// file lacks keeps its default.
        /// </summary>
        public GameStatus Status;
        public CombatDescription Combat;
        public string ReturnScene;
        public string LevelName;
        public bool SaveInLevel;
    }

    /// <summary>
    /// The lines of standard input, the same for every scene.
    /// </summary>
    public static class Commands
    {
        public static void Run(string line)
        {
            // Words are split on single spaces with empties dropped, so a blank line gives no
            // words and the null case ignores it, while runs of spaces anywhere, JSON included,
            // count as one separator.
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

            try
            {
                switch (words.FirstOrDefault())
                {
                    case null:
                        break;
                    case "frames":
                        Frames(int.Parse(words[1]));
                        break;
                    case "click":
                        Click(words[1]);
                        break;
                    case "point":
                        Input.mousePosition = UnityEngine.Camera.main.WorldToScreenPoint(Find(words[1]).transform.position);
                        break;
                    case "mouse":
                        Input.PressMouseButton(words[1] == "0" || words[1] == "1"
                                                   ? int.Parse(words[1])
                                                   : throw new ArgumentException("the buttons are 0 and 1"));
                        break;
                    case "key":
                        Input.PressKey(Key(words[1]));
                        break;
                    case "hold":
                    case "release":
                        Input.HoldKey(Key(words[1]), words[0] == "hold");
                        break;
                    case "call":
                        var result = Call(words[1], words[2], words.Skip(3).ToArray());
                        if (result != null)
                        {
                            // Strings and primitives print as they are, engine objects by name,
                            // anything else as JsonUtility JSON; a null result, as from a void
                            // method, prints nothing.
                            Console.WriteLine(result is string || result.GetType().IsPrimitive ? result
                                              : result is UnityEngine.Object engineObject ? engineObject.name
                                              : JsonUtility.ToJson(result));
                        }
                        break;
                    case "add":
                        // The side word is parsed case-insensitively, and every word after it is
                        // rejoined with single spaces to form the MonsterStats JSON.
                        var side = (CombatSide)System.Enum.Parse(typeof(CombatSide), words[1], true);
                        CombatManagerNew.Instance.RuntimeAddUnit(JsonUtility.FromJson<MonsterStats>(string.Join(" ", words.Skip(2))), side);
                        break;
                    case "spawn":
                        // An optional sixth word names the parent object; without it the spawned
                        // object sits at the root.
                        var parent = words.Length > 5 ? Find(words[5]).transform : null;
                        Scenes.Spawn(words[1], words[2], Number(words[3]), Number(words[4]), parent);
                        break;
                    case "move":
                        var target = Find(words[1]);
                        target.transform.position = new Vector3(Number(words[2]), Number(words[3]), 0);
                        break;
                    case "show":
                        Show();
                        break;
                    default:
                        Console.WriteLine("unknown command: " + line.Trim());
                        break;
                }
            }
            catch (Exception e)
            {
                // Methods run through Call throw TargetInvocationException around the real error,
                // so the inner message is shown when there is one.
                Console.WriteLine($"cannot do '{line.Trim()}': {(e.InnerException ?? e).Message}");
            }
        }

        /// <summary>
        /// Runs that many frames of 1/60 s.
        /// </summary>
        public static void Frames(int count)
        {
            for (var i = 0; i < count; i++)
            {
                Application.RunFrame(1.0f / 60);
            }
        }

        /// <summary>
        /// Clicks the active button of that name, where it can be clicked.
        /// </summary>
        public static void Click(string name)
        {
            var button = Active<Button>().FirstOrDefault(b => b.name == name)
                         ?? throw new ArgumentException("no active button " + name);

            if (!button.interactable)
            {
                throw new ArgumentException(name + " cannot be clicked");
            }

            button.onClick.Invoke();
        }

        /// <summary>
        /// A public method of a component on the object of that name, or a static one of the type of
        /// that name, with the arguments converted to its parameters.
        /// </summary>
        public static object Call(string name, string method, params string[] args)
        {
            // An active object of that name takes precedence; only when none exists are types with
            // that simple name searched in the game's assembly and this host's, with a null target
            // for static calls.
            var go = GameObject.Find(name);
            var targets = go != null
                              ? go.GetComponents<Component>().Select(c => (c.GetType(), (object)c))
                              : new[] { typeof(GameManager).Assembly, typeof(Program).Assembly }
                                .SelectMany(a => a.GetTypes()).Where(t => t.Name == name).Select(t => (t, (object)null));

            foreach (var (type, target) in targets)
            {
                // Candidates must match name and argument count, and those with fewer string
                // parameters come first since conversion to string never fails: with Foo(int) and
                // Foo(string), '5' goes to the int one, while 'abc' fails there and falls to the
                // string one.
                var candidates = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                                     .Where(m => m.Name == method && m.GetParameters().Length == args.Length)
                                     .OrderBy(m => m.GetParameters().Count(p => p.ParameterType == typeof(string)));

                foreach (var candidate in candidates)
                {
                    object[] values;

                    try
                    {
                        values = candidate.GetParameters()
                                          .Select((p, i) => Convert.ChangeType(args[i], p.ParameterType, CultureInfo.InvariantCulture))
                                          .ToArray();
                    }
                    catch (FormatException)
                    {
                        // Only FormatException moves on to the next candidate; an
                        // OverflowException or InvalidCastException from ChangeType escapes to
                        // Run's catch.
                        continue;
                    }

                    return candidate.Invoke(candidate.IsStatic ? null : target, values);
                }
            }

            throw new ArgumentException($"no method {method} with {args.Length} arguments on {name}");
        }

        /// <summary>
        /// What the screen shows.
        /// </summary>
        public static void Show()
        {
            // Empty texts are skipped and the PlayerMessage text is left to the message loop
            // below; newlines become ' | ' so each text stays on one output line.
            foreach (var text in Active<Text>().Where(t => t.text.Length > 0 && !t.GetComponent<PlayerMessage>()))
            {
                Console.WriteLine($"text {text.name}: {text.text.Replace("\n", " | ")}");
            }

            foreach (var button in Active<Button>())
            {
                Console.WriteLine($"button {button.name}{(button.interactable ? string.Empty : " (cannot be clicked)")}");
            }

            foreach (var unit in Active<CombatUnit>())
            {
                // HP and its maximum, Stamina, are rounded up, so a unit at 0.2 HP shows 1 and
                // reads 0 only when fully down.
                Console.WriteLine($"unit {unit.name}: {unit.Side}, HP {Mathf.CeilToInt(unit.HP)}/{Mathf.CeilToInt(unit.Stats.Stamina)}"
                                  + (unit == CombatManagerNew.Instance.ActiveUnit ? ", has the turn" : string.Empty));
            }

            foreach (var message in Active<PlayerMessage>())
            {
                Console.WriteLine("message: " + message.GetComponent<Text>().text);
            }

            foreach (var identifier in Active<ObjectIdentifier>())
            {
                // Packs each identified object as the save menu would, so the line shows what a
                // save keeps; this needs SaveLoadMenu.Instance, which among the host's scenes only
                // the dungeon builds.
                var saved = SaveLoadMenu.Instance.PackGameObject(identifier.gameObject);
                // The ObjectIdentifier's own fields are dropped and those of every other component
                // are flattened into key=value pairs.
                var fields = saved.objectComponents.Where(c => c.componentName != typeof(ObjectIdentifier).FullName)
                                  .SelectMany(c => c.fields).Select(f => f.Key + "=" + f.Value);

                var parent = identifier.transform.parent;

                Console.WriteLine($"object {saved.name}: prefab {saved.prefabName}, id {saved.id ?? "none"}, "
                                  + $"parent {(parent == null ? "none" : parent.name)}, position {saved.position}, {string.Join(", ", fields)}");
            }
        }

        private static T[] Active<T>() where T : Component
        {
            return (T[])UnityEngine.Object.FindObjectsOfType(typeof(T));
        }

        private static GameObject Find(string name)
        {
            return GameObject.Find(name) ?? throw new ArgumentException("no active object " + name);
        }

        private static KeyCode Key(string name)
        {
            return (KeyCode)System.Enum.Parse(typeof(KeyCode), name, true);
        }

        private static float Number(string text)
        {
            // Invariant culture, so the decimal separator is always '.', whatever the machine's
            // locale.
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
