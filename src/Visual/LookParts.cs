using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PigRiding.Visual
{
    // Sits on a built look (tack or eyes) and keeps its renderers, so they can be put into
    // the boar's level of detail and drawn and culled together with its body.
    internal sealed class LookParts : MonoBehaviour
    {
        private readonly List<Renderer> _renderers = new List<Renderer>();

        /// <summary>
        /// Every renderer on the part and under it.
        /// </summary>
        public void Add(GameObject part)
        {
            foreach (var r in part.GetComponentsInChildren<Renderer>(true))
                if (!_renderers.Contains(r)) _renderers.Add(r);
        }

        /// <summary>
        /// The parts hang under bone frames and beside the body, not under this object, so they
        /// go when the look is thrown away.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var r in _renderers)
                if (r != null) Destroy(r.gameObject);
        }

        /// <summary>
        /// Adds the kept renderers to every level of the first LODGroup at or under root, so they
        /// show at whichever level the body shows and go when it is culled. Entries of destroyed
        /// renderers (an earlier look) are dropped on the way. No group: nothing to do.
        /// </summary>
        public void JoinLod(Transform root)
        {
            var group = root.GetComponentInChildren<LODGroup>();
            if (group == null) return;
            var lods = group.GetLODs();
            if (lods.Length == 0) return;
            for (int i = 0; i < lods.Length; i++)
            {
                var list = lods[i].renderers.Where(r => r != null).ToList();
                foreach (var r in _renderers)
                    if (r != null && !list.Contains(r)) list.Add(r);
                lods[i].renderers = list.ToArray();
            }
            group.SetLODs(lods);
        }
    }
}
