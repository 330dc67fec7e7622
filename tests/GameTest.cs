using System;
using System.IO;
using BepInEx;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays a new world of the example, with its own config folder, and reads what the
// example and the plugins print.
public abstract class GameTest : IDisposable
{
    protected readonly StringWriter Output = new StringWriter();
    protected readonly Program Game;

    protected GameTest()
    {
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "elcfc-tests-" + Guid.NewGuid().ToString("N"));
        Console.SetOut(Output);
        Game = new Program();
    }

    public virtual void Dispose()
    {
        Game.Exit();
        if (Directory.Exists(Paths.ConfigPath))
        {
            Directory.Delete(Paths.ConfigPath, true);
        }
    }

    // Runs the commands and returns what they printed.
    protected string Run(params string[] lines)
    {
        int start = Output.GetStringBuilder().Length;
        foreach (string line in lines)
        {
            Game.Execute(line);
        }
        return Output.ToString().Substring(start);
    }
}
