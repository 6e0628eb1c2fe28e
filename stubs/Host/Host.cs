// The start: does the host's part of a game session on the stand-ins. It creates the world (a server
// session and a local player), points BepInEx at a config folder, loads the plug-ins of Meldador.dll
// through the chainloader, steps the player loop and quits. Tests call the same methods.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    public static class Host
    {
        public const float FrameTime = 1f / 60f;

        /// <summary>Everything written to the console since the start.</summary>
        public static readonly StringBuilder Output = new StringBuilder();

        public static List<BaseUnityPlugin> Plugins { get; private set; }

        public static int Main(string[] args)
        {
            string dir = args.Length > 0 ? args[0] : Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
            int frames = args.Length > 1 ? int.Parse(args[1]) : 600;
            Start(dir);
            Step(frames);
            Quit();
            return 0;
        }

        public static void Start(string configDir)
        {
            System.Console.SetOut(new Tee(System.Console.Out, Output));
            Directory.CreateDirectory(configDir);
            Paths.ConfigPath = configDir;
            // BepInEx loads the plug-ins as the game starts, before any world exists.
            var dll = Path.Combine(AppContext.BaseDirectory, "Meldador.dll");
            Plugins = Chainloader.LoadPlugins(Assembly.Load(AssemblyName.GetAssemblyName(dll)));
            CreateWorld(configDir);
            SpawnPlayer();
        }

        /// <summary>A server session with this machine as the server.</summary>
        private static void CreateWorld(string configDir)
        {
            PlayerProfile.s_folder = Path.Combine(configDir, "characters");
            ZNet.SetUID(1L);
            ZInput.Initialize();
            var net = new GameObject("_NetScene");
            net.AddComponent<ZNet>();
            net.AddComponent<ZNetScene>();
            ZRoutedRpc.instance = new ZRoutedRpc();
            var main = new GameObject("_GameMain");
            main.AddComponent<Game>().m_playerProfile.m_playerID = 1001L;
            main.AddComponent<ZoneSystem>();
            main.AddComponent<ObjectDB>();
            main.AddComponent<Hud>();
            main.AddComponent<MessageHud>();
            main.AddComponent<Minimap>();
            new GameObject("_GUI", typeof(RectTransform), typeof(Canvas)).AddComponent<InventoryGui>();
        }

        /// <summary>The local player, loaded from its character file (a new character from its own first save).</summary>
        private static void SpawnPlayer()
        {
            var go = new GameObject("Player");
            go.AddComponent<ZNetView>();
            var skills = go.AddComponent<Skills>();
            foreach (Skills.SkillType t in Enum.GetValues(typeof(Skills.SkillType)))
                if (t != Skills.SkillType.None && t != Skills.SkillType.All) skills.m_skills.Add(new Skills.SkillDef { m_skill = t });
            var player = Player.m_localPlayer = go.AddComponent<Player>();
            if (!Game.instance.GetPlayerProfile().LoadPlayerFromDisk())
            {
                var pkg = new ZPackage();
                player.Save(pkg);
                player.Load(new ZPackage(pkg.GetArray()));
            }
            player.OnSpawned();
        }

        public static void Step(int frames, float dt = FrameTime)
        {
            for (int i = 0; i < frames; i++) PlayerLoop.Step(dt);
        }

        /// <summary>Steps frames until <paramref name="seconds"/> of game time have passed.</summary>
        public static void Wait(float seconds) => Step(Math.Max(1, (int)Math.Ceiling(seconds / FrameTime)));

        public static void Quit() => PlayerLoop.Quit();

        private sealed class Tee : TextWriter
        {
            private readonly TextWriter _out;
            private readonly StringBuilder _copy;
            public Tee(TextWriter output, StringBuilder copy) { _out = output; _copy = copy; }
            public override Encoding Encoding => _out.Encoding;
            public override void Write(char value) { _out.Write(value); lock (_copy) _copy.Append(value); }
            public override void Write(string value) { _out.Write(value); lock (_copy) _copy.Append(value); }
            public override void WriteLine(string value) { _out.WriteLine(value); lock (_copy) _copy.Append(value).Append('\n'); }
        }
    }
}
