// Part of the stand-in for Unity's UI package, not Unity: only what the UI needs of a camera (overlay canvases use none).
namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float depth { get; set; }
    }
}
