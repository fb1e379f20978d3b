// What one line of standard input means to the host. A line that starts with "{" is a message the
// browser page posts; the others are the host's own: key NAME, down NAME, up NAME, click X Y,
// press NAME, slide NAME VALUE, shoot X Y, pull, cover, uncover, file [PATH], reachable, quit.
using System;
using System.Globalization;
using CameraWall;
using SimpleFileBrowser;
using UnityEngine;
using UnityEngine.UI;
using Vuplex.WebView;

namespace Host
{
    public static class InputLines
    {
        public static void Handle(string line)
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0) return;
            if (trimmed.StartsWith("{"))
            {
                BrowserPage.Receive(trimmed);
                return;
            }
            string[] words = trimmed.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string argument = words.Length > 1 ? words[1].Trim() : null;
            switch (words[0])
            {
                case "quit":
                    Application.Quit();
                    return;
                case "key" or "down" or "up" when Enum.TryParse(argument, true, out KeyCode key) && Enum.IsDefined(key):
                    // "key" presses for one frame; "down" holds the key until its "up".
                    if (words[0] != "up") EngineLoop.KeyDown(key);
                    if (words[0] != "down") EngineLoop.KeyUp(key);
                    return;
                case "click" when TryParsePoint(argument, out Vector2 point):
                    EngineLoop.MouseDown(point);
                    return;
                case "press" when Array.Find(UnityEngine.Object.FindObjectsOfType<Button>(), b => b.name == argument && b.interactable) is Button button:
                    button.onClick.Invoke();
                    return;
                case "slide" when argument?.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [string name, string number]
                    && float.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out float value)
                    && Array.Find(UnityEngine.Object.FindObjectsOfType<Slider>(), s => s.name == name && s.interactable) is Slider slider:
                    slider.value = value;
                    return;
                case "shoot" when TryParsePoint(argument, out Vector2 hit):
                    // The sensor's datagram goes to the port the program listens on.
                    Wall.Shoot(hit.x, hit.y, UnityEngine.Object.FindObjectOfType<ImpactSensor>()?.UdpTriggerPort ?? 45454);
                    return;
                case "pull":
                    Wall.Pull();
                    return;
                case "cover":
                case "uncover":
                    Wall.Covered = words[0] == "cover";
                    return;
                case "reachable":
                    BrowserPage.Reachable = true;
                    return;
                case "file":
                    FileBrowser.AnswerLoadDialog(argument);
                    return;
            }
            Debug.LogWarning("Host: input line not understood: " + trimmed);
        }

        /// <summary>"X Y" in screen pixels, origin bottom-left.</summary>
        public static bool TryParsePoint(string text, out Vector2 point)
        {
            point = default;
            string[] parts = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)) return false;
            point = new Vector2(x, y);
            return true;
        }
    }
}
