// The example host: does the game's and the loader's part. The loader finds the pack's plug-in and starts it,
// a small stand-in world with a local player is entered, frames run, and the log is printed as it goes.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

Paths.BepInExRootPath = Path.Combine(Path.GetTempPath(), "drarevex-example", "BepInEx");
Chainloader.Start(Assembly.Load("DrareVex"));
Engine.Frames(10);
System.Console.WriteLine("Entering a world.");
StandInWorld.Enter();
Engine.Seconds(5f);
System.Console.WriteLine("Ran " + Time.frameCount + " frames.");
