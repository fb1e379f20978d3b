// What one line of standard input means to the host.
using System.Globalization;
using CameraWall;
using UnityEngine;

namespace Host
{
    public static class InputLines
    {
        public static void Handle(string line)
        {
            string trimmed = line.Trim();
            if (trimmed.Length == 0) return;
            if (trimmed == "quit")
            {
                Application.Quit();
                return;
            }
            string[] words = trimmed.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 3 && words[0] == "shoot" &&
                float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
                float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                Wall.Shoot(x, y);
                return;
            }
            if (trimmed == "pull" || trimmed == "cover" || trimmed == "uncover")
            {
                if (trimmed == "pull") Wall.Pull();
                else Wall.Covered = trimmed == "cover";
                return;
            }
            Debug.LogWarning("Host: unknown input line: " + trimmed);
        }
    }
}
