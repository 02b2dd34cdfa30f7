// The start: does the host's part and no more. The game lays out its folder and creates its world
// from the stand-ins, the loader loads the plug-ins, the engine runs the frames, and the player's
// typed console lines and key presses come from standard input.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host {
    public static class Program {
        public static int Main(string[] args) {
            string root = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "game");
            HostWorld.Create(root, HostWorld.PluginFiles);

            var lines = new BlockingCollection<string>();
            var reader = new Thread(() => {
                string line;
                while ((line = System.Console.In.ReadLine()) != null) {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            // About 30 frames a second, one typed line a frame, until the input ends.
            while (!lines.IsCompleted) {
                if (lines.TryTake(out string line)) {
                    HostWorld.Type(line);
                }
                StandInLoop.RunFrame();
                Thread.Sleep(33);
            }
            for (int i = 0; i < 30; i++) {
                StandInLoop.RunFrame();
                Thread.Sleep(33);
            }
            StandInLoop.Reset();
            return 0;
        }
    }

    public static class HostWorld {
        /// <summary>What the plug-in ships: its DLL and the data files beside it.</summary>
        public static readonly string[] PluginFiles = { "MoonPhases.dll", "moon_albedo.bin.gz", "moonphases.shaders" };

        /// <summary>Lays out the game folder, loads the plug-ins, then enters a world at 22:00 of day 1.</summary>
        public static void Create(string gameRoot, IEnumerable<string> pluginFiles) {
            Paths.GameRootPath = gameRoot;
            foreach (string file in pluginFiles) {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Paths.PluginPath, file), true);
            }
            Chainloader.Start();

            ZNet net = new GameObject("ZNet").AddComponent<ZNet>();
            net.SetNetTime(1.95 * 1800.0);
            new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
            EnvMan env = new GameObject("EnvMan").AddComponent<EnvMan>();
            env.m_dayLengthSec = 1800;
            env.m_dirLight = new GameObject("Directional Light").AddComponent<Light>();
            env.m_clouds = new GameObject("Clouds") { layer = 4 };
            new GameObject("Console").AddComponent<Console>();
            new GameObject("Chat").AddComponent<Chat>();
            new GameObject("MessageHud").AddComponent<MessageHud>();
            new GameObject("StealthSystem").AddComponent<StealthSystem>();

            GameObject cameraObject = new GameObject("Main Camera");
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.clearFlags = CameraClearFlags.Skybox;
            camera.farClipPlane = 10000f;
            cameraObject.AddComponent<GameCamera>();
            Camera.main = camera;

            // The game's sky material, holding the vanilla moon's, sun's and stars' properties.
            Material sky = new Material(Shader.Find("Custom/Skybox")) { name = "Skybox" };
            sky.SetTexture(Shader.PropertyToID("_MoonTex"), new Texture2D(256, 256, TextureFormat.RGBA32, false, false) { name = "moon" });
            sky.SetFloat(Shader.PropertyToID("_MoonSize"), 0.045f);
            sky.SetFloat(Shader.PropertyToID("_MoonTexScale"), 200f);
            sky.SetColor(Shader.PropertyToID("_MoonColor"), new Color(0.838f, 1.199f, 1.5f, 1f));
            sky.SetFloat(Shader.PropertyToID("_Exposure"), 1f);
            sky.SetFloat(Shader.PropertyToID("_FogHeightMin"), 0.05f);
            sky.SetFloat(Shader.PropertyToID("_FogHeightMax"), 0.6f);
            sky.SetFloat(Shader.PropertyToID("_SunSize"), 0.04f);
            sky.SetFloat(Shader.PropertyToID("_StarBrightness"), 1f);
            RenderSettings.skybox = sky;
            RenderSettings.fogDensity = 0.001f;
        }

        /// <summary>A line naming a key in angle brackets, such as &lt;Delete&gt;, presses it for one frame; any other line is typed into the console.</summary>
        public static void Type(string line) {
            line = line.Trim();
            if (line.StartsWith("<") && line.EndsWith(">") && Enum.TryParse(line.Substring(1, line.Length - 2), true, out KeyCode key)) {
                ZInput.PressKey(key);
                return;
            }
            System.Console.Out.WriteLine("> " + line);
            Console.instance.TryRunCommand(line);
        }
    }
}
