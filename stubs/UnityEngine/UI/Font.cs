// Part of the stand-in for Unity's UI package, not Unity: a font is only a name; every Text measures with one fixed
// metrics model (see TextGenerator), the same on every machine.
namespace UnityEngine
{
    public sealed class Font : Object
    {
        public Font() { }

        public Font(string name) { this.name = name; }

        // Fonts here are dynamic: glyphs are drawn from the font or the system's fallback fonts at any size.
        public bool dynamic { get { return true; } }

        // A dynamic font with fallback draws every character of the Basic Multilingual Plane except control characters,
        // lone surrogate halves (the two halves of an emoji) and noncharacters.
        public bool HasCharacter(char c)
        {
            if (char.IsControl(c) || char.IsSurrogate(c)) return false;
            return c != '\uFFFE' && c != '\uFFFF';
        }
    }
}
