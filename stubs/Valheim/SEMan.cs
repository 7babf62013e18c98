// Stand-in for the game's SEMan class (Valheim): a character's status effects and what they change.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SEMan
{
    public Character m_character;

    public SEMan(Character character, ZNetView nview)
    {
        m_character = character;
    }

    // The stand-in world gives no status effects, so the speed leaves as it came unless a patch
    // changes it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
    }
}
