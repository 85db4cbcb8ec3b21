// The start: one game instance with the plug-in loaded, doing what BepInEx and the game do.
//   host --name NAME --root DIR --port PORT --world WORLD [--plugin PATH | --vanilla]
//   join 127.0.0.1:PORT --name NAME --root DIR [--plugin PATH | --vanilla]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using StandIn;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0 || (args[0] != "host" && args[0] != "join"))
        {
            System.Console.Error.WriteLine("usage: host --name NAME --root DIR --port PORT --world WORLD | join HOST:PORT --name NAME --root DIR  [--plugin PATH] [--vanilla]");
            return 2;
        }
        var options = new Dictionary<string, string>();
        for (int i = args[0] == "join" ? 2 : 1; i < args.Length; i++)
            options[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "";
        string name = options.TryGetValue("--name", out string n) ? n : args[0] == "host" ? "Host" : "Player";
        string root = options.TryGetValue("--root", out string r) ? r : Path.Combine(Path.GetTempPath(), "game-" + name);

        GameRuntime.Init(name, root);
        Paths.SetRoot(GameRuntime.Root);
        // BepInEx's chainloader: load the plug-in's DLL, find its [BepInPlugin] type and add it to
        // the manager object.
        if (!options.ContainsKey("--vanilla"))
        {
            string path = options.TryGetValue("--plugin", out string p) ? p : Path.Combine(AppContext.BaseDirectory, "AdminManager.dll");
            Assembly assembly = Assembly.LoadFile(Path.GetFullPath(path));
            Type type = assembly.GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            new GameObject("BepInEx_Manager").AddComponent(type);
        }
        if (args[0] == "host")
            GameRuntime.Host(int.Parse(options.TryGetValue("--port", out string port) ? port : "2456"), options.TryGetValue("--world", out string world) ? world : "Dedicated");
        else
            GameRuntime.Join(args[1]);
        GameRuntime.Run();
        return 0;
    }
}
