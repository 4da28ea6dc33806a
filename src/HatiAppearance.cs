/*
 * Recolors the wolf prefab's fur to a weathered white. MakeWhiteWolf gives every renderer except
 * particle systems copies of its shared materials, with emission turned off. Where a material has
 * a main texture, the copy gets a recolored version of it. The original assets stay as they were,
 * and objects spawned from the prefab pick up the new look. MakeWhiteTexture does the pixel work
 * through a GPU readback and restores graphics state whatever happens.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValheimAICompanion
{
    internal static class HatiAppearance
    {
        internal static void MakeWhiteWolf(GameObject dogPrefab)
        {
            if (dogPrefab == null) return;
            int changed = 0;
            Renderer[] renderers = dogPrefab.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null || renderer is ParticleSystemRenderer) continue;
                Material[] materials = renderer.sharedMaterials;
                if (materials == null || materials.Length == 0) continue;
                Material[] white = new Material[materials.Length];
                for (int j = 0; j < materials.Length; j++)
                {
                    Material original = materials[j];
                    // Null slots stay null in the new array, keeping material indices in line with
                    // the original array.
                    if (original == null) continue;
                    Material material = new Material(original);
                    material.name = "Hati weathered white " + original.name;
                    if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
                    material.DisableKeyword("_EMISSION");
                    Texture source = original.mainTexture;
                    if (source != null)
                    {
                        Texture2D whiteFur = MakeWhiteTexture(source);
                        // If recoloring fails, the copy keeps the original texture.
                        if (whiteFur != null) material.mainTexture = whiteFur;
                    }
                    white[j] = material;
                    changed++;
                }
                renderer.sharedMaterials = white;
            }
            // changed counts copied materials across all renderers, so the warning fires only when
            // none were found at all.
            if (changed == 0 && Plugin.Instance != null) Plugin.Instance.LogWarning("Hati white fur: no wolf renderer materials were found.");
        }

        private static Texture2D MakeWhiteTexture(Texture source)
        {
            RenderTexture temporary = null;
            RenderTexture previous = RenderTexture.active;
            bool wasSrgbWrite = GL.sRGBWrite;
            try
            {
                // Capped at 512 per side. Blit scales larger textures down, and reading back from
                // the render target also works for textures that are not CPU-readable.
                int width = Mathf.Min(source.width, 512);
                int height = Mathf.Min(source.height, 512);
                temporary = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                // In linear color space, sRGB writing is switched on so the blit stores
                // gamma-encoded values in the sRGB render target. The previous setting is restored
                // in finally.
                GL.sRGBWrite = QualitySettings.activeColorSpace == ColorSpace.Linear;
                Graphics.Blit(source, temporary);
                RenderTexture.active = temporary;
                // Reads the active render target into a CPU-side texture with mipmaps.
                Texture2D result = new Texture2D(width, height, TextureFormat.RGBA32, true, false);
                result.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                Color[] pixels = result.GetPixels();
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color pixel = pixels[i];
                    float luminance = pixel.r * .21f + pixel.g * .72f + pixel.b * .07f;
                    float chroma = Mathf.Max(pixel.r, Mathf.Max(pixel.g, pixel.b)) - Mathf.Min(pixel.r, Mathf.Min(pixel.g, pixel.b));
                    // Dark pixels (luminance under 0.18) and strongly colored ones (chroma over
                    // 0.32) are left alone. Example: (0.5, 0.4, 0.3) has luminance 0.414 and
                    // chroma 0.2, so value ≈ 0.32 + 0.414*0.6 ≈ 0.568. The pixel moves 88% toward
                    // (0.568, 0.546, 0.512) and ends near (0.560, 0.528, 0.486), a faintly warm
                    // off-white.
                    if (luminance < .18f || chroma > .32f) continue;
                    float value = Mathf.Clamp(.32f + luminance * .60f, .38f, .78f);
                    pixels[i] = new Color(Mathf.Lerp(pixel.r, value, .88f), Mathf.Lerp(pixel.g, value * .96f, .88f), Mathf.Lerp(pixel.b, value * .90f, .88f), pixel.a);
                }
                result.SetPixels(pixels);
                result.wrapMode = source.wrapMode;
                result.filterMode = source.filterMode;
                // Builds mipmaps and then drops the CPU-side copy, so the texture is no longer
                // readable.
                result.Apply(true, true);
                result.name = "Hati weathered white fur";
                return result;
            }
            catch (Exception exception)
            {
                if (Plugin.Instance != null) Plugin.Instance.LogWarning("Could not recolor Hati fur: " + exception.Message);
                return null;
            }
            finally
            {
                // Restores state in every case and returns the temporary render texture to the
                // pool.
                GL.sRGBWrite = wasSrgbWrite;
                RenderTexture.active = previous;
                if (temporary != null) RenderTexture.ReleaseTemporary(temporary);
            }
        }
    }
}
