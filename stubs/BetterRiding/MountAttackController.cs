// Stand-in for the Better Riding plug-in's mount attack (BetterRiding.Behaviour.MountAttackController), which the
// mod's compatibility patch finds by name. Its combat is not rebuilt: a rider's attack shows that they strike from the saddle.
using UnityEngine;

namespace BetterRiding.Behaviour
{
    public class MountAttackController : MonoBehaviour
    {
        // Whether the local player rode at the last Update: the game lets go of the saddle in the physics step before.
        private bool m_rode;

        private void Update()
        {
            var player = Player.m_localPlayer;
            if (player == null) return;
            if (m_rode && ZInput.GetButtonDown("Attack"))
                player.Message(MessageHud.MessageType.Center, "Better Riding: you strike from the saddle");
            m_rode = player.IsRiding();
        }
    }
}
