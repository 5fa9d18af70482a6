/*
 * Keeps one display preset in a small JSON settings file and refuses to overwrite changes made to
 * it elsewhere. Load reads and strictly parses the file and remembers its exact bytes; TryCommit
 * writes a new document only while the file on disk still equals those bytes, going through a
 * verified temp file that is then moved or swapped into place. An unreadable or changed file sets
 * Protected status, which blocks every commit until Load runs again. The two readonly structs only
 * carry display sizes, mode and readiness.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace AlbeTec
{
    public sealed class PortDisplayStore119
    {
        /// <summary>
        /// throwOnInvalidBytes makes malformed UTF-8 throw, which Load turns into Protected; the
        /// false argument means no byte-order mark is emitted.
        /// </summary>
        private static readonly System.Text.UTF8Encoding Utf8 = new System.Text.UTF8Encoding(false, true);
        private readonly string path;
        private readonly Func<string> tempIdFactory;
        /// <summary>
        /// Exact bytes last read or written; null means the file was absent and must still be
        /// absent for a commit to go ahead.
        /// </summary>
        private byte[] boundBytes;
        private bool loaded;

        public string Path { get { return path; } }
        /// <summary>
        /// Starting Protected makes TryCommit refuse until Load has run, reporting the initial
        /// not-yet-read message.
        /// </summary>
        public PortDisplayStoreStatus119 Status { get; private set; } = PortDisplayStoreStatus119.Protected;
        public string Problem { get; private set; } = "Die Anzeigeeinstellungen wurden noch nicht gelesen.";
        public PortDisplayPreset119? ConfirmedPreset { get; private set; }

        public PortDisplayStore119(string path) : this(path, null) { }

        internal PortDisplayStore119(string path, Func<string> tempIdFactory)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("An explicit settings path is required.", "path");
            this.path = System.IO.Path.GetFullPath(path);
            // An injected factory must yield a Guid in N format, as the default does, or each
            // commit fails.
            this.tempIdFactory = tempIdFactory ?? (() => Guid.NewGuid().ToString("N"));
        }

        public void Load()
        {
            loaded = true;
            ConfirmedPreset = null;
            // Cleared first so a failed Load leaves no stale preset or binding.
            boundBytes = null;
            try
            {
                if (Directory.Exists(path))
                    throw new InvalidDataException("Settings path is a directory.");
                if (!File.Exists(path))
                {
                    Status = PortDisplayStoreStatus119.Missing;
                    Problem = "";
                    return;
                }
                // Bound before parsing, so a file that fails to parse stays bound but Protected.
                boundBytes = File.ReadAllBytes(path);
                var preset = ReadStrict(boundBytes);
                ConfirmedPreset = preset;
                Status = PortDisplayStoreStatus119.Ready;
                Problem = "";
            }
            catch (Exception e)
            {
                Status = PortDisplayStoreStatus119.Protected;
                Problem = "Vorhandene Anzeigeeinstellungen bleiben geschützt: " + e.Message;
            }
        }

        public bool TryCommit(PortDisplayPreset119 preset, out string problem)
        {
            problem = "";
            if (!Enum.IsDefined(typeof(PortDisplayPreset119), preset))
            {
                problem = "Unbekannte Anzeigeauswahl.";
                return false;
            }
            if (!loaded || Status == PortDisplayStoreStatus119.Protected)
            {
                problem = Problem;
                return false;
            }

            string temp = null;
            var own = false;
            try
            {
                // Any change on disk since Load or the last commit counts as foreign and protects
                // the store.
                if (!BindingMatches())
                {
                    Protect("Die Anzeigeeinstellungen wurden außerhalb dieses Menüs verändert.");
                    problem = Problem;
                    return false;
                }
                // The same preset already confirmed succeeds without touching the disk.
                if (Status == PortDisplayStoreStatus119.Ready && ConfirmedPreset == preset)
                {
                    Problem = "";
                    return true;
                }

                // Window900 gives {"version":1,"preset":"window900"}, which ReadStrict accepts on
                // the next Load.
                var next = Utf8.GetBytes("{\"version\":1,\"preset\":\"" + Id(preset) + "\"}");
                var id = tempIdFactory();
                Guid parsedId;
                // Only 32 hex digits pass, so the temp name is always the settings path plus that
                // id and .tmp.
                if (!Guid.TryParseExact(id, "N", out parsedId))
                    throw new IOException("Invalid own temp identifier.");
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
                temp = path + "." + id + ".tmp";
                // CreateNew fails if the temp already exists, so own turns true only for a file
                // this call made, and finally deletes only such a file; Flush(true) pushes the
                // bytes through to disk.
                using (var stream = new FileStream(temp, FileMode.CreateNew,
                    FileAccess.ReadWrite, FileShare.None))
                {
                    own = true;
                    stream.Write(next, 0, next.Length);
                    stream.Flush(true);
                }
                var verify = File.ReadAllBytes(temp);
                if (verify.Length != next.Length)
                    throw new IOException("Incomplete settings temp.");
                for (int i = 0; i < next.Length; i++)
                    if (verify[i] != next[i])
                        throw new IOException("Settings temp verification failed.");
                // Checked again just before the swap, since the file may have changed while the
                // temp was written.
                if (!BindingMatches())
                {
                    Protect("Die Anzeigeeinstellungen wurden vor dem Speichern verändert.");
                    problem = Problem;
                    return false;
                }
                // Move needs the target absent, matching a null binding; Replace swaps over an
                // existing file and keeps no backup.
                if (boundBytes == null) File.Move(temp, path);
                else File.Replace(temp, path, null);
                // After the swap the temp name no longer exists, so clearing it skips the delete.
                temp = null;
                boundBytes = (byte[])next.Clone();
                ConfirmedPreset = preset;
                Status = PortDisplayStoreStatus119.Ready;
                Problem = "";
                return true;
            }
            catch (Exception e)
            {
                // After a failure the file is checked again: if it no longer equals the bound
                // bytes, or cannot be read, the store is protected; otherwise Status stays and a
                // later retry may succeed.
                try { if (!BindingMatches()) Protect("Der Speicherstand konnte nach dem Fehler nicht bestätigt werden."); }
                catch { Protect("Der Speicherstand konnte nach dem Fehler nicht gelesen werden."); }
                problem = "Anzeigeeinstellungen konnten nicht gespeichert werden: " + e.Message;
                Problem = problem;
                return false;
            }
            finally
            {
                if (own && temp != null)
                {
                    try { File.Delete(temp); } catch { }
                }
            }
        }

        private bool BindingMatches()
        {
            // A directory never matches; a null binding matches only an absent file, and otherwise
            // the bytes must be identical.
            if (Directory.Exists(path)) return false;
            if (boundBytes == null) return !File.Exists(path);
            if (!File.Exists(path)) return false;
            var current = File.ReadAllBytes(path);
            if (current.Length != boundBytes.Length) return false;
            for (int i = 0; i < current.Length; i++)
                if (current[i] != boundBytes[i]) return false;
            return true;
        }

        private void Protect(string reason)
        {
            Status = PortDisplayStoreStatus119.Protected;
            Problem = reason;
        }

        private static string Id(PortDisplayPreset119 preset)
        {
            switch (preset)
            {
                case PortDisplayPreset119.Window720: return "window720";
                case PortDisplayPreset119.Window900: return "window900";
                // Every value other than the two window presets is written as borderless.
                default: return "borderless";
            }
        }

        private static PortDisplayPreset119 ReadStrict(byte[] bytes)
        {
            // Accepts 1 to 4096 bytes.
            if (bytes.Length == 0 || bytes.Length > 4096) throw new InvalidDataException("Invalid document size.");
            var text = Utf8.GetString(bytes);
            int i = 0;
            bool haveVersion = false, havePreset = false;
            PortDisplayPreset119 preset = PortDisplayPreset119.Window720;
            var names = new HashSet<string>(StringComparer.Ordinal);
            Space(text, ref i); Expect(text, ref i, '{'); Space(text, ref i);
            // An empty object is rejected before the field loop.
            if (i < text.Length && text[i] == '}') throw new InvalidDataException("Missing settings fields.");
            while (true)
            {
                var name = String(text, ref i);
                if (!names.Add(name)) throw new InvalidDataException("Duplicate settings field.");
                Space(text, ref i); Expect(text, ref i, ':'); Space(text, ref i);
                if (name == "version")
                {
                    // The version must be exactly the digits 1: 01, -1 and 2 fail; for 1.0 the
                    // scan stops at the dot, the value passes, and Expect(',') then throws.
                    int start = i; if (i < text.Length && text[i] == '-') i++;
                    while (i < text.Length && text[i] >= '0' && text[i] <= '9') i++;
                    if (text.Substring(start, i - start) != "1") throw new InvalidDataException("Unsupported settings version.");
                    haveVersion = true;
                }
                else if (name == "preset")
                {
                    var value = String(text, ref i);
                    if (value == "window720") preset = PortDisplayPreset119.Window720;
                    else if (value == "window900") preset = PortDisplayPreset119.Window900;
                    else if (value == "borderless") preset = PortDisplayPreset119.Borderless;
                    else throw new InvalidDataException("Unknown display preset.");
                    havePreset = true;
                }
                else throw new InvalidDataException("Unknown settings field.");
                Space(text, ref i);
                // The fields may come in either order; a comma must separate them.
                if (i < text.Length && text[i] == '}') { i++; break; }
                Expect(text, ref i, ','); Space(text, ref i);
            }
            Space(text, ref i);
            // Only whitespace may follow the closing brace, and both fields must appear exactly
            // once, so any extra or missing field fails.
            if (i != text.Length || !haveVersion || !havePreset || names.Count != 2)
                throw new InvalidDataException("Incomplete settings document.");
            return preset;
        }

        private static void Space(string text, ref int i)
        {
            // Only the four JSON whitespace characters are skipped.
            while (i < text.Length && (text[i] == ' ' || text[i] == '\r' || text[i] == '\n' || text[i] == '\t'))
                i++;
        }

        private static void Expect(string text, ref int i, char value)
        {
            // The index moves past the checked character even when it throws.
            if (i >= text.Length || text[i++] != value) throw new InvalidDataException("Invalid settings JSON.");
        }

        private static string String(string text, ref int i)
        {
            Expect(text, ref i, '"');
            var output = new StringBuilder();
            while (i < text.Length)
            {
                char c = text[i++];
                if (c == '"') return output.ToString();
                if (c < 0x20) throw new InvalidDataException("Control character in JSON string.");
                if (c != '\\') { output.Append(c); continue; }
                // A trailing backslash ends the loop and reports an unterminated string.
                if (i >= text.Length) break;
                c = text[i++];
                if (c == '"' || c == '\\' || c == '/') output.Append(c);
                else if (c == 'b') output.Append('\b');
                else if (c == 'f') output.Append('\f');
                else if (c == 'n') output.Append('\n');
                else if (c == 'r') output.Append('\r');
                else if (c == 't') output.Append('\t');
                else if (c == 'u')
                {
                    if (i + 4 > text.Length) throw new InvalidDataException("Partial JSON escape.");
                    int code = 0;
                    for (int n = 0; n < 4; n++)
                    {
                        char h = text[i++];
                        int value = h >= '0' && h <= '9' ? h - '0' : h >= 'a' && h <= 'f' ? h - 'a' + 10 : h >= 'A' && h <= 'F' ? h - 'A' + 10 : -1;
                        if (value < 0) throw new InvalidDataException("Invalid JSON escape.");
                        code = code * 16 + value;
                    }
                    output.Append((char)code);
                }
                else throw new InvalidDataException("Invalid JSON escape.");
            }
            throw new InvalidDataException("Unterminated JSON string.");
        }
    }

    /// <summary>
    /// Stores the current width, height, FullScreenMode and native size exactly as given.
    /// </summary>
    public readonly struct PortDisplayObservation119
    {
        public int Width { get; }
        public int Height { get; }
        public UnityEngine.FullScreenMode Mode { get; }
        public int NativeWidth { get; }
        public int NativeHeight { get; }

        public PortDisplayObservation119(int width, int height,
            UnityEngine.FullScreenMode mode, int nativeWidth, int nativeHeight)
        {
            Width = width; Height = height; Mode = mode;
            NativeWidth = nativeWidth; NativeHeight = nativeHeight;
        }
    }

    /// <summary>
    /// Stores a frame number, a size and a ready flag exactly as given.
    /// </summary>
    public readonly struct PortDisplayGeometry119
    {
        public PortDisplayGeometry119(int frame, int width, int height, bool ready)
        {
            Frame = frame; Width = width; Height = height; Ready = ready;
        }

        public int Frame { get; }
        public int Width { get; }
        public int Height { get; }
        public bool Ready { get; }
    }
}
