using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MoonPhases.Tests {
    /// <summary>
    /// Runs the plug-in as the host joins it: the host example lays out a game folder and its world,
    /// the loader stand-in loads MoonPhases.dll, frames run through the engine's player loop, and
    /// what the plug-in and the console print is captured. Everything is torn down after each test.
    /// </summary>
    public abstract class HostedTest : IDisposable {
        private readonly TextWriter originalOut = System.Console.Out;
        private readonly StringWriter output = new StringWriter();
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "moonphases-" + Guid.NewGuid().ToString("N"));

        protected HostedTest() {
            System.Console.SetOut(TextWriter.Synchronized(output));
            // Loaded here first, so the loader reuses this copy and the tests see its statics.
            GC.KeepAlive(typeof(Plugin).Assembly);
        }

        protected void Start(params string[] pluginFiles) {
            HostWorld.Create(Root, pluginFiles.Length > 0 ? pluginFiles : HostWorld.PluginFiles);
            Frames(3);
        }

        protected static void Frames(int count, float seconds = 1f / 30f) {
            for (int i = 0; i < count; i++) {
                StandInLoop.RunFrame(seconds);
            }
        }

        protected string Output => output.ToString();

        protected string Type(string line) {
            int mark = Output.Length;
            HostWorld.Type(line);
            return Output.Substring(mark);
        }

        protected static string ConfigPath => Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".cfg");

        protected static float SkyFloat(string name) => RenderSettings.skybox.GetFloat(Shader.PropertyToID(name));

        /// <summary>Rewrites one "Key = value" line of the config file, as a player editing it would.</summary>
        protected static void EditConfig(string key, string value) {
            string[] lines = File.ReadAllLines(ConfigPath);
            for (int i = 0; i < lines.Length; i++) {
                if (lines[i].StartsWith(key + " = ")) {
                    lines[i] = key + " = " + value;
                }
            }
            File.WriteAllLines(ConfigPath, lines);
        }

        public void Dispose() {
            StandInLoop.Reset();
            ((IDictionary)typeof(Terminal).GetField("commands", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            Console.m_standInVisible = false;
            TextInput.m_standInVisible = false;
            System.Console.SetOut(originalOut);
            try {
                Directory.Delete(Root, true);
            } catch (IOException) {
            }
        }
    }
}
