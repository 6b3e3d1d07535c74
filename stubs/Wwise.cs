// Stand-in for the Wwise sound engine's C# API (AkSoundEngine): plays nothing; it keeps and prints what
// it is sent.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class AkSoundEngine
{
    public static readonly Dictionary<string, float> rtpcValues = new Dictionary<string, float>();
    public static readonly List<(string eventName, GameObject gameObject)> postedEvents = new List<(string, GameObject)>();

    public static void SetRTPCValue(string name, float value)
    {
        rtpcValues[name] = value;
        Console.WriteLine($"[Wwise] RTPC {name} = {value}");
    }

    public static void PostEvent(string eventName, GameObject gameObject)
    {
        postedEvents.Add((eventName, gameObject));
        Console.WriteLine($"[Wwise] {eventName} on {gameObject.name}");
    }
}
