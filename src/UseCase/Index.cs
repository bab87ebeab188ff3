using System;
using System.Diagnostics;
using UnityEngine;

namespace UseCase;

/// <summary>
/// The uses of the items in this world, built once the world is there and built again when the
/// recipes or pieces change.
/// </summary>
internal static class Index
{
    internal static UseIndex Current { get; private set; }

    /// <summary>
    /// Builds the index once the world and the player are there. After that, every five seconds,
    /// the signature of the recipes and pieces is compared with the one the index was built from,
    /// and the index is built again only when it changed.
    /// </summary>
    internal static void Tick()
    {
        if (ObjectDB.instance == null || ZNetScene.instance == null || Player.m_localPlayer == null)
        {
            return;
        }

        // The index is kept for the scene it was built in; a new scene builds at once, without the
        // wait.
        if (Current != null && builtFor == ZNetScene.instance)
        {
            // The signature is compared at most once every 5 seconds, as reading it walks the
            // recipes and pieces.
            if (Time.unscaledTime - lookedAt < LookEvery)
            {
                return;
            }

            lookedAt = Time.unscaledTime;
            if (GameReader.Signature() == builtSignature)
            {
                return;
            }
        }

        Build();
    }

    internal static void Forget()
    {
        Current  = null;
        builtFor = null;
        Sources.Clear();
        Panel.Forget();
    }

    private static void Build()
    {
        // Told apart only for the log: a rebuild in the same scene means the recipes or pieces
        // changed.
        bool replaced = Current != null && builtFor == ZNetScene.instance;
        var  watch    = Stopwatch.StartNew();
        var  company  = new UseIndex(GameReader.Read(Module.Log.LogWarning));
        builtFor       = ZNetScene.instance;
        builtSignature = GameReader.Signature();
        lookedAt       = Time.unscaledTime;
        // The panel is forgotten before the new index takes over, so it shows nothing built from
        // the old one.
        Panel.Forget();
        Current = company;

        // Let the known places learn from the new index.
        Places.Relearn(company);

        Module.Log.LogInfo($"{(replaced ? "The recipes or pieces changed: read again" : "Read this world's uses")}: " +
                           $"{company.Count} uses of {company.Resources} items, in {watch.ElapsedMilliseconds} ms.");
    }

    private const float LookEvery = 5f;
    private static ZNetScene builtFor;
    private static int       builtSignature;
    private static float     lookedAt;
}
