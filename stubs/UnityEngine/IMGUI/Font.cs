// Stand-in for Unity's Font: a named font asset; text is measured from its size, so it holds nothing else.
namespace UnityEngine
{
    public sealed class Font : Object
    {
    }
}
