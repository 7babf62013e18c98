// Stand-in for the game's Skills class (Valheim): only the skill names are used.
using UnityEngine;

public partial class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Jump = 100, Sneak = 101, Run = 102, Swim = 103, Ride = 110
    }
}
