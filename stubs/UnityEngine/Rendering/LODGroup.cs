// Stand-in for Unity's LODGroup and LOD: the detail levels (each a set of renderers) kept as given, with a forced level.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each level keeps only renderers here; Unity's LOD also carries transition height and fade
    /// width.
    /// </summary>
    public struct LOD
    {
        public Renderer[] renderers;
    }

    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];
        int forcedLevel = -1;

        public LOD[] GetLODs()
        {
            var copy = new LOD[lods.Length];
            for (int i = 0; i < lods.Length; i++)
            {
                copy[i] = lods[i];
                copy[i].renderers = lods[i].renderers == null ? new Renderer[0] : (Renderer[])lods[i].renderers.Clone();
            }
            return copy;
        }

        public void ForceLOD(int index) => forcedLevel = index < 0 ? -1 : index;

        internal int Internal_ForcedLevel => forcedLevel;

        // For the prefab loader and tests (Unity's SetLODs is not part of the game's surface).
        internal void Internal_SetLODs(LOD[] levels)
        {
            lods = levels == null ? new LOD[0] : (LOD[])levels.Clone();
            for (int i = 0; i < lods.Length; i++)
                if (lods[i].renderers != null) lods[i].renderers = (Renderer[])lods[i].renderers.Clone();
        }

        // After Instantiate the levels still name the original's renderers: point them at the same ones in this copy.
        internal override void Internal_OnAttach()
        {
            base.Internal_OnAttach();
            var levels = new LOD[lods.Length];
            for (int i = 0; i < lods.Length; i++)
            {
                levels[i] = lods[i];
                var list = lods[i].renderers;
                if (list == null) continue;
                var mapped = new Renderer[list.Length];
                for (int r = 0; r < list.Length; r++) mapped[r] = Remap(list[r]);
                levels[i].renderers = mapped;
            }
            lods = levels;
        }

        Renderer Remap(Renderer renderer)
        {
            if (renderer == null) return renderer;
            var mine = transform;
            // Already inside this group's hierarchy?
            for (var t = renderer.transform; t != null; t = t.parent)
                if (t == mine) return renderer;
            // Path from the renderer up to the nearest ancestor holding a LODGroup (the original group's object).
            var path = new List<int>();
            var node = renderer.transform;
            Transform origin = null;
            while (node != null)
            {
                if (node.GetComponent<LODGroup>() != null) { origin = node; break; }
                var parent = node.parent;
                if (parent == null) break;
                path.Add(SiblingIndex(parent, node));
                node = parent;
            }
            if (origin == null) return renderer;
            var target = mine;
            for (int i = path.Count - 1; i >= 0; i--)
            {
                if (path[i] < 0 || path[i] >= target.childCount) return renderer;
                target = target.GetChild(path[i]);
            }
            var originals = renderer.GetComponents<Renderer>();
            var copies = target.GetComponents<Renderer>();
            int index = Array.IndexOf(originals, renderer);
            return index >= 0 && index < copies.Length ? copies[index] : renderer;
        }

        static int SiblingIndex(Transform parent, Transform child)
        {
            for (int i = 0; i < parent.childCount; i++)
                if (parent.GetChild(i) == child) return i;
            return -1;
        }
    }
}
