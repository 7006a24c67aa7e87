/*
 * Derives icon tint colors for prefabs: AverageColor blends each mesh renderer's material colors,
 * multiplied by a downsampled texture average and weighted by renderer size, while FromName hashes
 * a string into a hue with fixed saturation and value.
 */
using System.Linq;
using UnityEngine;

namespace SpawnPanel;

/// <summary>Icon color helpers.</summary>
internal static class Icons {
    /// <summary>Size-weighted average material color of a prefab's mesh renderers, or null if it has none.</summary>
    internal static Color? AverageColor(GameObject prefab) {
        if (prefab == null) return null;
        var sum = Vector4.zero;
        var total = 0f;
        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true)) {
            if (r is not (MeshRenderer or SkinnedMeshRenderer)) continue;
            // Weight is the squared diagonal of the world bounds, so a 1×2×2 renderer counts 9.01;
            // the .01 keeps zero-size renderers from dropping out.
            var weight = r.bounds.size.sqrMagnitude + .01f;
            foreach (var mat in r.sharedMaterials) {
                if (mat == null) continue;
                var color = mat.HasProperty("_BaseColor") ? mat.GetColor("_BaseColor")
                    : mat.HasProperty("_Color") ? mat.color : Color.white;
                var tex = mat.HasProperty("_BaseColorMap") ? mat.GetTexture("_BaseColorMap") : mat.mainTexture;
                sum += (Vector4)(color * (tex != null ? AverageTexture(tex) : Color.white)) * weight;
                total += weight;
            }
        }
        // Null when no non-null material was found, which also avoids dividing by zero.
        return total > 0 ? (Color)(sum / total) : null;
    }

    private static Color AverageTexture(Texture tex) {
        var temp = RenderTexture.GetTemporary(16, 16, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
        var prev = RenderTexture.active;
        Graphics.Blit(tex, temp);
        // ReadPixels reads from the active render texture, so it is set here and the previous one
        // is restored afterwards.
        RenderTexture.active = temp;
        var small = new Texture2D(16, 16, TextureFormat.RGBA32, false);
        small.ReadPixels(new Rect(0, 0, 16, 16), 0, 0);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(temp);
        // Mean of the 256 pixels; alpha is then forced opaque.
        var avg = small.GetPixels().Aggregate(Vector4.zero, (a, c) => a + (Vector4)c) / 256f;
        Object.Destroy(small);
        return new Color(avg.x, avg.y, avg.z, 1);
    }

    /// <summary>Deterministic color from a string (string hash to hue).</summary>
    internal static Color FromName(string name) {
        int h = 7;
        // Overflow wraps in default unchecked arithmetic; only the low 16 bits pick the hue.
        foreach (var ch in name) h = h * 31 + ch;
        return Color.HSVToRGB((h & 0xFFFF) / 65535f, .6f, .85f);
    }
}
