// Stands in for the player's screen, mouse and keyboard when the stand-in runs with no window. Not a
// Unity API: started with -console, it reads one command a frame from standard input:
//   screen             prints the shown buttons, labels and text fields (numbered) of every panel
//   click TEXT         clicks the first shown button reading TEXT (#NAME: the element so named)
//   type #NAME TEXT    sets the text field so named (or numbered N: type N TEXT) to TEXT
//   key KEY            presses a key (an InputSystem Key name) for one frame
//   text WORDS         types the words into the focused element (the keyboard's text input)
//   mouse X Y          moves the pointer to screen pixel X, Y (origin bottom left)
//   ground X Z         moves the pointer to where the ground point X, Z shows through the main camera
//   press BUTTON       holds a mouse button (left, right, middle) down; release BUTTON lets it go
//   wait SECONDS       holds the next commands back for that long (real time)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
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
                    Console.Out.Write(ScreenText(new List<TextField>()));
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
                    var fields = new List<TextField>();
                    ScreenText(fields);
                    if ((int.TryParse(field[0], out int number) && number >= 1 && number <= fields.Count ? fields[number - 1] : Find(field[0])) is TextField input)
                    {
                        input.value = field.Length > 1 ? field[1] : "";
                        return;
                    }
                    break;
                case "wait":
                    if (double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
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
                case "text":
                    Keyboard.current.TypeText(rest);
                    return;
                case "mouse":
                case "ground":
                    string[] xy = rest.Split(' ');
                    if (xy.Length == 2 && float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                        && float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                        && (parts[0] == "mouse" || Camera.main != null))
                    {
                        Vector3 at = parts[0] == "mouse" ? new Vector3(x, y, 0f) : Camera.main.WorldToScreenPoint(new Vector3(x, 0f, y));
                        Mouse.current.SetPosition(new Vector2(at.x, at.y));
                        return;
                    }
                    break;
                case "press":
                case "release":
                    int button = Array.IndexOf(new[] { "left", "right", "middle" }, rest);
                    if (button < 0) break;
                    if (parts[0] == "press") Mouse.current.Press(button);
                    else Mouse.current.Release(button);
                    return;
            }
            Debug.LogWarning("[Console] nothing to do for: " + line);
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
            // As in UI Toolkit: display none hides everything below; visibility is inherited until an element sets its own.
            if (e.resolvedStyle.display == DisplayStyle.None) return null;
            if (e.resolvedStyle.visibility == Visibility.Visible && (what.StartsWith("#") ? e.name == what.Substring(1)
                : e is Button b && (b.text == what || b.Query<Label>().ToList().Exists(l => l.text == what))))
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

        /// <summary>The shown buttons, labels and text fields of every panel; the fields are added to the list and numbered by it.</summary>
        private static string ScreenText(List<TextField> fields)
        {
            var text = new StringBuilder();
            foreach (Panel panel in Panel.all) Print(panel.visualTree, 0, text, fields);
            return text.ToString();
        }

        private static void Print(VisualElement e, int depth, StringBuilder text, List<TextField> fields)
        {
            if (e.resolvedStyle.display == DisplayStyle.None) return;
            string name = string.IsNullOrEmpty(e.name) ? "" : " #" + e.name;
            if (e.resolvedStyle.visibility == Visibility.Visible)
            {
                if (e is TextField field)
                {
                    fields.Add(field);
                    text.Append(' ', depth * 2).Append("[field " + fields.Count + name + "] ").AppendLine(field.value);
                    return;
                }
                if (e is Button button) text.Append(' ', depth * 2).Append("[button" + name + "] ").AppendLine(button.text);
                else if (e is Label label && !string.IsNullOrEmpty(label.text)) text.Append(' ', depth * 2).AppendLine(label.text);
            }
            foreach (VisualElement child in e.HierarchyChildren) Print(child, e is Button ? depth + 1 : depth, text, fields);
        }
    }
}
