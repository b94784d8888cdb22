/*
 * Carries a proceed flag, an optional skip reason and an optional GameObject callback.
 */
using UnityEngine;

namespace DaldaZo;

internal sealed class SceneInjectSession
{
    public bool Proceed { get; set; } = true;
    public string? SkipReason { get; set; }
    public System.Action<GameObject>? AfterSpawn { get; set; }
}
