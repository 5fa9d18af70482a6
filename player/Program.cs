// The start: makes the scene's one GameObject with PortGame and PortApp and runs the stand-in's frame loop until
// Application.Quit(code), whose code becomes the exit code. With -executeMethod Namespace.Class.Method it runs that
// static method instead, as Unity's batch mode does. The command line stays as it is for Environment.GetCommandLineArgs().
using System;
using System.Reflection;
using UnityEngine;

namespace AlbeTec.Player
{
    static class Program
    {
        static int Main(string[] args)
        {
            int i = Array.IndexOf(args, "-executeMethod");
            if (i >= 0 && i + 1 < args.Length)
            {
                string name = args[i + 1];
                int dot = name.LastIndexOf('.');
                var type = typeof(PortGame).Assembly.GetType(name.Substring(0, dot), true);
                try { type.GetMethod(name.Substring(dot + 1), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return 1; }
                return 0;
            }
            new GameObject("AlbeTec", typeof(PortGame), typeof(PortApp));
            return StandIn.RunUntilQuit(0);
        }
    }
}
