// Stand-in for the game (assembly_valheim): the console terminal with its command table, typed
// command lines, and the console and chat windows built on it.
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour {
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    // Keyed by the lower-case command name; the first registration of a name wins.
    private static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public class ConsoleEventArgs {
        public Terminal Context;
        private readonly string[] m_args;

        public ConsoleEventArgs(string line, Terminal context) {
            m_args = line.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => m_args.Length;

        public string this[int i] => m_args[i];
    }

    public class ConsoleCommand {
        private readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat, bool isNetwork,
            bool onlyServer, bool isSecret, bool allowInDevBuild, bool hideBehindDevCommands,
            ConsoleOptionsFetcher optionsFetcher, bool alwaysRefreshTabOptions, bool remoteCommand, bool onlyAdmin) {
            m_action = action;
            string key = command.ToLowerInvariant();
            if (!commands.ContainsKey(key)) {
                commands.Add(key, this);
            }
        }

        internal void RunAction(ConsoleEventArgs args) {
            m_action?.Invoke(args);
        }
    }

    public void AddString(string text) {
        System.Console.Out.WriteLine(text);
    }

    // Stand-in for the game's input line handling: runs one typed line.
    public bool TryRunCommand(string line) {
        var args = new ConsoleEventArgs(line ?? string.Empty, this);
        if (args.Length == 0) {
            return false;
        }
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand command)) {
            AddString("Unknown command " + args[0]);
            return false;
        }
        command.RunAction(args);
        return true;
    }
}

public class Console : Terminal {
    public static Console instance;

    // Stand-in: whether the console window is open (the host or a test sets it).
    public static bool m_standInVisible;

    private void Awake() {
        instance = this;
    }

    private void OnDestroy() {
        if (instance == this) {
            instance = null;
        }
    }

    public static bool IsVisible() {
        return m_standInVisible;
    }
}

public class Chat : Terminal {
    public static Chat instance;

    // Stand-in: whether the chat input has the keyboard focus (the host or a test sets it).
    public bool m_standInFocus;

    private void Awake() {
        instance = this;
    }

    private void OnDestroy() {
        if (instance == this) {
            instance = null;
        }
    }

    public bool HasFocus() {
        return m_standInFocus;
    }
}
