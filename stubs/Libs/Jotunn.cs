// Stand-in for the Jotunn modding library: console commands, custom RPCs, config sync event and GUI text helper (no real library here).
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Entities
{
    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
    }

    public partial class CustomRPC
    {
        public delegate IEnumerator CoroutineHandler(long sender, ZPackage package);

        public readonly struct SentPackage
        {
            public long Target { get; }
            public ZPackage Package { get; }

            public SentPackage(long target, ZPackage package)
            {
                Target = target;
                Package = package;
            }
        }

        private readonly CoroutineHandler _serverReceive;
        private readonly CoroutineHandler _clientReceive;

        public string Name { get; }

        // Everything sent through this RPC, in order (one process: nothing leaves it).
        public List<SentPackage> Sent { get; } = new();

        internal CustomRPC(string name, CoroutineHandler serverReceive,
            CoroutineHandler clientReceive)
        {
            Name = name;
            _serverReceive = serverReceive;
            _clientReceive = clientReceive;
        }

        public void SendPackage(long target, ZPackage package)
        {
            Sent.Add(new SentPackage(target, package));
        }

        // Host control: this process receives the package as a client; the client handler runs to completion.
        public void DeliverToClient(long sender, ZPackage package) => Run(_clientReceive, sender, package);

        // Host control: this process receives the package as the server; the server handler runs to completion.
        public void DeliverToServer(long sender, ZPackage package) => Run(_serverReceive, sender, package);

        private static void Run(CoroutineHandler handler, long sender, ZPackage package)
        {
            if (handler == null)
            {
                return;
            }
            package?.SetPos(0);
            var stack = new Stack<IEnumerator>();
            stack.Push(handler(sender, package));
            // Runs on the calling thread in one go. Only yielded IEnumerators are stepped into;
            // any other yielded value, such as a Unity wait instruction, is passed over at once.
            // So no frame or time goes by between steps, as it would in a coroutine.
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                }
                else if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                }
            }
        }
    }
}

namespace Jotunn.Managers
{
    public partial class CommandManager
    {
        private static CommandManager _instance;
        private readonly Dictionary<string, ConsoleCommand> _commands = new(StringComparer.OrdinalIgnoreCase);

        public static CommandManager Instance => _instance ??= new CommandManager();

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || _commands.ContainsKey(cmd.Name))
            {
                return;
            }
            _commands[cmd.Name] = cmd;
        }

        // Host control: the game's console looks a typed command up here.
        public ConsoleCommand FindCommand(string name)
        {
            return name != null && _commands.TryGetValue(name, out ConsoleCommand cmd) ? cmd : null;
        }
    }

    public partial class NetworkManager
    {
        private static NetworkManager _instance;
        private readonly Dictionary<string, CustomRPC> _rpcs = new();

        public static NetworkManager Instance => _instance ??= new NetworkManager();

        public CustomRPC AddRPC(string name, CustomRPC.CoroutineHandler serverReceive, CustomRPC.CoroutineHandler clientReceive)
        {
            if (_rpcs.TryGetValue(name, out CustomRPC existing))
            {
                return existing;
            }
            var rpc = new CustomRPC(name, serverReceive, clientReceive);
            _rpcs[name] = rpc;
            return rpc;
        }

        // Host control: the RPC registered under this name, or null.
        public CustomRPC FindRPC(string name)
        {
            return name != null && _rpcs.TryGetValue(name, out CustomRPC rpc) ? rpc : null;
        }
    }

    public partial class ConfigurationSynchronizationEventArgs : EventArgs
    {
    }

    public static partial class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // Host control: as when the configuration sync with the server has finished.
        public static void RaiseConfigurationSynchronized()
        {
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs());
        }
    }

    public partial class GUIManager
    {
        private static GUIManager _instance;
        private Font _averiaSerif;

        public static GUIManager Instance => _instance ??= new GUIManager();

        public Font AveriaSerif => _averiaSerif ??= new Font("AveriaSerifLibre-Bold");

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, Font font, int fontSize, Color color, bool outline, Color outlineColor,
            float width, float height, bool addContentSizeFitter)
        {
            // addContentSizeFitter is ignored here, while Jotunn adds a ContentSizeFitter to the
            // text when it is true.
            var go = new GameObject("Text", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = anchorMin;
            rt.anchorMax = anchorMax;
            rt.anchoredPosition = position;
            rt.sizeDelta = new Vector2(width, height);

            var label = go.GetComponent<Text>();
            label.text = text;
            label.font = font;
            label.fontSize = fontSize;
            label.color = color;

            if (outline)
            {
                go.AddComponent<Outline>().effectColor = outlineColor;
            }
            return go;
        }
    }
}
