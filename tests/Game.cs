using System;
using System.IO;
using System.Reflection;
using MioHuntress;
using UnityEngine;
using Xunit;

// The plugin, the game and the stand-ins keep static state, as in one game session: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Starts a new session through the example's host, as the game would for each test.</summary>
static class Game
{
    public static void StartPlugin(bool withRiskOfOptions = true)
    {
        // A new session looks up Risk of Options again and fills new skin slots, which the last
        // session's MwSkinAdditions does not see.
        typeof(Options).GetField("_rooEnabled", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        typeof(MioHuntressPlugin).GetField("skins", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, new RoR2.SkinDef[4]);
        Host.StartPlugin(withRiskOfOptions);
    }

    public static (GameObject body, GameObject display) Load(bool withRiskOfOptions = true)
    {
        StartPlugin(withRiskOfOptions);
        var huntress = Host.LoadHuntress();
        Host.LoadGame(huntress.body, huntress.display);
        return huntress;
    }

    /// <summary>Spawns a Huntress in the named skin and lets her start.</summary>
    public static GameObject Spawn(string skinName)
    {
        var huntress = Host.Spawn(Load().body, skinName);
        Host.RunFrames(0.1f);
        return huntress;
    }

    public static object PluginField(string name) => typeof(MioHuntressPlugin).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    /// <summary>What the action writes to the console, where the loggers write.</summary>
    public static string Console(Action action)
    {
        var writer = new StringWriter();
        var console = System.Console.Out;
        System.Console.SetOut(writer);
        try { action(); }
        finally { System.Console.SetOut(console); }
        return writer.ToString();
    }
}
