using UnityEngine;

namespace PigRiding.Gameplay
{
    // String keys for the pig's named data, hashed once. Keeping them here stops two
    // hashes of differently-spelled strings from disagreeing about the same field.
    public static class Keys
    {
        // RPC targets
        public const string RpcEquip = "PR_Equip";
        /// <summary>
        /// Each RPC name is also a wire identifier, so changing one breaks calls between peers that
        /// run differently built copies.
        /// </summary>
        public const string RpcUnequip = "PR_Unequip";
        public const string RpcReturn = "PR_Return";
        public const string RpcMessage = "PR_Message";
        public const string RpcXp = "PR_Xp";
        public const string RpcNews = "PR_News";

        // data set on every worn piece
        public static readonly int Kind = "pr_kind".GetStableHashCode();
        /// <summary>
        /// The hash is computed from the string, so renaming any key here hides values already
        /// saved under the old name.
        /// </summary>
        public static readonly int Quality = "pr_quality".GetStableHashCode();
        public static readonly int CrafterName = "pr_crafter".GetStableHashCode();
        public static readonly int CrafterId = "pr_crafterid".GetStableHashCode();
        public static readonly int Born = "pr_born".GetStableHashCode();
        public static readonly int Coat = "pr_coat".GetStableHashCode();
        // pig data
        public static readonly int Xp = "pr_xp".GetStableHashCode();
        /// <summary>
        /// These live on the pig itself, so they persist apart from whatever tack it wears.
        /// </summary>
        public static readonly int Walked = "pr_walked".GetStableHashCode();
        public static readonly int SleepUntil = "pr_sleep".GetStableHashCode();
        public static readonly int Blood = "pr_blood".GetStableHashCode();
        public static readonly int Meal = "pr_meal".GetStableHashCode();
    }
}
