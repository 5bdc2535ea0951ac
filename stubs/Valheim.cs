// Stand-in for Valheim's own classes that ShadowTrim uses (Terminal, Piece, ZNetView, Heightmap, EnvMan),
// with what the example host needs to play the game's part.
using System;
using System.Collections.Generic;
using UnityEngine;

// The game's console (F5).
public class Terminal
{
    private static readonly Dictionary<string, ConsoleCommand> s_commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public class ConsoleCommand
    {
        internal readonly Action<ConsoleEventArgs> Action;

        public ConsoleCommand(string command, string description, Action<ConsoleEventArgs> action)
        {
            Action = action;
            s_commands[command] = this;
        }
    }

    public class ConsoleEventArgs
    {
        private readonly string[] _args;

        internal ConsoleEventArgs(string[] args, Terminal context) { _args = args; Context = context; }

        public Terminal Context { get; }
        public int Length { get { return _args.Length; } }
        public string this[int i] { get { return _args[i]; } }
    }

    public void AddString(string text) { Console.WriteLine(text); }

    // Stand-in only: runs a typed line, its first word naming the command.
    public void Run(string line)
    {
        string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        ConsoleCommand command;
        if (s_commands.TryGetValue(words[0], out command)) command.Action(new ConsoleEventArgs(words, this));
        else AddString("There is no command '" + words[0] + "'.");
    }
}

public class Piece : MonoBehaviour
{
    private static readonly List<Piece> s_allPieces = new List<Piece>();

    private void Awake() { s_allPieces.Add(this); }
    private void OnDestroy() { s_allPieces.Remove(this); }
}

public class ZNetView : MonoBehaviour
{
    // False for an object the world has not registered, such as the ghost of a piece being placed.
    public bool m_registered = true;

    public bool IsValid() { return m_registered; }
}

// A terrain tile: a square of m_size metres around its position, with a grid of ground heights.
public class Heightmap : MonoBehaviour
{
    private static readonly List<Heightmap> s_loaded = new List<Heightmap>();

    public float m_size = 64f;
    public float[,] m_heights = new float[2, 2];   // [x, z], corner to corner

    private void Awake() { s_loaded.Add(this); }
    private void OnDestroy() { s_loaded.Remove(this); }

    // False where no loaded tile covers the point.
    public static bool GetHeight(Vector3 at, out float height)
    {
        foreach (Heightmap h in s_loaded)
        {
            int n = h.m_heights.GetLength(0) - 1;
            float u = (at.x - h.transform.position.x) / h.m_size + 0.5f, v = (at.z - h.transform.position.z) / h.m_size + 0.5f;
            if (u < 0 || u > 1 || v < 0 || v > 1) continue;
            int i = Math.Min((int)(u * n), n - 1), j = Math.Min((int)(v * n), n - 1);
            float fu = u * n - i, fv = v * n - j;
            float[,] g = h.m_heights;
            height = (g[i, j] * (1 - fu) + g[i + 1, j] * fu) * (1 - fv) + (g[i, j + 1] * (1 - fu) + g[i + 1, j + 1] * fu) * fv;
            return true;
        }
        height = 0;
        return false;
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }

    public Light m_dirLight;   // the sun

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}
