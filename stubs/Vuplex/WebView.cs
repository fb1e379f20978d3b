// Stand-in for Vuplex 3D WebView (Vuplex.WebView). Here the host is the browser and its page:
// BrowserPage.Receive hands the program one message the page posts (one JSON line of the host's
// standard input), and every message the program posts to the page is written as one line to
// BrowserPage.Output (standard output unless a test captures it). The page counts as loaded at
// the prefab's first Update after the web view is initialized or reloaded; while BrowserPage.Reachable
// is false, that load fails instead.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Vuplex.WebView
{
    public enum ProgressChangeType { Failed, Finished }

    public class ProgressChangedEventArgs : EventArgs
    {
        internal ProgressChangedEventArgs(ProgressChangeType type) => Type = type;

        public ProgressChangeType Type { get; }
    }

    public class EventArgs<T> : EventArgs
    {
        internal EventArgs(T value) => Value = value;

        public T Value { get; }
    }

    public interface IWebView
    {
        event EventHandler<ProgressChangedEventArgs> LoadProgressChanged;

        /// <summary>Raised for each message the page posts to the program.</summary>
        event EventHandler<EventArgs<string>> MessageEmitted;

        /// <summary>Posts a message (JSON) to the page.</summary>
        void PostMessage(string message);

        void Reload();
    }

    public class CanvasWebViewPrefab : MonoBehaviour
    {
        private PageWebView page;

        /// <summary>Null until the prefab has initialized its web view (in Start).</summary>
        public IWebView WebView => page;

        public event EventHandler Initialized;

        private void Start()
        {
            page = new PageWebView();
            BrowserPage.Open(page);
            Initialized?.Invoke(this, EventArgs.Empty);
        }

        private void Update() => page?.FinishLoading();

        private void OnDestroy() => BrowserPage.Close(page);
    }

    internal sealed class PageWebView : IWebView
    {
        private bool loading = true;

        public event EventHandler<ProgressChangedEventArgs> LoadProgressChanged;

        public event EventHandler<EventArgs<string>> MessageEmitted;

        public void PostMessage(string message) => BrowserPage.Write(message);

        public void Reload() => loading = true;

        internal void FinishLoading()
        {
            if (!loading) return;
            loading = false;
            LoadProgressChanged?.Invoke(this, new ProgressChangedEventArgs(BrowserPage.Reachable ? ProgressChangeType.Finished : ProgressChangeType.Failed));
            if (!BrowserPage.Reachable) return;
            BrowserPage.Loaded();
        }

        internal void Emit(string message) => MessageEmitted?.Invoke(this, new EventArgs<string>(message));
    }

    /// <summary>The page in the stand-in browser (not a Vuplex name): the host and tests call it.</summary>
    public static class BrowserPage
    {
        private static readonly List<PageWebView> open = new List<PageWebView>();
        private static readonly Queue<string> pending = new Queue<string>();

        /// <summary>Where the messages the program posts go, one line each.</summary>
        public static TextWriter Output { get; set; } = Console.Out;

        /// <summary>False while the page can't be reached: its loads fail.</summary>
        public static bool Reachable { get; set; } = true;

        /// <summary>One message from the page (a JSON line), raised on the main thread's web views.</summary>
        public static void Receive(string message)
        {
            // The page posts only once it is loaded, so a message sent earlier waits until then.
            if (open.Count == 0) pending.Enqueue(message);
            foreach (var page in open.ToArray()) page.Emit(message);
        }

        internal static void Loaded()
        {
            while (open.Count > 0 && pending.Count > 0) Receive(pending.Dequeue());
        }

        internal static void Open(PageWebView page) => open.Add(page);

        internal static void Close(PageWebView page)
        {
            open.Remove(page);
            if (open.Count == 0) pending.Clear();
        }

        // JSON keeps no raw line break inside a value, so breaks between tokens become spaces.
        internal static void Write(string message)
        {
            Output.WriteLine(message.Replace("\r", " ").Replace("\n", " "));
            Output.Flush();
        }
    }
}
