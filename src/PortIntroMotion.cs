/*
 * Holds two separate types: an intro overlay graphic and a file-backed store for the chosen
 * language code. PortIntroMotion201 receives a shot number, a normalized camera window, a time and
 * an opacity through Show, places a child picture during shot 2, and rebuilds a mesh of glowing
 * motes from those values in OnPopulateMesh. PortLanguageStore142 reads a small file whose exact
 * shape a regex checks, remembers the bytes it accepted, and in TryCommit writes a new file
 * through a temp file only if the target still holds those bytes or is still absent.
 */
using UnityEngine;
using UnityEngine.UI;

namespace AlbeTec
{
    public sealed class PortIntroMotion201 : MaskableGraphic
    {
        /// <summary>
        /// Nothing here advances time by itself; the mesh changes only when Show stores new values
        /// and marks the vertices dirty.
        /// </summary>
        internal void Show(int activeShot, Rect camera, float seconds, float opacity)
        {
            shot = activeShot; uv = camera; time = seconds; blend = opacity;
            // The picture appears only in shot 2, at visible opacity, and when actor.Select
            // succeeds for this time.
            brisato.enabled = shot == 2 && opacity > 0f && actor.Select(true, -1f, time);
            if (brisato.enabled) {
                // p ramps from 0 at time 6 to 1 at time 8.8; at time 7.4, p=0.5 puts the target at
                // x 0.84, y 0.205 in camera-normalized space.
                Rect r = rectTransform.rect; float p = Mathf.Clamp01((time - 6f) / 2.8f);
                Vector2 target = Project(r, new Vector2(Mathf.Lerp(0.94f, 0.74f, p), 0.215f - 0.02f * p));
                // Turns the projected point into an offset from the rect's top-left with y
                // pointing down; the sign is flipped back for anchoredPosition.
                Vector2 uiBottom = new Vector2(target.x - r.xMin, r.yMax - target.y);
                // The height is 17.5% of the rect height divided by uv.height, so a smaller camera
                // window (zooming in) draws the figure larger.
                Vector2 size = actor.DrawnCellRatio * (r.height * 0.175f / uv.height);
                Vector2 arkFoot = actor.TopLeftForFoot(uiBottom, size, true);
                brisato.rectTransform.sizeDelta = size; brisato.rectTransform.anchoredPosition = new Vector2(arkFoot.x, -arkFoot.y);
                brisato.color = new Color(1f, 1f, 1f, blend); actor.ApplySelected(brisato, true);
            }
            SetVerticesDirty();
        }
        /// <summary>
        /// Maps a point in the same normalized space as uv into rect coordinates; with uv (0.25,
        /// 0.25, 0.5, 0.5), x 0.5 lands at the horizontal centre. uv must have non-zero size.
        /// </summary>
        Vector2 Project(Rect bounds, Vector2 point) { return new Vector2(bounds.xMin + (point.x - uv.x) / uv.width * bounds.width, bounds.yMin + (point.y - uv.y) / uv.height * bounds.height); }
        protected override void OnPopulateMesh(VertexHelper mesh)
        {
            // Nothing is drawn at zero opacity or with an empty camera window, which also keeps
            // Project from dividing by zero.
            mesh.Clear(); if (blend <= 0f || uv.width <= 0f || uv.height <= 0f) return;
            // u scales the sizes below, which are given for a rect 900 units high.
            Rect r = rectTransform.rect; float u = r.height / 900f;
            if (shot == 0)
            {
                Vector2 center = Project(r, new Vector2(0.52f + Mathf.Sin(time * 0.55f) * 0.08f, 0.43f));
                PortOpeningAtmosphere200.Glow(mesh, center, new Vector2(r.width * 0.39f, 65f * u), new Color(0.62f, 0.75f, 0.69f, blend * 0.14f));
            }
            // Motes rise from a per-shot origin; in shot 1 a pulsing glow also sits there, with
            // pulse cycling 0..1 so its alpha runs from 0.1 to 0.26 times blend.
            Vector2 mote = shot == 0 ? new Vector2(0.62f, 0.52f) : shot == 1 ? new Vector2(0.365f, 0.355f) : new Vector2(0.558f, 0.416f);
            if (shot == 1) { float pulse = (Mathf.Sin(time * 4.5f - 1f) + 1f) * 0.5f; PortOpeningAtmosphere200.Glow(mesh, Project(r, mote), new Vector2(176f, 132f) * u, new Color(1f, 0.61f, 0.13f, blend * (0.1f + pulse * 0.16f))); }
            for (int i = 0; i < 20; i++)
            {
                // Each of the 20 motes loops its own phase p in 0..1 at a slightly different speed
                // and offset, so they never move in step; i=0 at time 1 gives p=0.31.
                float p = Mathf.Repeat(time * (0.31f + i * 0.006f) + i * 0.137f, 1f);
                float drift = shot == 0 ? 0.31f : 0.1f;
                // Motes climb 0.2 of the window per cycle, are spread by i % 6, and sway sideways,
                // much wider in shot 0.
                Vector2 m = mote + new Vector2(Mathf.Sin(i * 2 + p * 2f) * drift * (0.45f + p * 0.55f), p * 0.2f + i % 6 * 0.012f);
                // sin(p*pi) fades each mote in and out over its cycle, peaking mid-rise, with four
                // brightness tiers from i % 4.
                float alpha = Mathf.Sin(p * Mathf.PI) * blend * (0.33f + i % 4 * 0.13f);
                Vector2 at = Project(r, m);
                // Each mote is drawn as a wide faint halo under a small bright core.
                PortOpeningAtmosphere200.Glow(mesh, at, new Vector2(7f, 8f) * u, new Color(1f, 0.53f, 0.18f, alpha * 0.45f)); PortOpeningAtmosphere200.Glow(mesh, at, new Vector2(2f, 3.3f) * u, new Color(1f, 0.86f, 0.44f, alpha));
            }
        }
        Rect uv; float time, blend; int shot; RawImage brisato;
        readonly PortActorFrames actor = new PortActorFrames();
        /// <summary>
        /// The overlay ignores raycasts, and the child picture stays hidden until Show enables it.
        /// </summary>
        protected override void Awake() { base.Awake(); raycastTarget = false; brisato = PortWidgets.Picture(transform, "Cinematic Brisato201", null, 0f, 0f, 1f, 1f); brisato.enabled = false; }
    }
    public sealed class PortLanguageStore142
    {
        /// <summary>
        /// Throwing on invalid bytes makes a non-UTF-8 file fail Load instead of decoding with
        /// replacement characters; written files get no BOM.
        /// </summary>
        static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
        /// <summary>
        /// Accepts only an object holding version 1 and a code of letters and hyphens, in either
        /// key order, with whitespace around; extra keys or any other shape fail.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex Document = new System.Text.RegularExpressions.Regex("\\A\\s*\\{\\s*(?:\"version\"\\s*:\\s*1\\s*,\\s*\"language\"\\s*:\\s*\"(?<code>[A-Za-z-]+)\"|\"language\"\\s*:\\s*\"(?<code>[A-Za-z-]+)\"\\s*,\\s*\"version\"\\s*:\\s*1)\\s*\\}\\s*\\z", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// bound holds the exact bytes last read or written, used to detect outside edits before a
        /// commit.
        /// </summary>
        public readonly string Path; byte[] bound;
        public string Language { get; private set; } = "de";
        public string Problem { get; private set; } = "";
        public bool Protected { get; private set; }
        public bool Missing { get; private set; }
        public string LastCommitOperation { get; private set; } = "";
        public string LastCommitExceptionType { get; private set; } = "";
        public int LastCommitHResult { get; private set; }
        public PortLanguageStore142(string path) { Path = System.IO.Path.GetFullPath(path); }
        public void Load()
        {
            // Every Load starts from defaults, so a failed reload drops a language accepted
            // earlier.
            Language = "de"; Problem = ""; Protected = Missing = false; bound = null;
            try {
                if (!System.IO.File.Exists(Path)) {
                    // A folder at the path is an error rather than a missing file, so the store
                    // ends up Protected.
                    if (System.IO.Directory.Exists(Path)) throw new System.IO.IOException("Sprachpfad ist ein Ordner.");
                    Missing = true; return;
                }
                byte[] raw = ReadBound();
                string text = Utf8.GetString(raw); var match = Document.Match(text);
                if (!match.Success || !System.Linq.Enumerable.Contains(PortLocalization142.Supported, match.Groups["code"].Value)) throw new System.IO.InvalidDataException("Unbekannte oder unvollständige Sprachdatei.");
                bound = raw; Language = match.Groups["code"].Value;
            } catch (System.Exception e) { Protected = true; Problem = e.Message; }
        }
        byte[] ReadBound()
        {
            System.IO.FileInfo info = new System.IO.FileInfo(Path);
            if (info.Length > 1024L) throw new System.IO.InvalidDataException("Sprachdatei ist zu groß.");
            return System.IO.File.ReadAllBytes(Path);
        }
        bool SameTarget()
        {
            // If nothing existed at Load, the target counts as unchanged only while nothing exists
            // at the path; otherwise the current bytes must equal bound, and a null bound counts
            // as changed.
            if (Missing) return !System.IO.File.Exists(Path) && !System.IO.Directory.Exists(Path);
            return System.IO.File.Exists(Path) && bound != null && System.Linq.Enumerable.SequenceEqual(ReadBound(), bound);
        }
        public bool TryCommit(string code, out string problem)
        {
            // The LastCommit properties record which step was running and any exception, so
            // callers can report where a commit stopped.
            problem = ""; string temp = null; bool owns = false; LastCommitOperation = "Policy"; LastCommitExceptionType = ""; LastCommitHResult = 0;
            // Refuses without touching the disk when the store is protected or the code is not in
            // Supported.
            if (Protected || !System.Linq.Enumerable.Contains(PortLocalization142.Supported, code)) { problem = Protected ? "Sprachdatei geschützt. Deine bisherige Sprache bleibt erhalten." : "Unbekannte Sprache."; return false; }
            try {
                LastCommitOperation = "InitialByteBinding";
                if (!SameTarget()) throw new System.IO.IOException("Die Sprachdatei wurde außerhalb des Menüs geändert.");
                // Since code passed the Supported check, it needs no escaping, and the result
                // matches Document on the next Load.
                byte[] replacement = Utf8.GetBytes("{\"version\":1,\"language\":\"" + code + "\"}");
                LastCommitOperation = "CreateDirectory";
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                // The temp file sits in the target's directory, so the later move or replace stays
                // within one folder; the GUID name avoids clashes.
                temp = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), ".language142-" + System.Guid.NewGuid().ToString("N") + ".tmp");
                LastCommitOperation = "CreateNewTemp";
                // CreateNew fails rather than overwrite an existing file; owns is set only after
                // creation, so the finally block deletes only a file this call made, and
                // Flush(true) pushes the bytes to disk before the swap.
                using (var f = new System.IO.FileStream(temp, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) { owns = true; f.Write(replacement, 0, replacement.Length); f.Flush(true); }
                LastCommitOperation = "FinalByteBinding";
                // Re-reads the temp file and re-checks the target just before the swap, narrowing
                // the window for outside changes.
                if (!System.Linq.Enumerable.SequenceEqual(System.IO.File.ReadAllBytes(temp), replacement) || !SameTarget()) throw new System.IO.IOException("Sprachdatei konnte nicht unverändert bestätigt werden.");
                // A missing target is moved into place; an existing one is swapped by File.Replace
                // without keeping a backup.
                if (Missing) { LastCommitOperation = "MoveNew"; System.IO.File.Move(temp, Path); }
                else { LastCommitOperation = "Replace"; System.IO.File.Replace(temp, Path, null); }
                // owns is cleared because the temp file is gone after the move or replace; bound
                // becomes the new bytes for the next commit's check.
                owns = false; Language = code; Missing = false; bound = replacement; Problem = ""; LastCommitOperation = "Committed"; return true;
            } catch (System.Exception e) { LastCommitExceptionType = e.GetType().FullName; LastCommitHResult = e.HResult; Problem = e.Message; problem = Problem; return false; }
            finally { if (owns && temp != null) { try { System.IO.File.Delete(temp); } catch (System.Exception) { } } }
        }
    }
}
