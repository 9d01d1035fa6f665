// Example host: does the Decal host's part through the Decal stand-in. It builds the world from
// a JSON world file, loads PluginCore as Decal does, logs the character in, runs a Windows Forms
// message loop (the game thread), prints every chat line and reads typed lines from stdin.
//
//   Host <world.json> [plug-in folder]
//
// A line starting with "/" is typed into the chat box. Other lines play the game's part:
//   chat <colour> <text>       a chat line from the game
//   appear <json>              an object appears        change <id> <json>   its values change
//   remove <id>                an object goes           select <id>          select an object
//   die                        the character dies       enchant <spell> <s>  an enchantment lands
//   server <json>              a server message         client <json>        a client message
//   hit|check|type|pick <control> [value]               act on a control of an open window
//   show <control>             print a control          close <window title> hide a window
//   vtank                      print VTank's state      reload               hot reload the plug-in
//   sleep <ms>                 wait before the next line                    quit
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Decal.Adapter;
using MosswartMassacre;
using Newtonsoft.Json.Linq;
using VirindiViewService;
using VirindiViewService.Controls;

internal static class Program
{
    private static CoreManager core;
    private static PluginCore plugin;
    private static Control gameThread;

    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: Host <world.json> [plug-in folder]");
            return 2;
        }
        string folder = Path.GetFullPath(args.Length > 1 ? args[1] : "run");
        Directory.CreateDirectory(folder);
        PluginCore.AssemblyDirectory = folder;

        core = CoreManager.Reset();
        core.ChatWritten += (text, color) => Console.WriteLine(text);
        core.World.Load(File.ReadAllText(args[0]));

        gameThread = new Control();
        gameThread.CreateControl();
        var frames = new System.Windows.Forms.Timer { Interval = 50 };
        frames.Tick += (s, e) => core.Frame();
        frames.Start();

        plugin = PluginBase.Load<PluginCore>();
        core.World.Login();

        new Thread(ReadInput) { IsBackground = true }.Start();
        Application.Run();
        return 0;
    }

    private static void ReadInput()
    {
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.StartsWith("sleep ")) Thread.Sleep(int.Parse(line.Substring(6)));
            else if (line.Length > 0) gameThread.Invoke(new Action(() => Run(line)));
            if (line == "quit") return;
        }
        gameThread.Invoke(new Action(() => Run("quit")));
    }

    private static void Run(string line)
    {
        try
        {
            if (line.StartsWith("/"))
            {
                core.Actions.InvokeChatParser(line);
                return;
            }
            string[] p = line.Split(new[] { ' ' }, 2);
            string rest = p.Length > 1 ? p[1] : "";
            string[] two = rest.Split(new[] { ' ' }, 2);
            string arg2 = two.Length > 1 ? two[1] : "";
            switch (p[0])
            {
                case "chat": core.GameChat(arg2, int.Parse(two[0])); break;
                case "appear": core.World.Add(JObject.Parse(rest)); break;
                case "change": core.World.Change(Id(two[0]), JObject.Parse(arg2)); break;
                case "remove": core.World.Remove(Id(rest)); break;
                case "select": core.Actions.CurrentSelection = Id(rest); break;
                case "die": core.World.Die(); break;
                case "enchant": core.World.SetEnchantment(int.Parse(two[0]), int.Parse(arg2)); break;
                case "server": core.EchoFilter.RaiseServer(Decal.Adapter.Message.Parse(rest)); break;
                case "client": core.EchoFilter.RaiseClient(Decal.Adapter.Message.Parse(rest)); break;
                case "hit": Find<HudButton>(rest).PerformHit(); break;
                case "check": Find<HudCheckBox>(two[0]).SetByUser(arg2 == "on"); break;
                case "type": Find<HudTextBox>(two[0]).SetByUser(arg2); break;
                case "pick": Find<HudCombo>(two[0]).SetByUser(int.Parse(arg2)); break;
                case "show": Console.WriteLine(Describe(Find<HudControl>(rest))); break;
                case "close": HudView.Open.First(v => v.Title == rest).Visible = false; break;
                case "vtank":
                    var vt = uTank2.VTank.Current;
                    Console.WriteLine($"VTank: meta={vt.MetaState} nav={vt.NavCurrent}/{vt.NavNumPoints} macro={vt.MacroEnabled}");
                    vt.HelperCalls.ForEach(c => Console.WriteLine("VTank helper: " + c));
                    break;
                case "reload":
                    plugin.Unload();
                    plugin = PluginBase.Load<PluginCore>();
                    break;
                case "quit":
                    plugin.Unload();
                    Application.Exit();
                    break;
                default: Console.WriteLine("Unknown host verb: " + p[0]); break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Host: '{line}' failed: {ex.Message}");
        }
    }

    private static int Id(string s) => s.StartsWith("0x") ? Convert.ToInt32(s.Substring(2), 16) : int.Parse(s);

    private static T Find<T>(string name) where T : HudControl =>
        HudView.Open.Where(v => v.Visible).Select(v => v[name]).OfType<T>().FirstOrDefault()
        ?? throw new InvalidOperationException($"no {typeof(T).Name} named {name} in an open window");

    private static string Describe(HudControl c)
    {
        switch (c)
        {
            case HudStaticText t: return $"{c.Name}: {t.Text}";
            case HudCheckBox b: return $"{c.Name}: {(b.Checked ? "on" : "off")}";
            case HudTextBox t: return $"{c.Name}: {t.Text}";
            case HudCombo cb:
                return $"{c.Name}: " + string.Join(" | ", Enumerable.Range(0, cb.Count).Select(i => (i == cb.Current ? "*" : "") + ((HudStaticText)cb[i]).Text));
            case HudList l:
                return $"{c.Name}:" + string.Concat(Enumerable.Range(0, l.RowCount).Select(r => Environment.NewLine + "  " + string.Join(" | ",
                    Enumerable.Range(0, l[r].Count).Select(i => l[r][i] is HudStaticText t ? t.Text : $"icon 0x{((HudPictureBox)l[r][i]).Image:X}"))));
            default: return $"{c.Name}: {c.GetType().Name}";
        }
    }
}
