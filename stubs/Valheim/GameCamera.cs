// Stand-in for the game's GameCamera class (Valheim): the camera behind the local player's eyes.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class GameCamera : MonoBehaviour
{
    public float m_distance = 4f;
    public float m_smoothness = 0.1f;
    public Vector3 m_3rdOffset = Vector3.zero;
    public Vector3 m_fpsOffset = Vector3.zero;

    public static GameCamera instance { get; private set; }

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    // Each frame the camera looks along the player's eyes from m_distance behind the eye point,
    // so its ray passes through that point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.m_eye == null) return;
        Quaternion look = player.m_eye.rotation;
        Vector3 eye = GetOffsetedEyePos();
        transform.SetPositionAndRotation(eye - look * Vector3.forward * Mathf.Max(0f, m_distance), look);
    }

    // From the player's feet to the point the camera centres on: the eyes, or above the head
    // when seated.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCameraBaseOffset(Player player)
    {
        Vector3 point = player.IsAttached() ? player.GetHeadPoint() + Vector3.up * 0.3f : player.m_eye.position;
        return point - player.transform.position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetOffsetedEyePos()
    {
        Player player = Player.m_localPlayer;
        if (player == null) return transform.position;
        return player.transform.position + GetCameraBaseOffset(player) + GetCameraOffset(player);
    }

    // The shoulder offset, in the eyes' frame: first person or third.
    public Vector3 GetCameraOffset(Player player)
    {
        return player.m_eye.rotation * (m_distance <= 0f ? m_fpsOffset : m_3rdOffset);
    }
}
