// The program's start: builds the main scene, then runs frames in real time. Each line on
// standard input is handed to the program at the start of a frame; the program ends at the end
// of standard input or on a line "quit". With --mouse-impacts, mouse clicks stand in for impacts;
// with --page-unreachable, the page fails to load until a line "reachable".
using System;
using System.Threading;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Vuplex.WebView.BrowserPage.Reachable = Array.IndexOf(args, "--page-unreachable") < 0;
            MainScene.Build(Array.IndexOf(args, "--mouse-impacts") >= 0);
            bool inputEnded = false;
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string received = line;
                    EngineLoop.Post(() => InputLines.Handle(received));
                }
                EngineLoop.Post(() => inputEnded = true);
            });
            reader.IsBackground = true;
            reader.Start();
            EngineLoop.Run(() => !inputEnded);
            EngineLoop.Shutdown();
            EngineLoop.Reset();
            return 0;
        }
    }
}
