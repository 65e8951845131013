// Stand-in for the game's Terminal / Console and MessageHud (not the real game): console
// commands register by name when constructed, a typed line runs the command named by its first
// word, and what commands write (AddString) or show on screen (ShowMessage) is kept to be read back.
using System.Collections.Generic;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command.ToLower();
            Description = description;
            IsCheat = isCheat;
            m_action = action;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    /// <summary>Every registered command by (lower-case) name.</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    /// <summary>Everything written to this terminal, oldest first.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();

    public void AddString(string text) => m_chatBuffer.Add(text);

    /// <summary>Runs the command named by the line's first word; false when there is none.</summary>
    public bool TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args[0].ToLower(), out ConsoleCommand command))
        {
            AddString("Unknown command: " + args[0]);
            return false;
        }
        command.RunAction(args);
        return true;
    }
}

public partial class Console : Terminal
{
    public static Console instance;

    private void Awake() => instance = this;

    /// <summary>Types a line into the game console (made on first use) and returns what it wrote.</summary>
    public static string Run(string line)
    {
        if (instance == null) new GameObject("_Console").AddComponent<Console>();
        int before = instance.m_chatBuffer.Count;
        instance.TryRunCommand(line);
        return string.Join("\n", instance.m_chatBuffer.GetRange(before, instance.m_chatBuffer.Count - before));
    }
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    /// <summary>Every message shown, oldest first, as "Center: text".</summary>
    public readonly List<string> m_shown = new List<string>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_shown.Add(type + ": " + Localization.instance.Localize(amount > 0 ? text + " x" + amount : text));
    }
}
