/*
 * Provides exhibit titles and illustrations by model id. On the first TryGet, Load resolves each
 * model to either its own texture or a validated frame of a shared sheet listed in a JSON
 * manifest, and caches the texture and UV rect in parallel arrays indexed like Models.
 */
namespace AlbeTec
{
    using System;
    using UnityEngine;

    // Exhibit illustrations, loaded either as single textures or as frames of a
    // shared sheet described by a JSON manifest.
    public static class PortFossilWorkshopArt
    {
        // The three hidden models keep this order so existing save data indexes
        // continue to mean the same exhibit.
        public static readonly string[] Models = { "triceratops", "featherclaw", "brachiosaurus" };
        /// <summary>
        /// Parallel to Models; Title uses the same index for both arrays.
        /// </summary>
        private static readonly string[] Names = { "Triceratops", "Featherclaw", "Brachiosaurus" };
        private static readonly Texture2D[] textures = new Texture2D[3];
        private static readonly Rect[] uvs = new Rect[3];
        /// <summary>
        /// Set before loading, so a failed or partial load is never retried.
        /// </summary>
        private static bool loaded;
        /// <summary>
        /// Field names must match the manifest's JSON keys for JsonUtility to fill them.
        /// </summary>
        [Serializable] private sealed class PixelRect { public float x; public float y; public float width; public float height; }
        [Serializable] private sealed class Frame { public string id; public PixelRect pixelRect; }
        [Serializable] private sealed class Manifest { public Frame[] frames; }

        public static string Title(string id)
        {
            int index = Array.IndexOf(Models, id);
            return index >= 0 ? Names[index] : "Kein Exponat";
        }

        public static bool TryGet(string id, out Texture2D texture, out Rect uv)
        {
            if (!loaded) Load();
            int index = Array.IndexOf(Models, id);
            texture = index >= 0 ? textures[index] : null;
            uv = index >= 0 ? uvs[index] : new Rect();
            return texture != null;
        }

        private static void Load()
        {
            loaded = true;
            // The sheet texture and its manifest text share one resource path and are loaded by
            // type.
            Texture2D sheet = Resources.Load<Texture2D>("Redesign/fossil-workshop-skeletons-v1");
            TextAsset manifestAsset = Resources.Load<TextAsset>("Redesign/fossil-workshop-skeletons-v1");
            Manifest manifest = null;
            // Malformed JSON is treated like a missing manifest, so only per-model textures can be
            // used.
            try { if (manifestAsset != null) manifest = JsonUtility.FromJson<Manifest>(manifestAsset.text); }
            catch (Exception) { manifest = null; }

            for (int i = 0; i < Models.Length; i++)
            {
                // A dedicated per-model texture takes precedence over the sheet.
                textures[i] = Resources.Load<Texture2D>("Redesign/fossil-workshop-skeletons-v1-" + Models[i]);
                uvs[i] = new Rect(0f, 0f, 1f, 1f);
                if (textures[i] != null) continue;
                if (sheet != null && manifest?.frames != null)
                {
                    foreach (Frame frame in manifest.frames)
                    {
                        PixelRect pixel = frame != null ? frame.pixelRect : null;
                        // Frames that do not fit inside the sheet or have non-positive size are
                        // skipped.
                        if (frame == null || frame.id != Models[i] || pixel == null
                            || pixel.width <= 0f || pixel.height <= 0f || pixel.x < 0f || pixel.y < 0f
                            || pixel.x + pixel.width > sheet.width || pixel.y + pixel.height > sheet.height)
                            continue;
                        textures[i] = sheet;
                        // The approved frame manifest computed V from its top edge.
                        // Map it to Unity's bottom-origin RawImage UVs exactly once.
                        uvs[i] = new Rect(pixel.x / sheet.width,
                            1f - (pixel.y + pixel.height) / sheet.height,
                            pixel.width / sheet.width, pixel.height / sheet.height);
                        // The first valid frame for a model wins; later duplicates are ignored.
                        break;
                    }
                }
                if (textures[i] == null)
                {
                    textures[i] = Resources.Load<Texture2D>("Redesign/fossil-workshop-skeletons-v1-" + Models[i]);
                    uvs[i] = new Rect(0f, 0f, 1f, 1f);
                }
            }
        }
    }
}
