// Stand-in for the game's Hud class (Valheim): the crosshair's hover text.
using UnityEngine;

public partial class Hud : MonoBehaviour
{
    public bool m_userHidden;

    // What the crosshair shows under it this frame (the game's hover name label).
    public string m_hoverName = "";

    public static Hud instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void LateUpdate()
    {
        UpdateCrosshair(Player.m_localPlayer);
    }

    // The hover text of what the player aims at, from its Hoverable.
    public void UpdateCrosshair(Player player)
    {
        GameObject hover = player != null ? player.GetHoverObject() : null;
        Hoverable hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName = hoverable != null ? hoverable.GetHoverText() ?? "" : "";
    }
}
