// Stand-in for the running game itself: one process is one game instance (a host with a local
// player, or a client joined to one). It builds the world's objects, runs the frame loop in real
// time and takes its input from standard input, one command a line (see README).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.StandIn;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class GameRuntime
    {
        public static string PlayerName { get; private set; }
        public static string Account { get; private set; }
        public static long PlayerId { get; private set; }
        public static string Root { get; private set; }

        static GameObject s_world;
        static readonly ConcurrentQueue<string> s_input = new ConcurrentQueue<string>();
        static OutputLog s_log;
        static bool s_quit;
        static int s_delayFrames;
        static string s_waitText;
        static float s_waitUntil;
        static int s_mark;
        static int s_bots;

        // A name always gives the same account and player id, so records survive a restart.
        public static void Init(string name, string root)
        {
            PlayerName = name;
            Root = Path.GetFullPath(root);
            Directory.CreateDirectory(Root);
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(name));
            Account = "7656119" + (BitConverter.ToUInt64(hash, 0) % 10000000000UL).ToString("D10");
            PlayerId = (long)(BitConverter.ToUInt64(hash, 8) & 0x7FFFFFFFFFFFFFFFUL) | 1L;
            s_log = new OutputLog(System.Console.Out);
            System.Console.SetOut(s_log);
            var main = new GameObject("_Main");
            main.AddComponent<Console>();
            main.AddComponent<Menu>();
            GameLog.Info("Instance " + name + " account=" + Account + " playerid=" + PlayerId + " root=" + Root);
        }

        public static void Host(int port, string world)
        {
            ZNet net = CreateWorld();
            net.StartServer(port, world);
            AddWorldObjects();
            Game.instance.SpawnPlayer();
        }

        public static void Join(string address)
        {
            ZNet net = CreateWorld();
            string[] parts = address.Split(':');
            if (!net.Connect(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : 2456)) { LeaveWorld(); return; }
            AddWorldObjects();
        }

        static ZNet CreateWorld()
        {
            s_world = new GameObject("_World");
            return s_world.AddComponent<ZNet>();
        }

        static void AddWorldObjects()
        {
            s_world.AddComponent<ZNetScene>();
            s_world.AddComponent<ObjectDB>();
            s_world.AddComponent<ZoneSystem>();
            s_world.AddComponent<RandEventSystem>();
            s_world.AddComponent<Game>();
            s_world.AddComponent<Hud>();
            s_world.AddComponent<MessageHud>();
            s_world.AddComponent<Minimap>();
            s_world.AddComponent<Chat>();
            s_world.AddComponent<InventoryGui>();
            s_world.AddComponent<StoreGui>();
            s_world.AddComponent<TextInput>();
            s_world.AddComponent<TextViewer>();
            s_world.AddComponent<BuildUi>();
            s_world.AddComponent<EnemyHud>();
            var camera = new GameObject("Main Camera");
            camera.transform.SetParent(s_world.transform, false);
            camera.AddComponent<Camera>();
            camera.AddComponent<GameCamera>();
            ServerOptionsGUI.Build(s_world.transform);
        }

        // Back to the main menu: the world and everything in it goes.
        internal static void LeaveWorld()
        {
            foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None)) Object.Destroy(view.gameObject);
            if (s_world != null) Object.Destroy(s_world);
            s_world = null;
            Player.m_localPlayer = null;
        }

        public static void Run()
        {
            new Thread(() => { string line; while ((line = System.Console.In.ReadLine()) != null) s_input.Enqueue(line); }) { IsBackground = true }.Start();
            var clock = Stopwatch.StartNew();
            while (!s_quit)
            {
                long start = clock.ElapsedMilliseconds;
                ProcessInput();
                PlayerLoop.RunFrame();
                int sleep = 33 - (int)(clock.ElapsedMilliseconds - start);
                if (sleep > 0) Thread.Sleep(sleep);
            }
            GameLog.Info("Quit");
            System.Console.Out.Flush();
        }

        // Each command completes before the next: input commands wait out the frames they act in,
        // `wait` holds the queue until its text is printed or drawn.
        static void ProcessInput()
        {
            if (s_waitText != null)
            {
                if (s_log.ContainsSince(s_mark, s_waitText) || GuiRecorder.Drawn(s_waitText)) { System.Console.Out.WriteLine("waited: " + s_waitText); s_waitText = null; }
                else if (Time.unscaledTime > s_waitUntil) { System.Console.Out.WriteLine("wait timed out: " + s_waitText); s_waitText = null; }
                else return;
            }
            if (s_delayFrames > 0) { s_delayFrames--; return; }
            while (s_waitText == null && s_delayFrames == 0 && !s_quit && s_input.TryDequeue(out string line))
            {
                try { Execute(line.Trim()); }
                catch (Exception e) { System.Console.Out.WriteLine("command failed: " + e.Message); }
            }
        }

        static void Execute(string line)
        {
            if (line.Length == 0) return;
            int space = line.IndexOf(' ');
            string command = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            if (command != "wait") s_mark = s_log.Count;
            switch (command)
            {
                case "key": InputState.Press(rest); s_delayFrames = 2; break;
                case "hold":
                    {
                        int cut = rest.LastIndexOf(' ');
                        int frames = cut > 0 && int.TryParse(rest.Substring(cut + 1), out int n) ? n : 1;
                        foreach (string name in (cut > 0 ? rest.Substring(0, cut) : rest).Split('+')) InputState.Hold(name.Trim(), frames);
                        s_delayFrames = frames + 1;
                        break;
                    }
                case "screen": System.Console.Out.Write("=== screen ===\n" + GuiRecorder.Describe() + "=== end ===\n"); break;
                case "click":
                    if (!(int.TryParse(rest, out int index) ? GuiRecorder.Click(index) : GuiRecorder.Click(rest))) System.Console.Out.WriteLine("click: no such control " + rest);
                    s_delayFrames = 2;
                    break;
                case "set":
                    {
                        int cut = rest.IndexOf(' ');
                        if (cut < 0 || !int.TryParse(rest.Substring(0, cut), out int field) || !GuiRecorder.Set(field, rest.Substring(cut + 1))) System.Console.Out.WriteLine("set: no such control " + rest);
                        s_delayFrames = 2;
                        break;
                    }
                case "console": Console.instance.TryRunCommand(rest); s_delayFrames = 1; break;
                case "chat":
                    if (Chat.instance == null) { System.Console.Out.WriteLine("chat: not in a world"); break; }
                    Chat.instance.m_input.text = rest; Chat.instance.InputText(); Chat.instance.m_input.text = ""; s_delayFrames = 1;
                    break;
                case "world": System.Console.Out.Write(WorldReport.Describe()); break;
                case "spawn": Spawn(rest); s_delayFrames = 1; break;
                case "give": Give(rest); s_delayFrames = 1; break;
                case "goto": Goto(rest); s_delayFrames = 2; break;
                case "wait": s_waitText = rest; s_waitUntil = Time.unscaledTime + 30f; break;
                case "quit": s_quit = true; break;
                default: System.Console.Out.WriteLine("unknown command: " + command); break;
            }
        }

        // spawn PREFAB [DISTANCE]: in front of the local player (2 m by default).
        static void Spawn(string args)
        {
            string[] parts = args.Split(' ');
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(parts[0]) : null;
            Player local = Player.m_localPlayer;
            if (prefab == null || local == null) { System.Console.Out.WriteLine("spawn: unknown prefab or no player: " + parts[0]); return; }
            float distance = parts.Length > 1 && float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float d) ? d : 2f;
            Vector3 position = local.transform.position + local.transform.forward * distance;
            GameObject go = ZNetScene.instance.SpawnObject(prefab, position, Quaternion.identity);
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            // A spawned Player is a bot: no player id, no profile name, only a stored display name.
            if (go.GetComponent<Player>() != null) zdo.Set("ValheimAIPlayerName", "Bot" + ++s_bots);
            GameLog.Info("Spawned " + prefab.name + " " + zdo.m_uid + " at " + position);
        }

        // goto X Z: the local player walks there at once (no teleport).
        static void Goto(string args)
        {
            string[] parts = args.Split(' ');
            Player local = Player.m_localPlayer;
            if (local == null || parts.Length != 2 || !float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z)) { System.Console.Out.WriteLine("goto: no player or bad position: " + args); return; }
            local.transform.position = new Vector3(x, local.transform.position.y, z);
            GameLog.Info(GameRuntime.PlayerName + " went to " + local.transform.position);
        }

        // give ITEM COUNT: into the local inventory; equipment is equipped and arrives worn.
        static void Give(string args)
        {
            string[] parts = args.Split(' ');
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(parts[0]) : null;
            Player local = Player.m_localPlayer;
            int count = parts.Length > 1 && int.TryParse(parts[1], out int c) ? c : 1;
            if (prefab == null || local == null) { System.Console.Out.WriteLine("give: unknown item or no player: " + parts[0]); return; }
            var before = new HashSet<ItemDrop.ItemData>(local.GetInventory().GetAllItems());
            if (!local.GetInventory().AddItem(prefab, count)) System.Console.Out.WriteLine("give: inventory full");
            foreach (ItemDrop.ItemData item in local.GetInventory().GetAllItems().Where(i => !before.Contains(i) && i.m_shared.m_equipable))
            {
                item.m_durability = item.GetMaxDurability() / 2f;
                if (!local.GetInventory().GetAllItems().Any(i => i.m_equipped && i.m_dropPrefab == item.m_dropPrefab)) local.EquipItem(item);
            }
            GameLog.Info("Gave " + count + " " + prefab.name);
        }
    }

    // Standard output, kept so `wait` can look back at what was printed.
    sealed class OutputLog : TextWriter
    {
        readonly TextWriter m_inner;
        readonly List<string> m_lines = new List<string>();
        readonly StringBuilder m_current = new StringBuilder();
        public OutputLog(TextWriter inner) { m_inner = inner; }
        public override Encoding Encoding => m_inner.Encoding;
        public int Count { get { lock (m_lines) return m_lines.Count; } }

        public override void Write(char value)
        {
            lock (m_lines)
            {
                m_inner.Write(value);
                if (value == '\n') { m_lines.Add(m_current.ToString()); m_current.Clear(); m_inner.Flush(); }
                else m_current.Append(value);
            }
        }

        public override void Write(string value) { if (value != null) foreach (char c in value) Write(c); }
        public override void WriteLine(string value) { Write(value); Write('\n'); }
        public override void Flush() => m_inner.Flush();

        public bool ContainsSince(int mark, string text)
        {
            lock (m_lines)
            {
                for (int i = Math.Max(0, mark); i < m_lines.Count; i++) if (m_lines[i].Contains(text)) return true;
                return m_current.ToString().Contains(text);
            }
        }
    }
}
