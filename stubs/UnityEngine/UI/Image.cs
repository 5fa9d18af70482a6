// Part of the stand-in for Unity's UI package, not Unity: a plain coloured quad (no sprite is used by the game).
namespace UnityEngine.UI
{
    public class Image : MaskableGraphic
    {
    }
}
