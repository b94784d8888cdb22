/*
 * Carries a proceed flag, an optional skip reason and an optional GameObject callback.
 */
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DaldaZo;

internal sealed class SceneInjectSession
{
    public bool Proceed { get; set; } = true;
    public string? SkipReason { get; set; }
    public System.Action<GameObject>? AfterSpawn { get; set; }
}
