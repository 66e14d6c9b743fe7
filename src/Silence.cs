using UnityEngine;
using UnityEngine.Rendering;

namespace Driftwood.Connect;

/// <summary>
/// Mutes the game's audio on a headless instance.
/// </summary>
internal class Silence : MonoBehaviour
{
    internal static void InstallIfHeadless()
    {
        // Windowed instances keep their audio untouched; nothing here runs for them.
        if (!IsHeadless())
            return;

        // Both pause and zero volume are set, so either one being undone still leaves the game
        // silent.
        AudioListener.pause = true;
        AudioListener.volume = 0.0f;

        var go = new GameObject("Driftwood.Silence");
        // Survives scene loads so the per-frame re-mute keeps running after the menu changes.
        UnityEngine.Object.DontDestroyOnLoad(go);
        go.hideFlags = HideFlags.HideAndDontSave;
        go.AddComponent<Silence>();
    }

    static bool IsHeadless()
    {
        // Batch mode or a Null graphics device each count as headless.
        return Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;
    }

    void Update()
    {
        // Re-applied every frame in case something restores them.
        if (AudioListener.volume != 0.0f) AudioListener.volume = 0.0f;
        if (!AudioListener.pause)         AudioListener.pause = true;
    }
}
