/*
 * Gives the worn bags and barding their own child objects that answer hover and use by forwarding
 * to the boar's BoarGear. Create has to set the gear and role first; until then the hover and use
 * methods return empty text or false. Both roles share the alt-use take-off line, while plain use
 * opens the bags or passes on to the tameable.
 */
using PigRiding.Core;
using UnityEngine;

namespace PigRiding.Gameplay
{
    // One hoverable, usable part of the worn tack: the bags or the barding.
    public class TackPart : MonoBehaviour, Hoverable, Interactable
    {
        public enum Role { Bags, Barding }

        private BoarGear _gear;
        private Role _role;

        public static TackPart Create(BoarGear gear, Role role)
        {
            var go = new GameObject("PigRiding_" + role);
            // With worldPositionStays false the new object keeps zero local position, so it starts
            // at the boar's origin and moves with it.
            go.transform.SetParent(gear.transform, false);
            var part = go.AddComponent<TackPart>();
            part._gear = gear;
            part._role = role;
            return part;
        }

        public string GetHoverText()
        {
            if (_gear == null || _gear.Tameable == null) return "";
            var kind = _gear.Kind;
            string body;
            if (_role == Role.Bags)
            {
                var inv = _gear.Bags != null ? _gear.Bags.GetInventory() : null;
                var n = inv != null ? inv.NrOfItems() : 0;
                // The item count is shown against the capacity TackRules gives for the worn kind
                // and quality under the current config, not against the inventory's own size.
                var slots = TackRules.For(kind, _gear.Quality, Cfg.Current).BagSlots;
                body = _gear.Tameable.GetHoverName() + " – " + Lang.T("pr_bags_hover", n, slots)
                       + "\n[<color=yellow><b>$KEY_Use</b></color>] " + Lang.T("pr_open_bags");
            }
            else
            {
                // keep the first line of the game's own hover text
                var baseText = _gear.Tameable.GetHoverText() ?? "";
                // With no newline the whole base text serves as the name line.
                var nl = baseText.IndexOf('\n');
                var name = nl < 0 ? baseText : baseText.Substring(0, nl);
                body = name + "\n" + Lang.T("pr_wears", Lang.Name(kind, _gear.Quality))
                       + "\n[<color=yellow><b>$KEY_Use</b></color>] $hud_pet";
            }
            var alt = ZInput.IsNonClassicFunctionality() && ZInput.IsGamepadActive()
                ? "$KEY_AltKeys + $KEY_Use" : "$KEY_AltPlace + $KEY_Use";
            body += "\n[<color=yellow><b>" + alt + "</b></color>] " + Lang.T("pr_takeoff", Lang.L("$" + Lang.Token(kind)));
            return Localization.instance.Localize(body);
        }

        public float GetHoverOffset() => 0f;
        public string GetHoverName() => _gear != null && _gear.Tameable != null ? _gear.Tameable.GetHoverName() : "";

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held (repeating) use is ignored, so holding the key does not keep unequipping or
            // reopening.
            if (hold || _gear == null) return false;
            if (alt)
            {
                _gear.RequestUnequip(user);
                return true;
            }
            // Plain use on the barding is passed to the tameable as a single non-alt use, which
            // the hover labels as petting.
            if (_role == Role.Barding) return _gear.Tameable.Interact(user, false, false);
            // the bags stay shut while the boar is ridden
            if (_gear.IsRidden)
            {
                user.Message(MessageHud.MessageType.Center, Lang.T("pr_msg_ridden"));
                return true;
            }
            // Returns false when the boar has no bags container.
            return _gear.Bags != null && _gear.Bags.Interact(user, false, false);
        }

        /// <summary>
        /// Tack used on either part goes to TryEquip, the same path as using it on the boar itself.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => _gear != null && _gear.TryEquip(user, item);
    }
}
