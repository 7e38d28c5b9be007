using System;
using System.IO;
using Xunit;

// The stand-ins keep static state: one test at a time, each on a new host.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public abstract class HostTest : IDisposable
{
    readonly TextWriter _console = Console.Out;
    readonly StringWriter _out = new StringWriter();
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "jalnonex-" + Guid.NewGuid().ToString("N"));
    protected Host Host;

    protected string ConfigPath { get { return Path.Combine(Root, "BepInEx", "config", "jalnonex.peak.kit.cfg"); } }

    // Starts the host as the loader does, after writing these config lines.
    protected string Start(params string[] configLines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllLines(ConfigPath, configLines);
        Console.SetOut(_out);
        Host = new Host(Root);
        return _out.ToString();
    }

    // Runs the commands and returns what they printed.
    protected string Run(params string[] commands)
    {
        _out.GetStringBuilder().Clear();
        foreach (string c in commands) Host.Do(c);
        return _out.ToString();
    }

    protected static int Count(string text, string part)
    {
        return text.Split(part).Length - 1;
    }

    public void Dispose()
    {
        Console.SetOut(_console);
        Directory.Delete(Root, true);
    }
}
