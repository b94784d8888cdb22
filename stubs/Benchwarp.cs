/*
 * Stand-in for the Benchwarp mod: its plugin, so the loader lists it under its GUID, and its static
 * warp events, which the example host raises where the mod would on a bench or door warp.
 */
using System;
using BepInEx;

namespace Benchwarp
{
    [BepInPlugin("io.github.homothetyhk.benchwarp", "Benchwarp", "1.0.0")]
    public sealed class BenchwarpPlugin : BaseUnityPlugin
    {
    }
}

namespace Benchwarp.Events
{
    public static class ModEvents
    {
        public static event Action? OnBenchwarp;

        /// <summary>Raised with the target room and door.</summary>
        public static event Action<string, string>? OnDoorwarp;

        public static void InvokeOnBenchwarp() => OnBenchwarp?.Invoke();

        public static void InvokeOnDoorwarp(string room, string door) => OnDoorwarp?.Invoke(room, door);
    }
}
