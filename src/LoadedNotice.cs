using UnityEngine;

namespace FarLands;

/// <summary>
/// The once-per-world "FarLands has finished loading" notice: logged, and shown to the player when enabled and the hud can show it.
/// </summary>
internal sealed class LoadedNotice
{
    private float _startedAt = float.NaN;
    private bool _told;

    /// <summary>True once begun and until the notice has been given.</summary>
    public bool Waiting => !_told && !float.IsNaN(_startedAt);

    public void Begin()
    {
        // Only the first call sets the start; later calls keep the original time.
        if (float.IsNaN(_startedAt)) _startedAt = Time.unscaledTime;
    }

    public void Reset()
    {
        _startedAt = float.NaN;
        _told = false;
    }

    public void Loaded(string parts)
    {
        if (!Waiting) return;   // Never started, or already told
        // When the message is shown, wait until the player can actually see it
        bool visible = FarLandsPlugin.LoadedMessage.Value;
        Player player = Player.m_localPlayer;
        // Returns without marking told, so a later call tries again.
        if (visible && !CanSee(player)) return;
        _told = true;
        // Unscaled time, so the game's time scale does not change the reported duration.
        float time = Time.unscaledTime - _startedAt;
        FarLandsPlugin.Log.LogInfo($"Finished loading in {time:F1} s ({parts}).");
        // The player is non-null here, because CanSee checked it.
        if (visible) player.Message(MessageHud.MessageType.TopLeft, $"FarLands has finished loading ({time:F0} s)");
    }

    /// <summary>True when the in-game message would actually show: a player, a reachable message channel, and the hud not faded out</summary>
    private static bool CanSee(Player player)
    {
        Hud hud = Hud.instance;
        if (player == null || player.IsTeleporting() || MessageHud.instance == null || hud == null || Hud.IsUserHidden()) return false;
        // Visible when there is no loading screen, it is inactive, or it has faded to zero.
        return hud.m_loadingScreen == null || !hud.m_loadingScreen.gameObject.activeInHierarchy || hud.m_loadingScreen.alpha <= 0;
    }
}
