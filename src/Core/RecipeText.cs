using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace PigRiding.Core
{
    /// <summary>
    /// Reads the text forms of the settings: costs, stations and prefab name lists.
    /// </summary>
    public static class RecipeText
    {
        /// <summary>
        /// "Item:amount,Item:amount" as name and amount pairs. A part that is not a name and a
        /// positive amount goes into <paramref name="bad"/> (if given) and is left out.
        /// </summary>
        public static List<KeyValuePair<string, int>> Parse(string text, List<string> bad)
        {
            var result = new List<KeyValuePair<string, int>>();
            foreach (var raw in text.Split(','))
            {
                var part = raw.Trim();
                if (part.Length == 0) continue;
                var pair = part.Split(':');
                if (pair.Length == 2 && pair[0].Trim().Length > 0 &&
                    int.TryParse(pair[1].Trim(), out int amount) && amount > 0)
                    result.Add(new KeyValuePair<string, int>(pair[0].Trim(), amount));
                else
                    bad?.Add(part);
            }
            return result;
        }

        /// <summary>"prefab:level" as the prefab and the level; level 1 when none is given.</summary>
        public static KeyValuePair<string, int> Station(string text)
        {
            var pair = text.Split(':');
            int level = pair.Length > 1 && int.TryParse(pair[1].Trim(), out int l) ? l : 1;
            return new KeyValuePair<string, int>(pair[0].Trim(), level);
        }

        /// <summary>Whether a prefab name is in a comma separated list, where '*' stands for any text.</summary>
        public static bool Matches(string prefab, string patterns)
        {
            foreach (var raw in patterns.Split(','))
            {
                var regex = "^" + Regex.Escape(raw.Trim()).Replace("\\*", ".*") + "$";
                if (Regex.IsMatch(prefab, regex)) return true;
            }
            return false;
        }
    }
}
