// Stand-in for the game's PlayerController class (Valheim): the keys (ZInput) into Player.SetControls each physics step.
using UnityEngine;

public partial class PlayerController : MonoBehaviour
{
    private Player m_character;
    private ZNetView m_nview;

    private void Awake()
    {
        m_character = GetComponent<Player>();
        m_nview = GetComponent<ZNetView>();
    }

    private void FixedUpdate()
    {
        if (m_character == null || (m_nview != null && !m_nview.IsOwner())) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
            return;
        }
        Vector3 move = Vector3.zero;
        if (ZInput.GetButton("Forward")) move.z += 1f;
        if (ZInput.GetButton("Backward")) move.z -= 1f;
        if (ZInput.GetButton("Left")) move.x -= 1f;
        if (ZInput.GetButton("Right")) move.x += 1f;
        // The last two flags are always false and only four keys give movement, unlike the game's
        // controller, which also reads gamepad sticks.
        m_character.SetControls(move,
            ZInput.GetButtonDown("Attack"), ZInput.GetButton("Attack"),
            ZInput.GetButtonDown("SecondaryAttack"), ZInput.GetButton("SecondaryAttack"),
            ZInput.GetButtonDown("Block"), ZInput.GetButton("Block"),
            ZInput.GetButtonDown("Jump"), ZInput.GetButtonDown("Crouch"), ZInput.GetButton("Run"), false, false);
    }

    private static bool TakeInput()
    {
        return (Chat.instance == null || !Chat.instance.HasFocus()) && !Console.IsVisible()
            && !TextInput.IsVisible() && !Menu.IsVisible();
    }
}
