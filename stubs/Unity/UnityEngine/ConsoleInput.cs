// Stands in for the player's screen, mouse and keyboard when the stand-in runs with no window. Not a
// Unity API: started with -console, it reads one command a frame from standard input:
//   screen             prints the shown buttons, labels and text fields of every panel
//   click TEXT         clicks the first shown button reading TEXT (#NAME: the element so named)
//   type #NAME TEXT    sets the text field so named to TEXT
//   key KEY            presses a key (an InputSystem Key name) for one frame
//   wait SECONDS       holds the next commands back for that long (real time)
using System;
using System.Collections.Concurrent;
using System.Text;
using System.Threading;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace UnityEngine
{
    /// <summary>Console commands for the UI, read from standard input when the start passes -console.</summary>
    public static class ConsoleInput
    {
        private static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        private static bool started;
        private static Key? held;
        private static DateTime waitUntil;

        /// <summary>Starts reading standard input when the command line holds -console.</summary>
        public static void StartIfAsked()
        {
            if (started || Array.IndexOf(Environment.GetCommandLineArgs(), "-console") < 0) return;
            started = true;
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Enqueue(line.Trim());
            }) { IsBackground = true }.Start();
        }

        /// <summary>Lets go of last frame's key, then carries out one waiting command.</summary>
        public static void Pump()
        {
            if (held != null)
            {
                Keyboard.current?.Release(held.Value);
                held = null;
            }
            if (DateTime.UtcNow < waitUntil || !lines.TryDequeue(out string line) || line.Length == 0) return;
            string[] parts = line.Split(new[] { ' ' }, 2);
            string rest = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "screen":
                    var text = new StringBuilder();
                    foreach (Panel panel in Panel.all) Print(panel.visualTree, 0, text);
                    Console.Out.Write(text.ToString());
                    Console.Out.Flush();
                    return;
                case "click":
                    VisualElement target = Find(rest);
                    if (target == null) break;
                    using (ClickEvent click = ClickEvent.GetPooled())
                    {
                        click.target = target;
                        target.SendEvent(click);
                    }
                    return;
                case "type":
                    string[] field = rest.Split(new[] { ' ' }, 2);
                    if (Find(field[0]) is TextField input)
                    {
                        input.value = field.Length > 1 ? field[1] : "";
                        return;
                    }
                    break;
                case "wait":
                    if (double.TryParse(rest, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double seconds))
                    {
                        waitUntil = DateTime.UtcNow.AddSeconds(seconds);
                        return;
                    }
                    break;
                case "key":
                    if (Keyboard.current != null && Enum.TryParse(rest, true, out Key key))
                    {
                        Keyboard.current.Press(key);
                        held = key;
                        return;
                    }
                    break;
            }
            Debug.LogWarning("[Console] nothing to do for: " + line);
        }

        private static bool Shown(VisualElement e)
        {
            return e.resolvedStyle.display != DisplayStyle.None && e.resolvedStyle.visibility == Visibility.Visible;
        }

        /// <summary>The first shown element named "#NAME", or the first shown button whose text (or a label in it) is the text.</summary>
        private static VisualElement Find(string what)
        {
            foreach (Panel panel in Panel.all)
            {
                VisualElement hit = FindIn(panel.visualTree, what);
                if (hit != null) return hit;
            }
            return null;
        }

        private static VisualElement FindIn(VisualElement e, string what)
        {
            if (!Shown(e)) return null;
            if (what.StartsWith("#") ? e.name == what.Substring(1)
                : e is Button b && (b.text == what || b.Query<Label>().ToList().Exists(l => l.text == what)))
            {
                return e;
            }
            foreach (VisualElement child in e.HierarchyChildren)
            {
                VisualElement hit = FindIn(child, what);
                if (hit != null) return hit;
            }
            return null;
        }

        private static void Print(VisualElement e, int depth, StringBuilder text)
        {
            if (!Shown(e)) return;
            string name = string.IsNullOrEmpty(e.name) ? "" : " #" + e.name;
            if (e is TextField field) text.Append(' ', depth * 2).Append("[field" + name + "] ").AppendLine(field.value);
            else if (e is Button button) text.Append(' ', depth * 2).Append("[button" + name + "] ").AppendLine(button.text);
            else if (e is Label label && !string.IsNullOrEmpty(label.text)) text.Append(' ', depth * 2).AppendLine(label.text);
            if (e is TextField) return;
            foreach (VisualElement child in e.HierarchyChildren) Print(child, e is Button ? depth + 1 : depth, text);
        }
    }
}
