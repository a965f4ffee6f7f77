// Stand-in for Unity's LayerMask: layer bits from layer names (Unity's built-in layers; unknown names are -1 / no bit).
namespace UnityEngine
{
    public struct LayerMask
    {
        // Unity's built-in layer names; the rest of the 32 layers are unnamed in this project.
        private static readonly string[] BuiltInNames = { "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI" };

        internal static int NameToLayer(string layerName)
        {
            if (layerName == null) return -1;
            for (int i = 0; i < BuiltInNames.Length; i++)
                if (BuiltInNames[i] == layerName) return i;
            return -1;
        }

        internal static string LayerToName(int layer) =>
            layer >= 0 && layer < BuiltInNames.Length ? (BuiltInNames[layer] ?? "") : "";

        public static int GetMask(params string[] layerNames)
        {
            if (layerNames == null) return 0;
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer != -1) mask |= 1 << layer;
            }
            return mask;
        }
    }
}
