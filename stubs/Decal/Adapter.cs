// Stand-in for the Decal plug-in host that runs inside the game client (Decal.Adapter).
// It is not Decal: it holds a small game world (World.cs) that a host program or a test fills
// and drives, and raises the events a plug-in subscribes to. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Decal.Adapter.Wrappers;

namespace Decal.Adapter
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string name) { Name = name; }
        public string Name { get; }
    }

    /// <summary>Base class of a plug-in; the host calls Startup and Shutdown as Decal does.</summary>
    public abstract class PluginBase
    {
        protected PluginHost Host { get; private set; }

        protected internal abstract void Startup();
        protected internal abstract void Shutdown();

        /// <summary>Loads a plug-in the way Decal does: hands it its host, then calls Startup.</summary>
        public static T Load<T>() where T : PluginBase, new()
        {
            var plugin = new T { Host = new PluginHost(CoreManager.Current.Actions) };
            plugin.Startup();
            return plugin;
        }

        /// <summary>Unloads a plug-in: calls Shutdown.</summary>
        public void Unload() => Shutdown();
    }

    public class PluginHost
    {
        internal PluginHost(HooksWrapper actions) { Actions = actions; }
        public HooksWrapper Actions { get; }
    }

    public class EatableEventArgs : EventArgs
    {
        public bool Eat { get; set; }
    }

    public class ChatTextInterceptEventArgs : EatableEventArgs
    {
        public ChatTextInterceptEventArgs(string text, int color) { Text = text; Color = color; }
        public string Text { get; }
        public int Color { get; }
    }

    public class ChatParserInterceptEventArgs : EatableEventArgs
    {
        public ChatParserInterceptEventArgs(string text) { Text = text; }
        public string Text { get; }
    }

    public class NetworkMessageEventArgs : EventArgs
    {
        public NetworkMessageEventArgs(Message message) { Message = message; }
        public Message Message { get; }
    }

    public class EchoFilter
    {
        public event EventHandler<NetworkMessageEventArgs> ServerDispatch;
        public event EventHandler<NetworkMessageEventArgs> ClientDispatch;

        /// <summary>A message from the game server (host side).</summary>
        public void RaiseServer(Message m) => ServerDispatch?.Invoke(this, new NetworkMessageEventArgs(m));
        /// <summary>A message the client sends to the server (host side).</summary>
        public void RaiseClient(Message m) => ClientDispatch?.Invoke(this, new NetworkMessageEventArgs(m));
    }

    /// <summary>The single host object, reached as CoreManager.Current.</summary>
    public class CoreManager
    {
        public static CoreManager Current { get; private set; } = new CoreManager();

        /// <summary>Starts a new, empty world (hosts and tests call this before loading a plug-in).</summary>
        public static CoreManager Reset()
        {
            uTank2.VTank.Reset();
            Current = new CoreManager();
            return Current;
        }

        private CoreManager()
        {
            World = new World(this);
            CharacterFilter = new CharacterFilter(World);
            WorldFilter = new WorldFilter(World);
            Actions = new HooksWrapper(this);
            FileService = new Decal.Filters.FileService();
            D3DService = new D3DService();
            NativeDispatch.Register();
            ComRelease.Install();
        }

        public World World { get; }
        public CharacterFilter CharacterFilter { get; }
        public WorldFilter WorldFilter { get; }
        public HooksWrapper Actions { get; }
        public EchoFilter EchoFilter { get; } = new EchoFilter();
        public object FileService { get; }
        public D3DService D3DService { get; }

        public T Filter<T>() where T : class => FileService as T;

        public event EventHandler<ChatTextInterceptEventArgs> ChatBoxMessage;
        public event EventHandler<ChatParserInterceptEventArgs> CommandLineText;
        public event EventHandler<EventArgs> RenderFrame;

        /// <summary>Where every chat line is written (the host prints it).</summary>
        public event Action<string, int> ChatWritten;

        internal void WriteChat(string text, int color) => ChatWritten?.Invoke(text, color);

        /// <summary>A chat line from the game: shown, then handed to the plug-ins.</summary>
        public void GameChat(string text, int color)
        {
            WriteChat(text, color);
            ChatBoxMessage?.Invoke(this, new ChatTextInterceptEventArgs(text, color));
        }

        /// <summary>One rendered frame.</summary>
        public void Frame() => RenderFrame?.Invoke(this, EventArgs.Empty);

        /// <summary>Offers a typed command to the plug-ins; true when one ate it.</summary>
        internal bool OfferToPlugins(string text)
        {
            var args = new ChatParserInterceptEventArgs(text);
            CommandLineText?.Invoke(this, args);
            return args.Eat;
        }

        /// <summary>The plug-ins, then the game: /a, /vt and /myquests.</summary>
        internal bool Dispatch(string text, bool toGame)
        {
            if (OfferToPlugins(text)) return true;
            if (text.StartsWith("/vt ", StringComparison.OrdinalIgnoreCase))
                return uTank2.VTank.Current.Command(text.Substring(4));
            if (!toGame) return false;
            if (text.StartsWith("/a ", StringComparison.OrdinalIgnoreCase))
            {
                GameChat($"[Allegiance] {CharacterFilter.Name} says, \"{text.Substring(3)}\"", 18);
                return true;
            }
            if (text.Equals("/myquests", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var q in World.Quests) GameChat(q, 0);
                return true;
            }
            GameChat("Unknown command: " + text, 0);
            return false;
        }
    }

    /// <summary>The native Decal.dll export DispatchOnChatCommand hands the command back here.</summary>
    internal static class NativeDispatch
    {
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int Dispatcher(IntPtr bstr, int target);

        private static readonly Dispatcher Callback = OnDispatch;
        private static bool _registered;

        [DllImport("Decal.dll", EntryPoint = "DecalStandIn_SetDispatcher")]
        private static extern void SetDispatcher(Dispatcher d);

        internal static void Register()
        {
            if (_registered) return;
            try { SetDispatcher(Callback); _registered = true; }
            catch (DllNotFoundException) { }
            catch (EntryPointNotFoundException) { }
        }

        private static int OnDispatch(IntPtr bstr, int target)
        {
            string text = Marshal.PtrToStringBSTR(bstr);
            return CoreManager.Current.Dispatch(text, toGame: false) ? 1 : 0;
        }
    }
}
