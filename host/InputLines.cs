// What one line of standard input means to the host.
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
            Debug.LogWarning("Host: unknown input line: " + trimmed);
        }
    }
}
