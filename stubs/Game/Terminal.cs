// Stand-in for the game's console: commands that register themselves and typed lines run by name.
using System;
using System.Collections.Generic;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    private void Awake()
    {
        InitTerminal();
    }

    /// <summary>
    /// Registers the console's commands; the game's own built-in commands are not rebuilt.
    /// </summary>
    public static void InitTerminal()
    {
    }

    public void TryRunCommand(string text)
    {
        string[] args = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0)
        {
            return;
        }
        if (commands.TryGetValue(args[0], out ConsoleCommand command))
        {
            command.m_action(new ConsoleEventArgs { Args = args, Context = this });
        }
        else
        {
            AddString("Unknown command: " + args[0]);
        }
    }

    public void AddString(string text)
    {
        // Prints to the process's standard output, whereas the game adds the line to the console's
        // own text window.
        Console.WriteLine(text);
    }

    public class ConsoleCommand
    {
        internal readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            m_action = action;
            commands[command] = this;
        }
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public int Length => Args.Length;

        public string this[int index] => Args[index];
    }
}
