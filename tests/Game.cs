using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Decal.Adapter;
using MosswartMassacre;
using Newtonsoft.Json.Linq;
using VirindiViewService;
using VirindiViewService.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MosswartMassacre.Tests
{
    /// <summary>
    /// Does the host's part as the example host does: the stand-in world from examples/world.json
    /// (edited by the test), PluginCore loaded as Decal loads it, the character logged in, chat
    /// lines collected, and the Forms timers pumped while a test waits.
    /// </summary>
    internal sealed class Game : IDisposable
    {
        public const string Settings = "Mossy Moss.settings.json";
        private readonly List<string> _chat = new List<string>();
        public readonly CoreManager Core;
        public readonly string Folder;
        public PluginCore Plugin;

        public Game(string settingsJson = null, Action<JObject> editWorld = null, string folder = null)
        {
            Folder = folder ?? Path.Combine(Path.GetTempPath(), "mm-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            PluginCore.AssemblyDirectory = Folder;
            if (settingsJson != null) File.WriteAllText(Path.Combine(Folder, Settings), settingsJson);
            Core = CoreManager.Reset();
            Core.ChatWritten += (text, color) => { lock (_chat) _chat.Add(text); };
            var world = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "world.json")));
            editWorld?.Invoke(world);
            Core.World.Load(world.ToString());
            Plugin = PluginBase.Load<PluginCore>();
            Core.World.Login();
        }

        public List<string> Chat { get { lock (_chat) return _chat.ToList(); } }

        public void Type(string line) => Core.Actions.InvokeChatParser(line);

        /// <summary>Pumps the game thread until the condition holds or the time is up.</summary>
        public bool WaitFor(Func<bool> condition, int ms = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < end)
            {
                Application.DoEvents();
                if (condition()) return true;
                Thread.Sleep(20);
            }
            return condition();
        }

        public string WaitForLine(string contains, int ms = 5000)
        {
            string found = null;
            WaitFor(() => (found = Chat.LastOrDefault(l => l.Contains(contains))) != null, ms);
            return found;
        }

        public T Control<T>(string name) where T : HudControl =>
            HudView.Open.Select(v => v[name]).OfType<T>().FirstOrDefault();

        public void Dispose()
        {
            Plugin?.Unload();
            Plugin = null;
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }
}
