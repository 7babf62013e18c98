/*
 * Turns one text command at a time into actions on the player, inventory, crafting GUI and input
 * buttons, and returns what the game showed as text. Run splits the line on whitespace,
 * lower-cases the verb and hands the rest to Do, which dispatches to a case or a helper; most
 * actions then advance the world one or two frames through _world.Frames before returning. Objects
 * are named by small numbers that Id hands out the first time a command prints an object (near,
 * spawn, drop, station), and Find, Obj and Creature turn them back into objects. Buttons held by
 * move stay held across later commands until the next move.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PigRiding.Example
{
    /// <summary>
    /// The player's input, one command a line, each doing what a player or the game's console
    /// does, through the game's classes; returns what the game would show.
    /// </summary>
    public sealed class Commands
    {
        public const string Help =
            "spawn <prefab> [stars] | tame | give <item> [amount] [quality] | near | look <id> [x y z] | hover\n" +
            "use <item> | e | alt-e | move <forward|back|left|right|none> [run] | attack | secondary | jump\n" +
            "key <KeyCode> | goto <x> <z> | wait <seconds> | hit <id> <amount> [blunt|slash|pierce|fire] [by <id>|me]\n" +
            "drop <item> [amount] | station <prefab> | recipes | craft <n> | put <item> [amount] | take <item> [amount]\n" +
            "close | inv | tooltip <item> | status <id> | set <section> <key> <value> | lang <English|German> | quit";

        /// <summary>
        /// Parsing with the invariant culture means "1.5" reads as one and a half whatever the
        /// machine's locale is.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly StandInWorld _world;
        /// <summary>
        /// _ids and _idOf are the two directions of one map and are only written together, in Id;
        /// nothing is ever removed, so a destroyed object keeps its number.
        /// </summary>
        private readonly Dictionary<int, GameObject> _ids = new Dictionary<int, GameObject>();
        private readonly Dictionary<GameObject, int> _idOf = new Dictionary<GameObject, int>();
        /// <summary>
        /// Buttons that the last move command left held; Move releases all of them before it holds
        /// new ones.
        /// </summary>
        private readonly List<string> _held = new List<string>();

        public Commands(StandInWorld world)
        {
            _world = world;
        }

        /// <summary>
        /// Every command acts on this one player.
        /// </summary>
        private static Player Me => StandInWorld.Player;

        /// <summary>Runs one line; the messages the game showed meanwhile follow its own output.</summary>
        public string Run(string line)
        {
            // Null separators split on any whitespace, and RemoveEmptyEntries drops runs of it, so
            // "give  Wood   5" gives the verb "give" and the arguments "Wood" and "5".
            var words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // A blank line returns before the messages are taken, so they stay queued until the
            // next non-blank line.
            if (words.Length == 0) return "";
            var sb = new StringBuilder();
            try
            {
                sb.Append(Do(words[0].ToLowerInvariant(), words.Skip(1).ToArray()));
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is KeyNotFoundException)
            {
                // Reached for a missing argument (IndexOutOfRangeException from a[n]), a word that
                // is not a number (FormatException), a bad key name or an out-of-range craft
                // number (ArgumentException and its subclasses) and an unknown item or id
                // (KeyNotFoundException); any other exception, such as OverflowException for a
                // number too large for int, goes to the caller.
                sb.Append("? " + e.Message + "\n" + Help);
            }
            // The queued messages are taken after the command even when it failed, so each message
            // is shown once.
            foreach (var m in _world.TakeMessages()) sb.Append("\n[message] " + m);
            // When the command printed nothing, the trim removes the newline in front of the first
            // message.
            return sb.ToString().Trim('\n');
        }

        private string Do(string verb, string[] a)
        {
            switch (verb)
            {
                // The level is stars + 1, so "spawn Boar 2" calls SetLevel(3); with no stars the
                // prefab keeps its own level.
                case "spawn": return Spawn(a[0], a.Length > 1 ? Int(a[1]) : 0);
                case "tame":
                    // Every creature within 5 units of the player is passed to TameAllInArea, and
                    // then one frame runs.
                    Tameable.TameAllInArea(Me.transform.position, 5f);
                    _world.Frames(1);
                    return "";
                case "give":
                    // Amount and quality both default to 1; a null result from AddItem is reported
                    // as an unknown item.
                    var given = Me.GetInventory().AddItem(a[0], a.Length > 1 ? Int(a[1]) : 1, a.Length > 2 ? Int(a[2]) : 1, 0,
                        Me.GetPlayerID(), Me.GetPlayerName());
                    return given == null ? "no such item: " + a[0] : "";
                case "near": return Near();
                case "look":
                    var target = Obj(a[0]).transform;
                    // With three more numbers the point is in the target's own space, so "look 4 0
                    // 1 0" aims one unit along the target's local up axis (scaled by its
                    // transform); otherwise at the centre of its renderers.
                    var at = a.Length > 3 ? target.TransformPoint(Vec(a[1], a[2], a[3])) : Middle(target.gameObject);
                    // The direction starts at the camera's eye position, not at the player's feet,
                    // so the aimed point lies on the view ray.
                    Me.SetLookDir((at - GameCamera.instance.GetOffsetedEyePos()).normalized);
                    _world.Frames(2);
                    return "";
                // The hover name is whatever the HUD held after the last frame, so a look must
                // come first for it to name the target.
                case "hover": return Hud.instance.m_hoverName;
                case "use":
                    Me.UseItem(null, Item(a[0]), false);
                    _world.Frames(1);
                    return "";
                case "e":
                case "alt-e":
                    // alt-e keeps AltPlace held through the Use press and both frames, then
                    // releases it.
                    if (verb == "alt-e") ZInput.Hold("AltPlace", true);
                    ZInput.Press("Use");
                    _world.Frames(2);
                    if (verb == "alt-e") ZInput.Hold("AltPlace", false);
                    return "";
                case "move": return Move(a);
                case "attack": return Press("Attack");
                case "secondary": return Press("SecondaryAttack");
                case "jump": return Press("Jump");
                case "key":
                    ZInput.Press((KeyCode)Enum.Parse(typeof(KeyCode), a[0], true));
                    _world.Frames(1);
                    return "";
                case "goto":
                    // The y coordinate is always passed as 0, and the player's rotation is kept.
                    Me.TeleportTo(new Vector3(Float(a[0]), 0f, Float(a[1])), Me.transform.rotation, false);
                    _world.Frames(1);
                    return "";
                case "wait":
                    _world.Wait(Float(a[0]));
                    return "";
                case "hit": return Hit(a);
                case "drop":
                    var dropped = Item(a[0]);
                    // Without an amount the whole stack is dropped.
                    var amount = a.Length > 1 ? Int(a[1]) : dropped.m_stack;
                    // The drop appears one unit in front of the player and one unit up; DropItem
                    // runs before RemoveItem, so it is made from the item while that is still in
                    // the inventory.
                    var drop = ItemDrop.DropItem(dropped, amount,
                        Me.transform.position + Me.transform.forward + Vector3.up, Me.transform.rotation);
                    Me.GetInventory().RemoveItem(dropped, amount);
                    return "dropped as " + Id(drop.gameObject);
                case "station": return Station(a[0]);
                case "recipes": return Recipes();
                case "craft": return Craft(Int(a[0]));
                case "put":
                case "take":
                    var box = InventoryGui.instance.m_currentContainer;
                    // put and take work only while a container is open in the inventory GUI, for
                    // example after e on a chest.
                    if (box == null) return "no container is open";
                    // put moves from the player to the box and take the other way; the item name
                    // is looked up in the source inventory, and the amount defaults to its whole
                    // stack.
                    var (from, to) = verb == "put" ? (Me.GetInventory(), box.GetInventory()) : (box.GetInventory(), Me.GetInventory());
                    var moved = Item(a[0], from);
                    to.MoveItemToThis(from, moved, a.Length > 1 ? Int(a[1]) : moved.m_stack);
                    _world.Frames(1);
                    return "";
                case "close":
                    InventoryGui.instance.Hide();
                    _world.Frames(1);
                    return "";
                case "inv":
                    // Each line shows the localized name, the drop prefab's name (empty when there
                    // is none), stack, quality and crafter.
                    return string.Join("\n", Me.GetInventory().GetAllItems().Select(i =>
                        $"{Loc(i.m_shared.m_name)} ({i.m_dropPrefab?.name}) x{i.m_stack} q{i.m_quality} {i.m_crafterName}"));
                case "tooltip":
                    var it = Item(a[0]);
                    return Loc(ItemDrop.ItemData.GetTooltip(it, it.m_quality, false, Game.m_worldLevel));
                case "status": return Status(Creature(a[0]).gameObject);
                case "set":
                    // Underscores in the section stand for spaces, since the line was split on
                    // whitespace: "set My_Section Speed 2.5" targets section "My Section"; the
                    // value is every remaining word joined by single spaces. An unknown section
                    // and key throws KeyNotFoundException, which prints the usage text.
                    _world.Plugin.Config[a[0].Replace('_', ' '), a[1]].SetSerializedValue(string.Join(" ", a.Skip(2)));
                    return "";
                case "lang":
                    Localization.instance.SetLanguage(a[0]);
                    return "";
                case "help": return Help;
                default: return "? unknown command\n" + Help;
            }
        }

        private string Spawn(string prefabName, int stars)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return "no such prefab: " + prefabName;
            // The new object stands 3 units in front of the player and is turned to face the
            // player.
            var at = Me.transform.position + Me.transform.forward * 3f;
            var go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.LookRotation(-Me.transform.forward));
            // Only objects with a Character take the stars; for any other prefab they are ignored.
            if (stars > 0) go.GetComponent<Character>()?.SetLevel(stars + 1);
            _world.Frames(1);
            return Id(go).ToString(Inv);
        }

        private string Near()
        {
            var sb = new StringBuilder();
            var here = Me.transform.position;
            // Characters other than the player come first, then item drops, then crafting
            // stations; the order within each kind is not sorted.
            IEnumerable<Component> things = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None)
                .Where(c => c != Me).Cast<Component>()
                .Concat(UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None))
                .Concat(UnityEngine.Object.FindObjectsByType<CraftingStation>(FindObjectsSortMode.None));
            foreach (var c in things)
            {
                var p = c.transform.position;
                // The range is inclusive: an object exactly 30 units away is listed.
                if (Vector3.Distance(p, here) > 30f) continue;
                var name = c is Character ch ? Loc(ch.m_name) : c is ItemDrop d ? Loc(d.m_itemData.m_shared.m_name) : Loc(((CraftingStation)c).m_name);
                // Only drops show quality and stack.
                var q = c is ItemDrop drop ? $" q{drop.m_itemData.m_quality} x{drop.m_itemData.m_stack}" : "";
                sb.AppendLine($"{Id(c.gameObject)} {name} ({c.gameObject.name}) at {p.x:0.0} {p.y:0.0} {p.z:0.0}{q}");
            }
            return sb.ToString().TrimEnd();
        }

        private string Move(string[] a)
        {
            foreach (var b in _held) ZInput.Hold(b, false);
            _held.Clear();
            // No argument, "none" or any unknown direction leaves _held empty, which simply
            // releases every button.
            var dir = a.Length > 0 ? a[0].ToLowerInvariant() : "none";
            var button = dir == "forward" ? "Forward" : dir == "back" ? "Backward" : dir == "left" ? "Left" : dir == "right" ? "Right" : null;
            if (button != null) _held.Add(button);
            // "run" counts only after a known direction and only in lower case; "move forward run"
            // holds Forward and Run. No frame runs here, so the buttons act during the next wait
            // or frame-running command.
            if (button != null && a.Length > 1 && a[1] == "run") _held.Add("Run");
            foreach (var b in _held) ZInput.Hold(b, true);
            return "";
        }

        private string Press(string button)
        {
            ZInput.Press(button);
            _world.Frames(1);
            return "";
        }

        private string Hit(string[] a)
        {
            var target = Creature(a[0]);
            var hit = new HitData { m_point = target.transform.position, m_dir = Me.transform.forward };
            var amount = Float(a[1]);
            // A damage type word is read only at a[2] and never when that word is "by"; any other
            // word falls back to slash, so "hit 3 10 by me" deals 10 slash from the player.
            var type = a.Length > 2 && a[2] != "by" ? a[2] : "slash";
            if (type == "blunt") hit.m_damage.m_blunt = amount;
            else if (type == "pierce") hit.m_damage.m_pierce = amount;
            else if (type == "fire") hit.m_damage.m_fire = amount;
            else hit.m_damage.m_slash = amount;
            // "by" may stand anywhere after the id; as the last word, a[by + 1] throws and the
            // usage text is printed.
            var by = Array.IndexOf(a, "by");
            if (by >= 0) hit.SetAttacker(a[by + 1] == "me" ? Me : Obj(a[by + 1]).GetComponent<Character>());
            target.Damage(hit);
            _world.Frames(1);
            // Unity's == is true for a destroyed object, so a creature destroyed during that frame
            // gives "it died".
            return target == null ? "it died" : $"health {target.GetHealth():0.##}/{target.GetMaxHealth():0.##}";
        }

        private string Station(string prefabName)
        {
            var prefab = ZNetScene.instance.GetPrefab(prefabName);
            // A prefab without a CraftingStation is refused like a missing one.
            if (prefab == null || prefab.GetComponent<CraftingStation>() == null) return "no such station: " + prefabName;
            // The station stands 2 units to the player's right.
            var at = Me.transform.position + Me.transform.right * 2f;
            var station = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<CraftingStation>();
            // The station's extensions, so it reaches its highest level.
            for (var i = 1; ZNetScene.instance.GetPrefab(prefabName + "_ext" + i) is GameObject ext; i++)
                UnityEngine.Object.Instantiate(ext, at + Vector3.forward * i, Quaternion.identity);
            // The extensions are named prefabName_ext1, _ext2 and so on until a name has no
            // prefab, each placed i units along world forward; Interact and GetLevel run only
            // after a frame with them in place.
            _world.Frames(1);
            station.Interact(Me, false, false);
            return $"{Id(station.gameObject)} {Loc(station.m_name)} level {station.GetLevel()}";
        }

        private string Recipes()
        {
            var gui = InventoryGui.instance;
            var sb = new StringBuilder();
            var n = 0;
            // The craft tab is listed before the upgrade tab and the numbering runs on across
            // both, matching the order Craft rebuilds; the GUI is left on the upgrade tab.
            foreach (var upgrade in new[] { false, true })
            {
                if (upgrade) gui.OnTabUpgradePressed(); else gui.OnTabCraftPressed();
                foreach (var pair in gui.m_availableRecipes)
                {
                    // An upgrade costs the resources for the item's next quality, e.g. q2 for a q1
                    // item; a plain craft uses quality 1.
                    var q = upgrade ? pair.ItemData.m_quality + 1 : 1;
                    var cost = string.Join(", ", pair.Recipe.m_resources.Select(r => $"{r.m_resItem.name}:{r.GetAmount(q)}"));
                    sb.AppendLine($"{++n} {(upgrade ? "upgrade" : "craft")} {Loc(pair.Recipe.m_item.m_itemData.m_shared.m_name)} q{q}"
                                  + $"{(pair.CanCraft ? "" : " (missing)")}: {cost}");
                }
            }
            return sb.ToString().TrimEnd();
        }

        private string Craft(int n)
        {
            var gui = InventoryGui.instance;
            gui.OnTabCraftPressed();
            // The list is rebuilt in the same order as Recipes, so n is the number that command
            // printed, provided the available recipes have not changed since.
            var entries = gui.m_availableRecipes.Select(p => (p, false)).ToList();
            gui.OnTabUpgradePressed();
            entries.AddRange(gui.m_availableRecipes.Select(p => (p, true)));
            // n is 1-based: "craft 0" or a number past the end throws ArgumentOutOfRangeException,
            // which prints the usage text.
            var (pair, upgrade) = entries[n - 1];
            // The list was last built on the upgrade tab, so a plain craft switches back to the
            // craft tab first.
            if (!upgrade) gui.OnTabCraftPressed();
            gui.m_craftRecipe = pair.Recipe;
            // A null upgrade item makes this a plain craft.
            gui.m_craftUpgradeItem = upgrade ? pair.ItemData : null;
            gui.DoCrafting(Me);
            return "";
        }

        private string Status(GameObject go)
        {
            var c = go.GetComponent<Character>();
            var saddle = go.GetComponentInChildren<Sadle>();
            var fx = go.GetComponentInChildren<LevelEffects>();
            // Size is the root's x scale times the x scale of the LevelEffects child when there is
            // one: 1.2 and 1.1 give 1.32.
            var size = go.transform.localScale.x * (fx != null ? fx.transform.localScale.x : 1f);
            // Stars are level - 1, the inverse of spawn's +1; stamina is shown only when a Sadle
            // is found on the object or its children. Status is reached only through Creature,
            // which guarantees c is not null.
            return $"{Loc(c.m_name)}: health {c.GetHealth():0.##}/{c.GetMaxHealth():0.##}, size {size:0.###}, stars {c.GetLevel() - 1}, "
                   + $"tamed {c.IsTamed()}" + (saddle != null ? $", stamina {saddle.GetStamina():0.#}/{saddle.GetMaxStamina():0.#}" : "");
        }

        private ItemDrop.ItemData Item(string name, Inventory inventory = null)
        {
            inventory = inventory ?? Me.GetInventory();
            // The drop prefab's exact name wins over the localized display name; within each rule
            // the first match in inventory order is taken.
            var item = inventory.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name)
                       ?? inventory.GetAllItems().FirstOrDefault(i => Loc(i.m_shared.m_name) == name);
            // The exception is caught by Run and shown with the usage text.
            return item ?? throw new KeyNotFoundException("not in the inventory: " + name);
        }

        private GameObject Obj(string id)
        {
            // A number never handed out and one whose object was destroyed give the same error.
            return Find(Int(id)) ?? throw new KeyNotFoundException("no object " + id);
        }

        private Character Creature(string id)
        {
            return Obj(id).GetComponent<Character>() ?? throw new KeyNotFoundException("not a creature: " + id);
        }

        /// <summary>The object with that id, null when there is none (any more).</summary>
        public GameObject Find(int id)
        {
            // Unity's overloaded != makes a destroyed object count as absent although it stays in
            // the map.
            return _ids.TryGetValue(id, out var go) && go != null ? go : null;
        }

        public int Id(GameObject go)
        {
            if (_idOf.TryGetValue(go, out var id)) return id;
            // Since nothing is ever removed, ids run 1, 2, 3 in order of first sight and are never
            // reused.
            id = _ids.Count + 1;
            _ids[id] = go;
            _idOf[go] = id;
            return id;
        }

        private static Vector3 Middle(GameObject go)
        {
            var renderers = go.GetComponentsInChildren<Renderer>();
            if (renderers.Length == 0) return go.transform.position;
            // The box starts from the first renderer's bounds and grows to hold every renderer's
            // world-space bounds.
            var b = renderers[0].bounds;
            foreach (var r in renderers) b.Encapsulate(r.bounds);
            return b.center;
        }

        private static string Loc(string text) => Localization.instance.Localize(text);
        /// <summary>
        /// int.Parse's default style allows surrounding spaces and a leading sign but no decimal
        /// point, so "1.5" throws FormatException.
        /// </summary>
        private static int Int(string s) => int.Parse(s, Inv);
        private static float Float(string s) => float.Parse(s, Inv);
        private static Vector3 Vec(string x, string y, string z) => new Vector3(Float(x), Float(y), Float(z));
    }
}
