using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using NormeRix.Behemoth.Runtime010;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NormeRix.Behemoth.Tests
{
    /// <summary>
    /// Joins the plug-in as the start program does: loaded once per test run by the loader stand-in, content
    /// loaded once; each test then gets a fresh scene and run with the survivor as the local player.
    /// </summary>
    internal static class PluginHost
    {
        public static readonly List<string> Log = new List<string>();
        public static BehemothPlugin Plugin;
        public static string[] SetupLog;
        static int scene;

        public static void Load()
        {
            if (Plugin) return;
            ManualLogSource.LogWritten += (level, source, text) => { lock (Log) Log.Add(level + ": " + text); };
            string location = typeof(BehemothPlugin).Assembly.Location;
            string config = Path.Combine(Path.GetTempPath(), "behemoth-tests-" + Environment.ProcessId, BehemothPlugin.Guid + ".cfg");
            Plugin = (BehemothPlugin)PluginLoader.Load(typeof(BehemothPlugin), location, config);
            HostLoop.Step();
            GameHost.LoadContent();
            lock (Log) SetupLog = Log.ToArray();
        }

        /// <summary>A new stage with the survivor at the origin; the previous run's objects are gone.</summary>
        public static CharacterBody NewRun()
        {
            Load();
            SceneManager.LoadScene("test" + ++scene);
            Step();
            Log.Clear(); Chat.Log.Clear();
            var body = GameHost.StartRun("BehemothBody");
            Step();
            return body;
        }

        public static void Step(int frames = 1) { for (int i = 0; i < frames; i++) HostLoop.Step(); }

        /// <summary>Holds the key (or mouse button) for one frame and releases it in the next.</summary>
        public static void Press(KeyCode key, int after = 1)
        {
            Set(key, true); Step(); Set(key, false); Step(after);
        }

        public static void Set(KeyCode key, bool held)
        {
            if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) Input.SetMouseButton(key - KeyCode.Mouse0, held);
            else Input.SetKey(key, held);
        }

        public static bool Logged(string text) { lock (Log) return Log.Exists(l => l.Contains(text)); }
    }
}
