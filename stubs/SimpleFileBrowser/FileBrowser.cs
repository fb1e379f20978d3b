// Stand-in for the SimpleFileBrowser asset: the load dialog is answered by the host.
// WaitForLoadDialog waits (frame by frame) until FileBrowser.AnswerLoadDialog is called with a
// path (picked) or null (cancelled). A path that no filter matches is refused, as the dialog
// would not offer it.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace SimpleFileBrowser
{
    public static class FileBrowser
    {
        public enum PickMode { Files }

        public class Filter
        {
            internal readonly string name;
            internal readonly string[] extensions;

            public Filter(string filterName, params string[] extensions)
            {
                name = filterName;
                this.extensions = extensions;
            }
        }

        private static Filter[] filters = new Filter[0];
        private static bool allFilesAllowed = true;
        private static bool waiting;

        public static bool Success { get; private set; }

        public static string[] Result { get; private set; }

        public static void SetFilters(bool showAllFilesFilter, params Filter[] filters)
        {
            allFilesAllowed = showAllFilesFilter;
            FileBrowser.filters = filters;
        }

        public static IEnumerator WaitForLoadDialog(PickMode pickMode, bool allowMultiSelection, string initialPath,
            string initialFilename, string title, string loadButtonText)
        {
            Success = false;
            Result = null;
            waiting = true;
            string offered = string.Join(", ", filters.Select(f => $"{f.name} ({string.Join(" ", f.extensions)})"));
            Debug.Log($"FileBrowser: \"{title}\" is open at \"{initialPath}\" for {offered}; waiting for the host's answer");
            while (waiting) yield return null;
        }

        /// <summary>The host's answer to the open load dialog: a picked file, or null to cancel.</summary>
        public static void AnswerLoadDialog(string path)
        {
            if (!waiting)
            {
                Debug.LogWarning("FileBrowser: no load dialog is open");
                return;
            }
            if (path != null && !allFilesAllowed && !filters.Any(f => f.extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase)))
            {
                Debug.LogWarning("FileBrowser: the dialog does not offer " + path);
                return;
            }
            Success = path != null;
            Result = path != null ? new[] { path } : null;
            waiting = false;
        }
    }
}
