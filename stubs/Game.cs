/*
 * Stand-in for the game's GameManager and HeroController: the host sets the scene, whether it is
 * gameplay, and the hero's position.
 */
using UnityEngine;

public sealed class GameManager : MonoBehaviour
{
    public static GameManager? instance { get; set; }

    public string sceneName = "";
    public bool isGameplay;

    public bool IsGameplayScene() => isGameplay;

    public string GetSceneNameString() => sceneName;
}

public sealed class HeroController : MonoBehaviour
{
    public static HeroController? instance { get; set; }
}
