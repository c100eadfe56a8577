/*
 * Supplies the trash building's prefab and item icon by answering resource loads for two fixed
 * fake paths, building each lazily and caching it in static fields. The prefab clones the smallest
 * vanilla storage building, or a validated donor building that takes the storage's slot and
 * build-condition settings, a 10 by 2 storage grid and retextured materials. ReshapeModel later
 * tapers the placed model's runtime meshes and records previewMesh and previewMaterials, which
 * TryRenderIcon needs. Before that, GetIcon falls back to the donor item's icon, an embedded PNG
 * or a drawn glyph, and keeps whatever it picks first. ApplyPreviewMesh can collapse a
 * descriptor's detail levels onto that preview mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace DSPTrashBuilding
{
    internal static class TrashCanPrefab
    {
        /// <summary>
        /// Compared by exact, case-sensitive string equality in HandleResourcesLoad; a load of this
        /// path is answered with the prefab from GetOrCreatePrefab.
        /// </summary>
        internal const string FakePrefabPath = "assets/dsptrashcan/building/trashcan";
        /// <summary>
        /// Answered the same way, with the sprite from GetIcon.
        /// </summary>
        internal const string FakeIconPath = "assets/dsptrashcan/building/icon";
        /// <summary>
        /// Exact manifest name tried first; if it is absent, GetIcon takes the first embedded
        /// resource whose name ends in ".icon.png", ignoring case.
        /// </summary>
        private const string IconResourceName = "DSPTrashBuilding.icon.png";
        /// <summary>
        /// Height that HideTemplate moves the cached template to.
        /// </summary>
        private const float HiddenY = -100000f;

        /// <summary>
        /// Template returned by GetOrCreatePrefab; once non-null it is handed out unchanged on
        /// every later call.
        /// </summary>
        private static GameObject cachedPrefab;
        /// <summary>
        /// First sprite GetIcon settles on. Because GetIcon returns it as soon as it is set, a call
        /// made before the preview mesh exists locks in the donor, embedded or drawn icon for the
        /// rest of the session.
        /// </summary>
        private static Sprite cachedIcon;
        private static Sprite cachedVanillaIcon;
        /// <summary>
        /// Mesh and materials used by the icon render and by ApplyPreviewMesh, set by ReshapeModel
        /// or BuildCustomVisuals; TryRenderIcon returns null while either is missing or the
        /// material array is empty.
        /// </summary>
        private static Mesh previewMesh;
        private static Material[] previewMaterials;
        /// <summary>
        /// Set by BuildPrefab as soon as a donor prefab is instantiated, before validation, so
        /// GetVanillaIcon shows the donor's icon even when the storage model ends up being used; 0
        /// means no donor, and item 2206 is used instead.
        /// </summary>
        private static int donorItemId;
        /// <summary>
        /// Latched after a failed or crashed build; GetOrCreatePrefab then returns null without
        /// trying again.
        /// </summary>
        private static bool failed;
        /// <summary>
        /// Body material made by TintPrefab; MapMaterials puts this one instance into slot 0 and
        /// every glass slot, and each TintPrefab call replaces it.
        /// </summary>
        private static Material trashBodyMaterial;
        /// <summary>
        /// Generated once by GetBodyTexture and reused by every body material created afterwards.
        /// </summary>
        private static Texture2D trashBodyTexture;

        /// <summary>
        /// Returns false after setting result for a recognised path and true for any other path,
        /// leaving result as it came in. A build failure makes the prefab path yield a null result
        /// that is still reported as handled.
        /// </summary>
        internal static bool HandleResourcesLoad(string path, ref UnityEngine.Object result)
        {
            if (path == FakePrefabPath)
            {
                result = GetOrCreatePrefab();
                return false;
            }

            // This path is claimed as well, but always answered with null.
            if (path == "assets/dsptrashcan/building/trashcan-cl")
            {
                result = null;
                return false;
            }

            if (path == FakeIconPath)
            {
                result = GetIcon();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tries sources in a fixed order: cached sprite, rendered model, donor item sprite,
        /// embedded PNG, then a drawn glyph; the first that yields a sprite is cached and returned
        /// from then on.
        /// </summary>
        internal static Sprite GetIcon()
        {
            if (cachedIcon != null)
            {
                return cachedIcon;
            }

            // Returns null until the preview mesh and materials are known, so the rendered icon is
            // reachable only if this runs after ReshapeModel or BuildCustomVisuals.
            Sprite rendered = TryRenderIcon();
            if (rendered != null)
            {
                cachedIcon = rendered;
                return cachedIcon;
            }

            // A donor sprite is cached here too, so the embedded PNG is read only when no donor
            // icon loads.
            Sprite vanilla = GetVanillaIcon();
            if (vanilla != null)
            {
                cachedIcon = vanilla;
                return cachedIcon;
            }

            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // GetManifestResourceStream returns null when no resource has this exact name,
                // which triggers the suffix search below.
                Stream stream = assembly.GetManifestResourceStream(IconResourceName);
                if (stream == null)
                {
                    // Scans embedded resource names in order and takes the first ending in
                    // ".icon.png"; if none matches, the stream stays null and the drawn glyph is
                    // used.
                    string[] names = assembly.GetManifestResourceNames();
                    for (int i = 0; i < names.Length; i++)
                    {
                        if (names[i].EndsWith(".icon.png", StringComparison.OrdinalIgnoreCase))
                        {
                            stream = assembly.GetManifestResourceStream(names[i]);
                            break;
                        }
                    }
                }

                if (stream != null)
                {
                    // Both streams are disposed at the end of this block; the PNG is copied whole
                    // into memory because LoadImage takes a byte array.
                    using (stream)
                    using (MemoryStream memory = new MemoryStream())
                    {
                        stream.CopyTo(memory);
                        // The 2x2 size is a placeholder; LoadImage resizes the texture to the
                        // PNG's own dimensions.
                        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                        ImageConversion.LoadImage(texture, memory.ToArray());
                        texture.wrapMode = TextureWrapMode.Clamp;
                        texture.filterMode = FilterMode.Bilinear;
                        texture.hideFlags = HideFlags.HideAndDontSave;
                        // Centre pivot and 100 pixels per unit, the same settings as the other
                        // sprites built in this class.
                        cachedIcon = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
                        cachedIcon.hideFlags = HideFlags.HideAndDontSave;
                    }
                }
            }
            catch (Exception exception)
            {
                // Only the message is logged; cachedIcon may still be null here, which the drawn
                // glyph below covers.
                LogWarning("Icon load failed: " + exception.Message);
            }

            if (cachedIcon == null)
            {
                // The drawn glyph needs no assets, so it is the last resort when every other
                // source has produced nothing.
                cachedIcon = CreateFallbackIcon();
            }

            return cachedIcon;
        }

        // Real-model icon. Renders the runtime LOD model off-screen and downsamples it with
        // box filtering, so the item icon matches the in-game building.
        private static Sprite TryRenderIcon()
        {
            // The render needs a mesh and at least one material.
            if (previewMesh == null || previewMaterials == null || previewMaterials.Length == 0)
            {
                return null;
            }

            // Declared outside the try so the finally block can destroy whatever was created
            // before an early return or an exception.
            GameObject preview = null;
            GameObject cameraObject = null;
            GameObject lightObject = null;
            RenderTexture target = null;
            Texture2D shot = null;
            Texture2D icon = null;

            // Temporarily override the planet lighting globals while the icon is rendered, then
            // restore the gameplay values immediately afterwards.
            Color savedAmbientColor0 = Shader.GetGlobalColor("_Global_AmbientColor0");
            Color savedAmbientColor1 = Shader.GetGlobalColor("_Global_AmbientColor1");
            Color savedAmbientColor2 = Shader.GetGlobalColor("_Global_AmbientColor2");
            Color savedBiomoColor0 = Shader.GetGlobalColor("_Global_Biomo_Color0");
            Color savedBiomoColor1 = Shader.GetGlobalColor("_Global_Biomo_Color1");
            Color savedBiomoColor2 = Shader.GetGlobalColor("_Global_Biomo_Color2");
            float savedPlanetRadius = Shader.GetGlobalFloat("_Global_Planet_Radius");
            float savedCutUnderground = Shader.GetGlobalFloat("_Global_Cut_Underground");
            Texture savedUgi = Shader.GetGlobalTexture("_Global_UGI");
            // The finally block restores every saved global and frees every temporary object on
            // all exits: the early returns, the exception path and success.
            try
            {
                preview = new GameObject("DSPTrashCan_IconPreview");
                preview.hideFlags = HideFlags.HideAndDontSave;
                // Parked far from the origin with no rotation; the camera renders every layer, so
                // only what lies inside its small orthographic box around the model reaches the
                // shot.
                preview.transform.position = new Vector3(50000f, 0f, 50000f);
                preview.transform.rotation = Quaternion.identity;
                preview.AddComponent<MeshFilter>().sharedMesh = previewMesh;
                preview.AddComponent<MeshRenderer>().sharedMaterials = previewMaterials;

                Bounds bounds;
                // Fails when no renderer is found or the combined bounds are nearly zero-sized,
                // leaving GetIcon to use another source.
                if (!TryGetBounds(preview, out bounds))
                {
                    return null;
                }

                Vector3 center = bounds.center;
                // Largest half-extent, at least 0.1; extents (1.0, 1.5, 0.8) give a radius of 1.5.
                // It sets the camera distance and clip range, while the framing comes from
                // ComputeProjectedHalfSize.
                float radius = Mathf.Max(0.1f, Mathf.Max(bounds.extents.x, Mathf.Max(bounds.extents.y, bounds.extents.z)));

                // Unit vector from the model toward the camera, up and diagonally across;
                // LookRotation of its negation makes the camera face back along it.
                Vector3 direction = new Vector3(0.9f, 0.68f, 1.15f).normalized;
                Quaternion viewRotation = Quaternion.LookRotation(-direction, Vector3.up);
                // Orthographic size is half the view height; the 256x256 target is square, so the
                // same value covers the width.
                float halfSize = ComputeProjectedHalfSize(previewMesh, preview.transform, center, viewRotation, radius);

                cameraObject = new GameObject("DSPTrashCan_IconCamera");
                cameraObject.hideFlags = HideFlags.HideAndDontSave;
                Camera camera = cameraObject.AddComponent<Camera>();
                // Disabled so it draws only on the explicit Render call below and never by itself
                // each frame.
                camera.enabled = false;
                camera.orthographic = true;
                camera.orthographicSize = halfSize;
                // Transparent clear colour for the icon background.
                camera.clearFlags = CameraClearFlags.SolidColor;
                // A zero-alpha background is what lets the visible-pixel count below tell the
                // model from empty space.
                camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
                camera.cullingMask = ~0;
                camera.nearClipPlane = 0.05f;
                // The camera sits radius*4+3 from the centre; with radius 1.5 that is 9, so the
                // model spans about 7.5 to 10.5 along the view, inside the 0.05 near plane and the
                // 16 far plane.
                camera.farClipPlane = radius * 8f + 4f;
                camera.transform.position = center + (direction * (radius * 4f + 3f));
                camera.transform.rotation = viewRotation;

                // A directional key light gives the body a consistent colour.
                lightObject = new GameObject("DSPTrashCan_IconLight");
                lightObject.hideFlags = HideFlags.HideAndDontSave;
                Light light = lightObject.AddComponent<Light>();
                light.type = LightType.Directional;
                light.color = Color.white;
                light.intensity = 1.0f;
                // A directional light shines along its forward axis, so sharing the camera's
                // rotation lights the faces the camera sees.
                light.transform.rotation = viewRotation;

                // Neutral grey-blue ambient colours, a planet radius of 200 and no underground
                // texture, so the icon does not depend on the lighting of whatever planet is
                // loaded when it is made.
                Shader.SetGlobalColor("_Global_AmbientColor0", new Color(0.62f, 0.66f, 0.7f));
                Shader.SetGlobalColor("_Global_AmbientColor1", new Color(0.45f, 0.5f, 0.55f));
                Shader.SetGlobalColor("_Global_AmbientColor2", new Color(0.30f, 0.34f, 0.38f));
                Shader.SetGlobalColor("_Global_Biomo_Color0", new Color(0.55f, 0.58f, 0.6f));
                Shader.SetGlobalColor("_Global_Biomo_Color1", new Color(0.42f, 0.46f, 0.48f));
                Shader.SetGlobalColor("_Global_Biomo_Color2", new Color(0.3f, 0.34f, 0.36f));
                Shader.SetGlobalFloat("_Global_Planet_Radius", 200f);
                Shader.SetGlobalFloat("_Global_Cut_Underground", 1f);
                Shader.SetGlobalTexture("_Global_UGI", null);

                // Temporary 256x256 ARGB32 target with a 24-bit depth buffer so the model's faces
                // sort correctly; it is released, not destroyed, in the finally block.
                target = RenderTexture.GetTemporary(256, 256, 24, RenderTextureFormat.ARGB32);
                camera.targetTexture = target;
                camera.Render();
                // ReadPixels copies from the active render target, so the target must be made
                // active after Render and before the read.
                RenderTexture.active = target;
                shot = new Texture2D(256, 256, TextureFormat.RGBA32, false);
                shot.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
                shot.Apply();
                // Unbinding both keeps later rendering from drawing into or reading from the
                // target that is about to be released.
                RenderTexture.active = null;
                camera.targetTexture = null;

                Color32[] pixels = shot.GetPixels32();
                // Counts pixels with alpha above 32 of 255; fewer than 256 of the 65,536 pixels,
                // under 0.4%, is treated as an empty render.
                int visible = 0;
                for (int i = 0; i < pixels.Length; i++)
                {
                    if (pixels[i].a > 32)
                    {
                        visible++;
                    }
                }

                if (visible < 256)
                {
                    LogWarning("Rendered icon was empty (" + visible + " pixels); using the fallback icon.");
                    return null;
                }

                // Box-filters the 256 pixel shot down to 80x80, each output pixel averaging a
                // block three or four source pixels wide.
                icon = DownscaleIcon(shot, 80);
                Sprite spriteIcon = Sprite.Create(icon, new Rect(0f, 0f, icon.width, icon.height), new Vector2(0.5f, 0.5f), 100f);
                spriteIcon.hideFlags = HideFlags.HideAndDontSave;
                LogInfo("Rendered the trash building icon (" + visible + " visible pixels, " + icon.width + "x" + icon.height + ").");
                // The sprite keeps icon alive; only shot is destroyed in the finally block.
                return spriteIcon;
            }
            catch (Exception exception)
            {
                // Any exception leaves GetIcon to try the donor icon, and the finally block still
                // restores the globals.
                LogWarning("Icon render failed: " + exception.Message);
                return null;
            }
            finally
            {
                // Restored before the temporary objects are destroyed; a global left at the icon
                // values would change how every material reading it draws afterwards.
                Shader.SetGlobalColor("_Global_AmbientColor0", savedAmbientColor0);
                Shader.SetGlobalColor("_Global_AmbientColor1", savedAmbientColor1);
                Shader.SetGlobalColor("_Global_AmbientColor2", savedAmbientColor2);
                Shader.SetGlobalColor("_Global_Biomo_Color0", savedBiomoColor0);
                Shader.SetGlobalColor("_Global_Biomo_Color1", savedBiomoColor1);
                Shader.SetGlobalColor("_Global_Biomo_Color2", savedBiomoColor2);
                Shader.SetGlobalFloat("_Global_Planet_Radius", savedPlanetRadius);
                Shader.SetGlobalFloat("_Global_Cut_Underground", savedCutUnderground);
                Shader.SetGlobalTexture("_Global_UGI", savedUgi);
                // Cleared again here in case an exception skipped the reset inside the try.
                RenderTexture.active = null;
                if (target != null)
                {
                    RenderTexture.ReleaseTemporary(target);
                }
                if (shot != null)
                {
                    UnityEngine.Object.DestroyImmediate(shot);
                }
                if (cameraObject != null)
                {
                    UnityEngine.Object.DestroyImmediate(cameraObject);
                }
                if (lightObject != null)
                {
                    UnityEngine.Object.DestroyImmediate(lightObject);
                }
                if (preview != null)
                {
                    UnityEngine.Object.DestroyImmediate(preview);
                }
            }
        }

        // Half size of the mesh's screen-space bounding box measured against the camera orientation.
        private static float ComputeProjectedHalfSize(Mesh mesh, Transform transform, Vector3 center, Quaternion viewRotation, float fallbackRadius)
        {
            // Used when no vertices can be read: 1.3 times the bounds radius, at least 0.1.
            float fallback = Mathf.Max(0.1f, fallbackRadius * 1.3f);
            if (mesh == null || transform == null)
            {
                return fallback;
            }

            Vector3[] vertices;
            try
            {
                // Any exception from reading the vertex data falls back to the radius-based size.
                vertices = mesh.vertices;
            }
            catch (Exception)
            {
                return fallback;
            }

            if (vertices == null || vertices.Length == 0)
            {
                return fallback;
            }

            // Rotating the offset from the centre by the inverse view rotation gives camera space,
            // where x is screen right and y is screen up; depth is ignored.
            Quaternion inverse = Quaternion.Inverse(viewRotation);
            // Start slightly above zero so even a degenerate mesh yields a positive size.
            float maxX = 0.01f;
            float maxY = 0.01f;
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 world = transform.TransformPoint(vertices[i]);
                Vector3 local = inverse * (world - center);
                float absX = Mathf.Abs(local.x);
                float absY = Mathf.Abs(local.y);
                if (absX > maxX)
                {
                    maxX = absX;
                }
                if (absY > maxY)
                {
                    maxY = absY;
                }
            }

            // Larger axis plus a 12% margin: maxX 1.2 and maxY 1.8 give 1.8*1.12 = 2.016. The
            // extents are measured from the world bounds centre, so the model is framed around
            // that point.
            float largest = Mathf.Max(maxX, maxY) * 1.12f;
            return Mathf.Max(0.1f, largest);
        }

        // Box-filter downscale so the displayed icon looks smoothed, matching the in-game model.
        private static Texture2D DownscaleIcon(Texture2D source, int size)
        {
            // Assumes a square source, using its width for rows and columns alike.
            int srcSize = source.width;
            Color32[] srcPixels = source.GetPixels32();
            Color32[] dstPixels = new Color32[size * size];
            for (int dy = 0; dy < size; dy++)
            {
                // Integer block edges: for 256 down to 80, output rows 0 to 4 take source rows
                // 0-2, 3-5, 6-8, 9-11 and 12-15, mixing three- and four-row blocks. The Max keeps
                // at least one source row when upscaling.
                int y0 = dy * srcSize / size;
                int y1 = Mathf.Max(y0 + 1, (dy + 1) * srcSize / size);
                for (int dx = 0; dx < size; dx++)
                {
                    int x0 = dx * srcSize / size;
                    int x1 = Mathf.Max(x0 + 1, (dx + 1) * srcSize / size);
                    int r = 0;
                    int g = 0;
                    int b = 0;
                    int a = 0;
                    int count = 0;
                    for (int sy = y0; sy < y1; sy++)
                    {
                        int row = sy * srcSize;
                        for (int sx = x0; sx < x1; sx++)
                        {
                            Color32 p = srcPixels[row + sx];
                            r += p.r;
                            g += p.g;
                            b += p.b;
                            a += p.a;
                            count++;
                        }
                    }
                    // Plain average of all four channels, with colour not weighted by alpha; count
                    // is at least 1, so there is no division by zero.
                    dstPixels[dy * size + dx] = new Color32((byte)(r / count), (byte)(g / count), (byte)(b / count), (byte)(a / count));
                }
            }

            Texture2D icon = new Texture2D(size, size, TextureFormat.RGBA32, false);
            icon.name = "DSPTrashCan_Icon";
            icon.wrapMode = TextureWrapMode.Clamp;
            icon.filterMode = FilterMode.Bilinear;
            icon.hideFlags = HideFlags.HideAndDontSave;
            icon.SetPixels32(dstPixels);
            // Apply uploads the pixels to the GPU; without it the sprite would show the blank
            // texture.
            icon.Apply();
            return icon;
        }

        private static bool TryGetBounds(GameObject root, out Bounds bounds)
        {
            // Includes renderers on inactive children.
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            bool found = false;
            // With no renderer, the out value stays a zero-size box at the root and the method
            // returns false.
            bounds = new Bounds(root.transform.position, Vector3.zero);
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }
                if (!found)
                {
                    // The first renderer seeds the box instead of the zero-size default, so the
                    // root position is not pulled into the bounds.
                    bounds = renderer.bounds;
                    found = true;
                }
                else
                {
                    bounds.Encapsulate(renderer.bounds);
                }
            }

            // A box whose size vector is shorter than 0.01 counts as missing.
            return found && bounds.size.sqrMagnitude > 0.0001f;
        }

        // Icon of the donor item selected for the trash model.
        private static Sprite GetVanillaIcon()
        {
            if (cachedVanillaIcon != null)
            {
                return cachedVanillaIcon;
            }

            try
            {
                // Donor id recorded by BuildPrefab, or item 2206 when no donor has been recorded.
                int iconSource = donorItemId > 0 ? donorItemId : 2206;
                // The item database may not be loaded yet; then, and when the item is missing,
                // null is returned without caching, so later calls try again.
                ItemProto item = LDB.items != null ? LDB.items.Select(iconSource) : null;
                if (item == null)
                {
                    return null;
                }
                if (item.iconSprite != null)
                {
                    // Prefers the already loaded sprite and falls back to loading the item's
                    // IconPath from Resources.
                    cachedVanillaIcon = item.iconSprite;
                }
                else if (!string.IsNullOrEmpty(item.IconPath))
                {
                    cachedVanillaIcon = Resources.Load<Sprite>(item.IconPath);
                }

                if (cachedVanillaIcon != null)
                {
                    LogInfo("Using the donor item icon (" + item.ID + ").");
                }
                else
                {
                    // A null result is not cached either, so the next call repeats the lookup.
                    LogWarning("The donor item icon was not loaded; using the bundled icon.");
                }
            }
            catch (Exception exception)
            {
                LogWarning("Donor icon load failed: " + exception.Message);
            }

            return cachedVanillaIcon;
        }

        // Last-resort icon: a drawn trash-can glyph on the DSP panel color.
        private static Sprite CreateFallbackIcon()
        {
            // Pixels go into a row-major array at index y*64+x, where row 0 is the bottom of the
            // texture, so larger y values draw higher.
            const int size = 64;
            Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color panel = new Color(0.07f, 0.15f, 0.21f, 1f);
            Color rim = new Color(0.16f, 0.36f, 0.25f, 1f);
            Color mark = new Color(0.72f, 0.78f, 0.8f, 1f);
            Color[] pixels = new Color[size * size];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = panel;
            }
            // Filled square body with a lid bar, a handle and three slots.
            for (int y = 18; y < 46; y++)
            {
                for (int x = 18; x < 46; x++)
                {
                    pixels[y * size + x] = rim;
                }
            }
            // Lid bar 36 pixels wide and 6 tall, directly above the 28x28 body that covers rows
            // and columns 18 to 45.
            for (int y = 46; y < 52; y++)
            {
                for (int x = 14; x < 50; x++)
                {
                    pixels[y * size + x] = mark;
                }
            }
            // Handle 12 by 5 pixels, centred on top of the lid.
            for (int y = 52; y < 57; y++)
            {
                for (int x = 26; x < 38; x++)
                {
                    pixels[y * size + x] = mark;
                }
            }
            // Slots are repainted in the panel colour: three 3-pixel-wide columns starting at x
            // 24, 31 and 38, across rows 24 to 41.
            for (int y = 24; y < 42; y++)
            {
                for (int x = 24; x < 27; x++)
                {
                    pixels[y * size + x] = panel;
                }
                for (int x = 31; x < 34; x++)
                {
                    pixels[y * size + x] = panel;
                }
                for (int x = 38; x < 41; x++)
                {
                    pixels[y * size + x] = panel;
                }
            }
            // SetPixels and Apply upload the image; the wrap and filter settings after it need no
            // second upload.
            texture.SetPixels(pixels);
            texture.Apply();
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.HideAndDontSave;
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f);
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }

        internal static GameObject GetOrCreatePrefab()
        {
            if (cachedPrefab != null)
            {
                return cachedPrefab;
            }

            // After one failure the build is never retried, so every later prefab load yields
            // null.
            if (failed)
            {
                return null;
            }

            try
            {
                // BuildPrefab returns an active clone or null; an exception is caught below and
                // sets the same latch.
                cachedPrefab = BuildPrefab();
                if (cachedPrefab == null)
                {
                    failed = true;
                    LogError("Trash building prefab construction failed.");
                }
                else
                {
                    cachedPrefab.name = "DSPTrashCan_Prefab";
                    cachedPrefab.hideFlags = HideFlags.HideAndDontSave;
                    cachedPrefab.transform.position = Vector3.zero;
                    // The template stays active; HideTemplate moves it out of sight rather than
                    // disabling it.
                    cachedPrefab.SetActive(true);
                }
            }
            catch (Exception exception)
            {
                failed = true;
                // The whole exception, including its stack trace, is logged.
                LogError("Trash building prefab construction crashed: " + exception);
            }

            return cachedPrefab;
        }

        private static GameObject BuildPrefab()
        {
            // Smallest vanilla storage building; without one there is nothing to copy slots, grid
            // or build conditions from.
            ItemProto storageSource = FindStorageSource();
            if (storageSource == null || storageSource.prefabDesc == null || storageSource.prefabDesc.prefab == null)
            {
                LogError("No vanilla storage prefab is available.");
                return null;
            }

            // Instantiate copies the whole object tree, so the edits below never touch the game's
            // own prefab; the clone is kept inactive while it is being modified.
            GameObject target = UnityEngine.Object.Instantiate(storageSource.prefabDesc.prefab);
            target.hideFlags = HideFlags.HideAndDontSave;
            target.SetActive(false);
            LogInfo("Using storage source item " + storageSource.ID + " (sorterSlots=" + (storageSource.prefabDesc.slotPoses != null ? storageSource.prefabDesc.slotPoses.Length : 0) + ").");

            // Each prefab path below ends with an active object named DSPTrashCan_Prefab at the
            // origin, or with null when no storage source exists.
            ItemProto donor = FindDonor();
            if (donor != null && donor.prefabDesc != null && donor.prefabDesc.prefab != null)
            {
                GameObject visual = UnityEngine.Object.Instantiate(donor.prefabDesc.prefab);
                visual.hideFlags = HideFlags.HideAndDontSave;
                visual.SetActive(false);
                donorItemId = donor.ID;
                LogInfo("Using visual donor item " + donor.ID + " (size=" + donor.prefabDesc.selectSize + ").");

                RemoveFunctionalDescriptors(visual);
                // Passing no port source lets the donor keep its own belt ports if it has any,
                // while sorter slots come from the storage clone when that has a SlotConfig.
                CopySlotConfig(target, null, visual);
                // Both the donor path and the storage path end up with a 10 column by 2 row grid.
                SetStorageSize(visual, 10, 2);
                CopyBuildCondition(target, visual);
                TintPrefab(visual);

                // Validation: after the copy, the donor must have sorter insert poses and
                // something to draw.
                SlotConfig trashSlot = visual.GetComponentInChildren<SlotConfig>(true);
                bool hasSorterSlots = trashSlot != null && trashSlot.insertPoses != null && trashSlot.insertPoses.Length > 0;
                bool hasVisual = visual.GetComponentInChildren<Renderer>(true) != null || visual.GetComponentInChildren<LODModelDesc>(true) != null;
                if (hasSorterSlots && hasVisual)
                {
                    visual.name = "DSPTrashCan_Prefab";
                    visual.transform.position = Vector3.zero;
                    visual.SetActive(true);
                    // The storage clone is no longer needed once the donor passes; the poses taken
                    // from it were cloned under visual, so destroying it leaves them intact.
                    UnityEngine.Object.DestroyImmediate(target);
                    LogInfo("Built trash building from donor item " + donor.ID + ".");
                    return visual;
                }

                LogWarning("Donor prefab validation failed (sorterSlots=" + hasSorterSlots + ", visual=" + hasVisual + "); using the storage model instead.");
                // The rejected donor is discarded and the storage model is used instead.
                UnityEngine.Object.DestroyImmediate(visual);
            }

            // The storage path keeps the storage building's own slot config and build condition,
            // adding only the grid size and new materials.
            SetStorageSize(target, 10, 2);
            TintPrefab(target);
            target.name = "DSPTrashCan_Prefab";
            target.transform.position = Vector3.zero;
            target.SetActive(true);
            LogInfo("Built trash building from the vanilla storage model.");
            return target;
        }

        internal static int PreferredBuildCategory()
        {
            // Treats the hundreds of the storage item's BuildIndex as the category, so 506 gives
            // 5; with no storage source or a zero index, category 1 is returned.
            ItemProto storage = FindStorageSource();
            if (storage != null && storage.BuildIndex > 0)
            {
                return storage.BuildIndex / 100;
            }
            return 1;
        }

        // Reshapes every runtime mesh of the placed model into a tapered can and remembers the
        // mesh and materials used for the icon preview.
        internal static void ReshapeModel(PrefabDesc desc)
        {
            if (desc == null)
            {
                return;
            }

            // Copy before transforming, so the donor building's shared meshes stay untouched.
            Dictionary<Mesh, Mesh> meshCopies = new Dictionary<Mesh, Mesh>();
            // One dictionary for all three arrays means a mesh listed in several of them is copied
            // and tapered once, and every slot then points at the same copy.
            if (desc.mesh != null)
            {
                desc.mesh = GetReshapedMesh(desc.mesh, meshCopies);
            }
            if (desc.meshes != null)
            {
                for (int i = 0; i < desc.meshes.Length; i++)
                {
                    desc.meshes[i] = GetReshapedMesh(desc.meshes[i], meshCopies);
                }
            }
            if (desc.lodMeshes != null)
            {
                for (int i = 0; i < desc.lodMeshes.Length; i++)
                {
                    desc.lodMeshes[i] = GetReshapedMesh(desc.lodMeshes[i], meshCopies);
                }
            }

            // Prefers the first detail level and its materials for the icon; otherwise the single
            // mesh and material set are used, and if those are null TryRenderIcon returns null.
            if (desc.lodCount > 0 && desc.lodMeshes != null && desc.lodMeshes.Length > 0 &&
                desc.lodMeshes[0] != null && desc.lodMaterials != null && desc.lodMaterials.Length > 0 &&
                desc.lodMaterials[0] != null)
            {
                previewMesh = desc.lodMeshes[0];
                previewMaterials = desc.lodMaterials[0];
            }
            else
            {
                previewMesh = desc.mesh;
                previewMaterials = desc.materials;
            }

            LogInfo("Reshaped runtime model: lodCount=" + desc.lodCount +
                    " lodMeshes=" + (desc.lodMeshes != null ? desc.lodMeshes.Length : 0) +
                    " lodVertas=" + (desc.lodVertas != null) +
                    " materials=" + (previewMaterials != null ? previewMaterials.Length : 0));
        }

        private static Mesh GetReshapedMesh(Mesh source, Dictionary<Mesh, Mesh> copies)
        {
            if (source == null)
            {
                return null;
            }

            Mesh reshaped;
            // A repeated source gets the copy made earlier in this call, never a second copy or a
            // second taper.
            if (copies.TryGetValue(source, out reshaped))
            {
                return reshaped;
            }

            // Instantiate gives an independent mesh copy, so the source mesh keeps its original
            // shape.
            reshaped = UnityEngine.Object.Instantiate(source);
            reshaped.name = source.name + "_Trash";
            reshaped.hideFlags = HideFlags.HideAndDontSave;

            Vector3[] verts = reshaped.vertices;
            // The source bounds describe the copy before editing, since the copy's vertices are
            // still identical.
            Bounds bounds = source.bounds;
            float minY = bounds.min.y;
            // Height floored at 0.01 so a flat mesh does not divide by zero.
            float height = Mathf.Max(0.01f, bounds.size.y);
            // With minY 0 and height 2, a vertex at y 1 gets t 0.5 and scale 0.95 and moves to y
            // 0.9, while one at y 2 gets scale 0.78 and moves to y 1.8. Scaling is about the
            // mesh's own x=0, z=0 axis, not the bounds centre.
            for (int i = 0; i < verts.Length; i++)
            {
                // 0 at the bottom of the mesh, 1 at the top.
                float t = Mathf.Clamp01((verts[i].y - minY) / height);

                // Taper from 112% of the width at the bottom to 78% at the top.
                float scale = Mathf.Lerp(1.12f, 0.78f, t);
                verts[i].x *= scale;
                verts[i].z *= scale;

                // Squash the height to 90% while keeping the bottom in place.
                verts[i].y = minY + (verts[i].y - minY) * 0.90f;
            }

            reshaped.vertices = verts;
            Color[] colors = reshaped.colors;
            // Mesh.colors is empty for a mesh without vertex colours, so the tint is skipped in
            // that case.
            if (colors != null && colors.Length == verts.Length)
            {
                // Slightly warm the vertex colours and let the trash texture provide contrast.
                Color warmTint = new Color(1.00f, 0.97f, 0.95f, 1f);
                for (int i = 0; i < colors.Length; i++)
                {
                    colors[i] = new Color(colors[i].r * warmTint.r,
                                          colors[i].g * warmTint.g,
                                          colors[i].b * warmTint.b,
                                          colors[i].a);
                }
                reshaped.colors = colors;
            }
            // Bounds must be recomputed after moving the vertices, or culling and later bounds
            // checks would still use the untapered shape.
            reshaped.RecalculateBounds();
            copies[source] = reshaped;
            return reshaped;
        }

        /// <summary>
        /// Returns the first non-null shared material in hierarchy order, inactive renderers
        /// included, or null when there is none.
        /// </summary>
        private static Material FindBaseMaterial(GameObject root)
        {
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                if (materials == null)
                {
                    continue;
                }

                for (int i = 0; i < materials.Length; i++)
                {
                    if (materials[i] != null)
                    {
                        return materials[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Replaces a model's visuals with a can made of Unity primitives and bakes them into
        /// previewMesh; returns false, with nothing changed, only when no base material is given.
        /// </summary>
        private static bool BuildCustomVisuals(GameObject root, Material baseMaterial)
        {
            if (baseMaterial == null)
            {
                return false;
            }

            // The existing renderers, filters and LOD descriptors are destroyed before the
            // primitives are added, so the original model no longer draws.
            foreach (MeshRenderer renderer in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                UnityEngine.Object.DestroyImmediate(renderer);
            }
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                UnityEngine.Object.DestroyImmediate(filter);
            }
            foreach (LODModelDesc lod in root.GetComponentsInChildren<LODModelDesc>(true))
            {
                UnityEngine.Object.DestroyImmediate(lod);
            }

            // All four materials copy the base material's shader; metallic values of 0.30, 0.75
            // and 0.20 set the painted body, metal trim and dark parts apart.
            Material body = CreateTintedMaterial(baseMaterial, "TrashBody", new Color(0.11f, 0.24f, 0.17f), 0.30f);
            Material metal = CreateTintedMaterial(baseMaterial, "TrashMetal", new Color(0.44f, 0.49f, 0.51f), 0.75f);
            Material dark = CreateTintedMaterial(baseMaterial, "TrashDark", new Color(0.05f, 0.06f, 0.07f), 0.20f);
            Material glow = CreateGlowMaterial(baseMaterial, "TrashGlow", new Color(0.22f, 0.95f, 0.42f));

            GameObject visual = new GameObject("TrashCanVisual");
            visual.hideFlags = HideFlags.HideAndDontSave;
            visual.transform.SetParent(root.transform, false);

            // Low base plate.
            AddCylinder(visual.transform, "Base", new Vector3(0f, 0.10f, 0f), new Vector3(2.0f, 0.10f, 2.0f), dark);

            // Body, rim, lid and handle.
            AddCylinder(visual.transform, "Body", new Vector3(0f, 1.14f, 0f), new Vector3(1.84f, 0.95f, 1.84f), body);
            // Unity's cylinder is 2 units tall with a diameter of 1, so the body (y scale 0.95 at
            // height 1.14) spans 0.19 to 2.09 with radius 0.92, and the rim spans 2.06 to 2.18.
            AddCylinder(visual.transform, "Rim", new Vector3(0f, 2.12f, 0f), new Vector3(2.0f, 0.06f, 2.0f), metal);
            AddCylinder(visual.transform, "Lid", new Vector3(0f, 2.24f, 0f), new Vector3(2.04f, 0.05f, 2.04f), metal);
            // Cubes are 1 unit on a side, so the handle spans 2.28 to 2.38 and rests on the lid
            // top at 2.29.
            AddCube(visual.transform, "Handle", new Vector3(0f, 2.33f, 0f), new Vector3(0.52f, 0.10f, 0.18f), metal);

            // Glowing ring, a dark inlet and an indicator on the front.
            AddCylinder(visual.transform, "GlowRing", new Vector3(0f, 2.03f, 0f), new Vector3(1.92f, 0.018f, 1.92f), glow);
            // The inlet at z 0.925 is centred just past the body's 0.92 radius, and the indicator
            // at 0.952 sits in front of it, so both show on the +z face.
            AddCube(visual.transform, "Inlet", new Vector3(0f, 1.26f, 0.925f), new Vector3(0.62f, 0.5f, 0.05f), dark);
            AddCube(visual.transform, "Indicator", new Vector3(0f, 1.57f, 0.952f), new Vector3(0.20f, 0.06f, 0.020f), glow);

            // Four small feet.
            AddCube(visual.transform, "Foot1", new Vector3(0.72f, 0.06f, 0.72f), new Vector3(0.20f, 0.12f, 0.20f), dark);
            // Each foot is 0.12 tall and centred at 0.06, so it stands on y 0, at plus or minus
            // 0.72 in x and z.
            AddCube(visual.transform, "Foot2", new Vector3(-0.72f, 0.06f, 0.72f), new Vector3(0.20f, 0.12f, 0.20f), dark);
            AddCube(visual.transform, "Foot3", new Vector3(0.72f, 0.06f, -0.72f), new Vector3(0.20f, 0.12f, 0.20f), dark);
            AddCube(visual.transform, "Foot4", new Vector3(-0.72f, 0.06f, -0.72f), new Vector3(0.20f, 0.12f, 0.20f), dark);

            // Selection box reset to fit the new shape: 2.3 wide and 2.6 tall, centred at 1.2,
            // spanning about -0.1 to 2.5 and covering the handle top at 2.38.
            SlotConfig slot = root.GetComponentInChildren<SlotConfig>(true);
            if (slot != null)
            {
                slot.selectCenter = new Vector3(0f, 1.2f, 0f);
                slot.selectSize = new Vector3(2.3f, 2.6f, 2.3f);
                slot.selectAlpha = 0.5f;
            }

            // Baked in the space of the visual object, which sits at the root's origin with no
            // rotation, so the combined mesh shares the root's local frame.
            previewMesh = BuildCombinedMesh(visual.transform, out previewMaterials);
            return true;
        }

        // Replace the visual LOD with the preview mesh as the single model level.
        internal static void ApplyPreviewMesh(PrefabDesc desc)
        {
            // Does nothing until a preview mesh with at least one material exists.
            if (desc == null || previewMesh == null || previewMaterials == null || previewMaterials.Length == 0)
            {
                return;
            }

            // Every mesh slot, detail level and material list now points at the one preview mesh
            // and its material array; blueprint drawing uses the same materials.
            desc.mesh = previewMesh;
            desc.meshes = new Mesh[] { previewMesh };
            desc.materials = previewMaterials;
            desc.lodCount = 1;
            desc.lodMeshes = new Mesh[] { previewMesh };
            desc.lodMaterials = new Material[][] { previewMaterials };
            desc.lodBlueprintMaterials = new Material[][] { previewMaterials };
            // A single level with a very large switch distance, so that level is used at every
            // viewing distance.
            desc.lodDistances = new float[] { 100000f };
            // One false flag per material, so no submesh is skipped.
            desc.lodSubmeshIgnores = new bool[][] { new bool[previewMaterials.Length] };

            // Also publish the descriptor in the global model table.
            try
            {
                // Replaces the entry at the descriptor's model index only when that index is
                // inside the table.
                PrefabDesc[] models = PlanetFactory.PrefabDescByModelIndex;
                int modelIndex = desc.modelIndex;
                if (models != null && modelIndex >= 0 && modelIndex < models.Length)
                {
                    models[modelIndex] = desc;
                }
            }
            catch (Exception)
            {
                // The descriptor itself is already updated above; do not abort building registration.
            }

            if (Plugin.Log != null)
            {
                Plugin.Log.LogInfo("Runtime model published: lodCount=" + desc.lodCount + " lodMeshes=" + desc.lodMeshes.Length + " subMeshes=" + previewMesh.subMeshCount + " materials=" + previewMaterials.Length);
            }
        }

        // Bake every primitive under `visual` into one mesh with its own submesh per unique
        // material, measured in the space of the visual root.
        private static Mesh BuildCombinedMesh(Transform visual, out Material[] materials)
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector3> normals = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<Material> submaterials = new List<Material>();
            List<List<int>> submeshIndices = new List<List<int>>();

            // Maps world space into the visual root's local space; combined with each part's
            // local-to-world matrix, it carries part vertices into root space.
            Matrix4x4 toRoot = visual.worldToLocalMatrix;
            MeshFilter[] filters = visual.GetComponentsInChildren<MeshFilter>(true);
            for (int f = 0; f < filters.Length; f++)
            {
                Mesh source = filters[f].sharedMesh;
                if (source == null)
                {
                    continue;
                }

                Renderer renderer = filters[f].GetComponent<Renderer>();
                Material material = renderer != null ? renderer.sharedMaterial : null;
                // Parts are grouped by material reference; a part without a renderer is grouped
                // under null, which still gets its own submesh.
                int submesh = submaterials.IndexOf(material);
                if (submesh < 0)
                {
                    submesh = submaterials.Count;
                    submaterials.Add(material);
                    submeshIndices.Add(new List<int>());
                }

                Matrix4x4 meshToRoot = toRoot * filters[f].transform.localToWorldMatrix;
                // Shifts this part's triangle indices past the vertices already added; if the
                // first part has 24 vertices, the second part's index 0 becomes 24.
                int offset = vertices.Count;

                Vector3[] srcVertices = source.vertices;
                for (int i = 0; i < srcVertices.Length; i++)
                {
                    // MultiplyPoint3x4 applies rotation, scale and translation.
                    vertices.Add(meshToRoot.MultiplyPoint3x4(srcVertices[i]));
                }

                Vector3[] srcNormals = source.normals;
                if (srcNormals != null && srcNormals.Length == srcVertices.Length)
                {
                    for (int i = 0; i < srcNormals.Length; i++)
                    {
                        // Directions skip translation and are renormalised after the matrix's
                        // scale.
                        normals.Add(meshToRoot.MultiplyVector(srcNormals[i]).normalized);
                    }
                }
                else
                {
                    // Parts without matching normals get upward normals, so the normal list stays
                    // as long as the vertex list.
                    for (int i = 0; i < srcVertices.Length; i++)
                    {
                        normals.Add(Vector3.up);
                    }
                }

                Vector2[] srcUv = source.uv;
                for (int i = 0; i < srcVertices.Length; i++)
                {
                    // Missing UVs are padded with zero for the same reason.
                    uvs.Add(srcUv != null && i < srcUv.Length ? srcUv[i] : Vector2.zero);
                }

                List<int> target = submeshIndices[submesh];
                // triangles covers every submesh of the part, and all of them go into this
                // material's submesh.
                int[] triangles = source.triangles;
                for (int i = 0; i < triangles.Length; i++)
                {
                    target.Add(triangles[i] + offset);
                }
            }

            Mesh combined = new Mesh();
            combined.name = "DSPTrashCan_Model";
            combined.hideFlags = HideFlags.HideAndDontSave;
            combined.SetVertices(vertices);
            combined.SetNormals(normals);
            combined.SetUVs(0, uvs);
            // subMeshCount must be set before SetTriangles can fill each submesh index.
            combined.subMeshCount = submeshIndices.Count;
            for (int s = 0; s < submeshIndices.Count; s++)
            {
                combined.SetTriangles(submeshIndices[s], s);
            }
            combined.RecalculateBounds();

            // Material order matches submesh index, as the renderer expects.
            materials = submaterials.ToArray();
            return combined;
        }

        /// <summary>
        /// Creates a primitive under parent with the given local position and scale, removes its
        /// collider so the part has no physics shape, and assigns the shared material.
        /// </summary>
        private static void AddCylinder(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
        {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            part.name = name;
            part.hideFlags = HideFlags.HideAndDontSave;
            // Passing false keeps the position and scale below relative to parent.
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;

            Collider collider = part.GetComponent<Collider>();
            if (collider != null)
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            Renderer renderer = part.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = material;
            }
        }

        /// <summary>
        /// Same steps as AddCylinder, using Unity's 1-unit cube.
        /// </summary>
        private static void AddCube(Transform parent, string name, Vector3 position, Vector3 scale, Material material)
        {
            GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
            part.name = name;
            part.hideFlags = HideFlags.HideAndDontSave;
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.transform.localScale = scale;

            Collider collider = part.GetComponent<Collider>();
            if (collider != null)
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            Renderer renderer = part.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderer.sharedMaterial = material;
            }
        }

        /// <summary>
        /// Copies the source's shader and property values, then sets colour, metallic and gloss
        /// only on properties the shader declares, leaving the other properties as they were.
        /// </summary>
        private static Material CreateTintedMaterial(Material source, string name, Color color, float metallic)
        {
            Material material = new Material(source);
            material.name = name;
            material.hideFlags = HideFlags.HideAndDontSave;
            if (material.HasProperty("_Color"))
            {
                material.color = color;
            }
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", color);
            }
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", color);
            }
            if (material.HasProperty("_Metallic"))
            {
                material.SetFloat("_Metallic", metallic);
            }
            if (material.HasProperty("_Glossiness"))
            {
                material.SetFloat("_Glossiness", 0.50f);
            }
            if (material.HasProperty("_GlossyReflections"))
            {
                material.SetFloat("_GlossyReflections", 0.50f);
            }
            return material;
        }

        /// <summary>
        /// Emission is 1.6 times the colour, pushing channels above 1: (0.22, 0.95, 0.42) becomes
        /// about (0.35, 1.52, 0.67). Standard-style shaders draw emission only with the _EMISSION
        /// keyword enabled.
        /// </summary>
        private static Material CreateGlowMaterial(Material source, string name, Color color)
        {
            Material material = CreateTintedMaterial(source, name, color, 0f);
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmissionColor", color * 1.6f);
            }
            if (material.HasProperty("_Emission"))
            {
                material.SetFloat("_Emission", 1f);
            }
            return material;
        }

        private static ItemProto FindStorageSource()
        {
            // Smallest vanilla storage building with a valid storage grid.
            ItemProto best = null;
            // Scans every item except the mod's own; a strictly smaller column*row count wins, so
            // a 10x3 grid (30) replaces a 10x6 one (60) and ties keep the earlier item. LDB.items
            // must already be loaded.
            for (int i = 0; i < LDB.items.dataArray.Length; i++)
            {
                ItemProto item = LDB.items.dataArray[i];
                if (item == null || item.ID == Plugin.ItemId)
                {
                    continue;
                }

                PrefabDesc desc = item.prefabDesc;
                // Must be plain storage with a real grid; tanks, stations, dispensers and battle
                // bases are excluded even when they are flagged as storage.
                if (desc == null || desc.prefab == null || !desc.isStorage || desc.isTank || desc.isStation ||
                    desc.isDispenser || desc.isBattleBase || desc.storageCol <= 0 || desc.storageRow <= 0)
                {
                    continue;
                }

                if (best == null || desc.storageCol * desc.storageRow < best.prefabDesc.storageCol * best.prefabDesc.storageRow)
                {
                    best = item;
                }
            }
            return best;
        }

        private static ItemProto FindDonor()
        {
            // Prefer an accumulator, then a spraycoster, then the smallest piler.
            ItemProto best = null;
            // Lowest score wins; starting at float.MaxValue lets the first candidate that passes
            // take the lead.
            float bestGround = float.MaxValue;
            for (int i = 0; i < LDB.items.dataArray.Length; i++)
            {
                ItemProto item = LDB.items.dataArray[i];
                if (item == null || item.ID == Plugin.ItemId)
                {
                    continue;
                }

                PrefabDesc desc = item.prefabDesc;
                // Storage-like and production buildings are rejected even if they carry one of the
                // flags checked below.
                if (desc == null || desc.prefab == null || desc.isStorage || desc.isTank || desc.isStation ||
                    desc.isBattleBase || desc.isAssembler || desc.isLab)
                {
                    continue;
                }

                if (!(desc.isAccumulator || desc.isSpraycoster || desc.isPiler))
                {
                    continue;
                }

                // Logs every candidate that passes the type checks, including ones the size filter
                // then drops.
                LogInfo("Donor candidate: id=" + item.ID + " acc=" + desc.isAccumulator + " spray=" + desc.isSpraycoster + " piler=" + desc.isPiler + " size=" + desc.selectSize + " beltPorts=" + (desc.portPoses != null ? desc.portPoses.Length : 0));

                // Footprints over 2.5 in x or z are skipped.
                if (desc.selectSize.x > 2.5f || desc.selectSize.z > 2.5f)
                {
                    continue;
                }

                // Score is the footprint area, minus 100 for accumulators and minus 50 for
                // spraycosters. With area between 0.01 and 6.25, any accumulator (at most -93.75)
                // beats any spraycoster (at most -43.75), which beats any piler; a 2x2 spraycoster
                // scores -46 and a 1x1 piler scores 1.
                float ground = Mathf.Max(0.1f, desc.selectSize.x) * Mathf.Max(0.1f, desc.selectSize.z);
                if (desc.isAccumulator)
                {
                    // Because of the else-if, a building flagged as both gets only the accumulator
                    // bonus.
                    ground -= 100f;
                }
                else if (desc.isSpraycoster)
                {
                    ground -= 50f;
                }
                if (ground < bestGround)
                {
                    bestGround = ground;
                    best = item;
                }
            }

            // The fixed items skip the size and kind checks; TryItemDonor rejects only missing
            // prefabs and storage, tank or station buildings.
            if (best == null)
            {
                // Fall back to fixed vanilla items.
                best = TryItemDonor(2206);
                if (best == null)
                {
                    best = TryItemDonor(2040);
                }
            }

            if (best != null)
            {
                LogInfo("Selected visual donor item " + best.ID + ".");
            }
            else
            {
                LogWarning("No visual donor item was found.");
            }
            return best;
        }

        /// <summary>
        /// Returns the item only if it has a prefab and is not a storage, tank or station;
        /// otherwise returns null.
        /// </summary>
        private static ItemProto TryItemDonor(int itemId)
        {
            ItemProto item = LDB.items.Select(itemId);
            if (item == null || item.prefabDesc == null || item.prefabDesc.prefab == null)
            {
                return null;
            }

            if (item.prefabDesc.isStorage || item.prefabDesc.isTank || item.prefabDesc.isStation)
            {
                return null;
            }

            return item;
        }

        /// <summary>
        /// Tries two fixed items first, then scans all items: the first valid port source is kept
        /// as a fallback, but the first splitter, piler or spraycoster replaces it and ends the
        /// scan.
        /// </summary>
        private static ItemProto FindPortSource()
        {
            ItemProto splitter = TryPortSource(2020);
            if (splitter != null)
            {
                LogInfo("Using vanilla splitter as belt-port source.");
                return splitter;
            }

            ItemProto piler = TryPortSource(2040);
            if (piler != null)
            {
                LogInfo("Using vanilla piler as belt-port source.");
                return piler;
            }

            ItemProto fallback = null;
            for (int i = 0; i < LDB.items.dataArray.Length; i++)
            {
                ItemProto item = LDB.items.dataArray[i];
                if (item == null || item.ID == Plugin.ItemId || !IsPortSource(item))
                {
                    continue;
                }

                if (fallback == null)
                {
                    fallback = item;
                }
                if (item.prefabDesc.isSplitter || item.prefabDesc.isPiler || item.prefabDesc.isSpraycoster)
                {
                    fallback = item;
                    break;
                }
            }

            if (fallback != null)
            {
                LogInfo("Using fallback belt-port source item " + fallback.ID + " (" + fallback.Name + ").");
            }
            return fallback;
        }

        private static ItemProto TryPortSource(int itemId)
        {
            ItemProto item = LDB.items.Select(itemId);
            if (!IsPortSource(item))
            {
                return null;
            }
            return item;
        }

        /// <summary>
        /// Accepts only buildable entities with a prefab, at least one belt port, no storage, tank,
        /// station, battle base, assembler or lab role, and a footprint of at most 3.5 in x and z.
        /// </summary>
        private static bool IsPortSource(ItemProto item)
        {
            if (item == null || !item.CanBuild || !item.IsEntity)
            {
                return false;
            }

            PrefabDesc desc = item.prefabDesc;
            if (desc == null || desc.prefab == null)
            {
                return false;
            }

            // Require real belt ports and reject large or storage-like buildings.
            if (desc.portPoses == null || desc.portPoses.Length == 0)
            {
                return false;
            }
            if (desc.isStorage || desc.isTank || desc.isStation || desc.isBattleBase || desc.isAssembler || desc.isLab)
            {
                return false;
            }
            if (desc.selectSize.x > 3.5f || desc.selectSize.z > 3.5f)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// True when the slot config has at least one belt port or one sorter insert pose; false
        /// when the config is missing.
        /// </summary>
        private static bool HasConnectionPoses(SlotConfig slot)
        {
            if (slot == null)
            {
                return false;
            }
            bool belt = slot.slotPoses != null && slot.slotPoses.Length > 0;
            bool sorter = slot.insertPoses != null && slot.insertPoses.Length > 0;
            return belt || sorter;
        }

        /// <summary>
        /// Replaces only the target's belt ports, with copies of the source's ports placed relative
        /// to the source root, and leaves sorter slots unchanged; null source ports clear the
        /// target's belt ports.
        /// </summary>
        private static void ApplyBeltPorts(GameObject target, GameObject portSource)
        {
            SlotConfig dst = target.GetComponentInChildren<SlotConfig>(true);
            SlotConfig src = portSource.GetComponentInChildren<SlotConfig>(true);
            if (dst == null || src == null)
            {
                return;
            }

            dst.slotPoses = ClonePoses(src.slotPoses, portSource.transform, target.transform);
        }

        // Remove the functional descriptors that belong to the donor.
        private static void RemoveFunctionalDescriptors(GameObject root)
        {
            // Any behaviour whose type name ends in "Desc" (case-sensitive) is destroyed at once
            // unless it is one of the four kept below; other behaviours stay. DestroyImmediate
            // makes the removed descriptors gone before the later slot and storage steps look up
            // components.
            foreach (MonoBehaviour behavior in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behavior == null)
                {
                    continue;
                }

                // Short type name, without namespace.
                string typeName = behavior.GetType().Name;
                if (!typeName.EndsWith("Desc", StringComparison.Ordinal))
                {
                    continue;
                }

                // Keep the model, storage, audio and animation descriptors; drop every other one.
                if (typeName == "LODModelDesc" || typeName == "StorageDesc" || typeName == "AudioDesc" || typeName == "AnimDesc")
                {
                    continue;
                }

                UnityEngine.Object.DestroyImmediate(behavior);
            }
        }

        /// <summary>
        /// Gives the target's SlotConfig the storage source's settings, then rebuilds the pose
        /// arrays from transforms under target. Belt ports come from the port source if one is
        /// given, else the target's own ports, else the storage's; sorter slots come from the
        /// storage, else from the port source.
        /// </summary>
        private static void CopySlotConfig(GameObject storageSource, GameObject portSource, GameObject target)
        {
            SlotConfig storageSlot = storageSource.GetComponentInChildren<SlotConfig>(true);
            SlotConfig slot = target.GetComponentInChildren<SlotConfig>(true);
            // Adding one when missing means slot is non-null from here on.
            if (slot == null)
            {
                slot = target.AddComponent<SlotConfig>();
            }

            // The target's own selection box and belt ports are read before CopyFields overwrites
            // them with the storage's values.
            Transform[] donorPoses = null;
            Vector3 selectCenter = slot != null ? slot.selectCenter : Vector3.zero;
            Vector3 selectSize = slot != null ? slot.selectSize : Vector3.one;
            float selectAlpha = slot != null ? slot.selectAlpha : 0.5f;
            // The target's own ports are kept only when there is no port source and the array is
            // non-empty.
            if (portSource == null && slot != null && slot.slotPoses != null && slot.slotPoses.Length > 0)
            {
                donorPoses = slot.slotPoses;
            }

            if (storageSlot != null)
            {
                // CopyFields copies the pose arrays by reference, still pointing at transforms
                // under the storage clone; the branches below replace them with clones parented to
                // target, since BuildPrefab destroys the storage clone.
                CopyFields(storageSlot, slot);
            }
            else
            {
                LogWarning("The vanilla storage prefab has no SlotConfig.");
            }

            if (portSource != null)
            {
                SlotConfig portSlot = portSource.GetComponentInChildren<SlotConfig>(true);
                Transform[] sourcePoses = portSlot != null ? portSlot.slotPoses : null;
                // If the port source has no SlotConfig, sourcePoses is null and ClonePoses returns
                // null, which clears the belt ports.
                Transform sourceRoot = portSlot != null ? portSource.transform : target.transform;
                slot.slotPoses = ClonePoses(sourcePoses, sourceRoot, target.transform);

                if (storageSlot == null && portSlot != null)
                {
                    // Sorter slots are taken from the port source only when the storage has no
                    // config; otherwise the storage branch below sets them.
                    slot.insertPoses = ClonePoses(portSlot.insertPoses, portSource.transform, target.transform);
                }
            }
            else if (donorPoses != null)
            {
                // These transforms already live under target, so they are reused without cloning.
                slot.slotPoses = donorPoses;
            }
            else if (storageSlot != null)
            {
                // Without a port source or ports of its own, the target gets copies of the
                // storage's belt ports.
                slot.slotPoses = ClonePoses(storageSlot.slotPoses, storageSource.transform, target.transform);
            }

            if (storageSlot != null)
            {
                // When the storage has a config, sorter slots and add-on area transforms are
                // always re-cloned from it, replacing anything set above.
                slot.insertPoses = ClonePoses(storageSlot.insertPoses, storageSource.transform, target.transform);
                slot.addonAreaCol = ClonePoses(storageSlot.addonAreaCol, storageSource.transform, target.transform);
                slot.addonAreaCenter = storageSlot.addonAreaCenter;
            }
            else if (portSource != null && slot.insertPoses == null)
            {
                // Reached only when the storage has no config and the port branch above left
                // insertPoses null.
                SlotConfig portSlot = portSource.GetComponentInChildren<SlotConfig>(true);
                if (portSlot != null)
                {
                    slot.insertPoses = ClonePoses(portSlot.insertPoses, portSource.transform, target.transform);
                }
            }

            // Keep the target model's own selection box.
            if (selectSize.x > 0.1f || selectSize.z > 0.1f)
            {
                // The target's own box is restored only when its footprint exceeds 0.1 in x or z;
                // a smaller box leaves the storage's copied selection in place.
                slot.selectCenter = selectCenter;
                slot.selectSize = selectSize;
                slot.selectAlpha = selectAlpha;
            }
            LogInfo("Slot config: beltPorts=" + (slot.slotPoses != null ? slot.slotPoses.Length : 0) + ", sorterSlots=" + (slot.insertPoses != null ? slot.insertPoses.Length : 0) + ", selectSize=" + slot.selectSize + ".");
        }

        /// <summary>
        /// Makes a new child under targetRoot for each non-null pose, at the pose's position and
        /// rotation relative to sourceRoot; null entries stay null at the same index, so the
        /// indices match the source. A root at (10, 0, 0) with no rotation and a pose at (11, 0.5,
        /// 0) gives a child at local (1, 0.5, 0).
        /// </summary>
        private static Transform[] ClonePoses(Transform[] source, Transform sourceRoot, Transform targetRoot)
        {
            if (source == null)
            {
                return null;
            }

            Transform[] poses = new Transform[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                Transform original = source[i];
                if (original == null)
                {
                    continue;
                }

                GameObject child = new GameObject("TrashPort_" + i);
                child.hideFlags = HideFlags.HideAndDontSave;
                Transform copy = child.transform;
                copy.SetParent(targetRoot, false);
                // InverseTransformPoint also undoes sourceRoot's scale, and the copy's own scale
                // is reset to 1.
                copy.localPosition = sourceRoot.InverseTransformPoint(original.position);
                copy.localRotation = Quaternion.Inverse(sourceRoot.rotation) * original.rotation;
                copy.localScale = Vector3.one;
                poses[i] = copy;
            }
            return poses;
        }

        /// <summary>
        /// Sets the grid on the first StorageDesc in the tree, adding one to the root when none
        /// exists.
        /// </summary>
        private static void SetStorageSize(GameObject root, int columns, int rows)
        {
            StorageDesc storage = root.GetComponentInChildren<StorageDesc>(true);
            if (storage == null)
            {
                storage = root.AddComponent<StorageDesc>();
            }
            storage.colCount = columns;
            storage.rowCount = rows;
        }

        /// <summary>
        /// Copies the first BuildConditionConfig in source onto target's, adding one to target's
        /// root when missing; nothing happens if source has none.
        /// </summary>
        private static void CopyBuildCondition(GameObject source, GameObject target)
        {
            BuildConditionConfig sourceConfig = source.GetComponentInChildren<BuildConditionConfig>(true);
            if (sourceConfig == null)
            {
                return;
            }

            BuildConditionConfig targetConfig = target.GetComponentInChildren<BuildConditionConfig>(true);
            if (targetConfig == null)
            {
                targetConfig = target.AddComponent<BuildConditionConfig>();
            }
            CopyFields(sourceConfig, targetConfig);
        }

        /// <summary>
        /// Shallow reflection copy of the instance fields GetFields returns for source's runtime
        /// type: all of its own fields, public or not, plus inherited public ones, while private
        /// fields of base classes are not returned. Readonly fields are skipped, and a field that
        /// fails to copy is ignored so the rest still copy.
        /// </summary>
        private static void CopyFields(object source, object target)
        {
            if (source == null || target == null)
            {
                return;
            }

            FieldInfo[] fields = source.GetType().GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            for (int i = 0; i < fields.Length; i++)
            {
                FieldInfo field = fields[i];
                if (field.IsStatic || field.IsInitOnly)
                {
                    continue;
                }

                try
                {
                    field.SetValue(target, field.GetValue(source));
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Finds a base material, builds the shared body material from it, then remaps the
        /// materials of every renderer and every LOD mesh-data asset through MapMaterials.
        /// </summary>
        private static void TintPrefab(GameObject root)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            Material baseMaterial = null;
            // The outer loop stops at the first renderer that yields a material that is neither
            // glass nor an effect.
            for (int i = 0; i < renderers.Length && baseMaterial == null; i++)
            {
                Material[] materials = renderers[i].sharedMaterials;
                if (materials == null)
                {
                    continue;
                }
                for (int j = 0; j < materials.Length; j++)
                {
                    if (materials[j] != null && !IsGlass(materials[j]) && !IsEffect(materials[j]))
                    {
                        baseMaterial = materials[j];
                        break;
                    }
                }
            }

            // Without such a material, nothing in the tree is changed.
            if (baseMaterial == null)
            {
                LogWarning("No opaque accumulator material was found for the trash body.");
                return;
            }

            // Replaces any body material from an earlier call, because MapMaterials reads this
            // field.
            trashBodyMaterial = CreateBodyMaterial(baseMaterial);
            for (int i = 0; i < renderers.Length; i++)
            {
                Material[] materials = renderers[i].sharedMaterials;
                if (materials == null)
                {
                    continue;
                }

                // Each renderer gets a fresh array, and any material other than the body is cloned
                // per slot rather than shared between renderers.
                renderers[i].sharedMaterials = MapMaterials(materials);
            }

            foreach (LODModelDesc lod in root.GetComponentsInChildren<LODModelDesc>(true))
            {
                if (lod.lodMeshDatas == null)
                {
                    continue;
                }
                for (int i = 0; i < lod.lodMeshDatas.Length; i++)
                {
                    MeshDataAsset original = lod.lodMeshDatas[i];
                    if (original == null)
                    {
                        continue;
                    }
                    // A new asset per level keeps the game's own mesh-data assets unchanged; the
                    // mesh bytes and submesh flags are shared by reference, and only the materials
                    // are remapped.
                    MeshDataAsset copy = ScriptableObject.CreateInstance<MeshDataAsset>();
                    copy.name = original.name + "_Trash";
                    copy.bytes = original.bytes;
                    copy.materials = MapMaterials(original.materials);
                    copy.blueprintMaterials = MapMaterials(original.blueprintMaterials);
                    copy.blueprintSubmeshIgnores = original.blueprintSubmeshIgnores;
                    copy.hideFlags = HideFlags.HideAndDontSave;
                    lod.lodMeshDatas[i] = copy;
                }
            }
        }

        /// <summary>
        /// Rules per slot, in order: null stays null, glass becomes the body material, effects get
        /// a plain clone, slot 0 becomes the body material, and other slots get a tinted clone.
        /// Because slot 0 never reaches TintMaterial here, its red tint for index%4 == 0 appears
        /// only at slots 4, 8 and so on.
        /// </summary>
        private static Material[] MapMaterials(Material[] source)
        {
            if (source == null)
            {
                return null;
            }

            Material[] materials = new Material[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                Material material = source[i];
                if (material == null)
                {
                    continue;
                }

                if (IsGlass(material))
                {
                    materials[i] = trashBodyMaterial;
                }
                else if (IsEffect(material))
                {
                    materials[i] = CloneMaterial(material, "trash-effect");
                }
                else if (i == 0)
                {
                    materials[i] = trashBodyMaterial;
                }
                else
                {
                    materials[i] = TintMaterial(material, i);
                }
            }
            return materials;
        }

        /// <summary>
        /// Case-insensitive substring test on both the material name and the shader name.
        /// </summary>
        private static bool IsGlass(Material material)
        {
            if (material == null)
            {
                return false;
            }

            string name = material.name != null ? material.name.ToLowerInvariant() : "";
            string shader = material.shader != null ? material.shader.name.ToLowerInvariant() : "";
            return name.Contains("glass") || shader.Contains("glass");
        }

        /// <summary>
        /// An effect is matched by "effect" in the material name, or by "unlit" or "additive" in
        /// the shader name, with the same case-insensitive test.
        /// </summary>
        private static bool IsEffect(Material material)
        {
            if (material == null)
            {
                return false;
            }

            string name = material.name != null ? material.name.ToLowerInvariant() : "";
            string shader = material.shader != null ? material.shader.name.ToLowerInvariant() : "";
            return name.Contains("effect") || shader.Contains("unlit") || shader.Contains("additive");
        }

        /// <summary>
        /// White tints let the generated texture show in its own colours, and emission is turned
        /// off; only properties the shader declares are touched.
        /// </summary>
        private static Material CreateBodyMaterial(Material source)
        {
            Material material = new Material(source);
            material.name = "trash-body";
            material.hideFlags = HideFlags.HideAndDontSave;
            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", GetBodyTexture());
            }
            if (material.HasProperty("_Color"))
            {
                material.color = Color.white;
            }
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", Color.white);
            }
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", Color.white);
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", Color.black);
                material.DisableKeyword("_EMISSION");
            }
            return material;
        }

        /// <summary>
        /// A 64x64 texture of four by four patches, each 16 pixels; a patch is red when (bx*3 +
        /// by*5) % 7 &lt; 2. Patch (0,0) gives 0 and (1,1) gives 1, both red, while (1,0) gives 3
        /// and (3,0) gives 9 % 7 = 2, both paper.
        /// </summary>
        private static Texture2D GetBodyTexture()
        {
            if (trashBodyTexture != null)
            {
                return trashBodyTexture;
            }

            Color paper = new Color(0.90f, 0.89f, 0.86f, 1f);
            Color paperAlt = new Color(0.74f, 0.73f, 0.70f, 1f);
            Color red = new Color(0.72f, 0.10f, 0.08f, 1f);
            Color redAlt = new Color(0.50f, 0.06f, 0.05f, 1f);
            Color seam = new Color(0.20f, 0.20f, 0.21f, 1f);
            Color stamp = new Color(0.97f, 0.96f, 0.92f, 1f);
            Color[] pixels = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    int bx = x / 16;
                    int by = y / 16;
                    bool useRed = ((bx * 3 + by * 5) % 7) < 2;
                    Color color = useRed ? red : paper;
                    Color edge = useRed ? redAlt : paperAlt;

                    // Dark seams and lighter edges between the patches.
                    if (x % 16 == 0 || y % 16 == 0)
                    {
                        // Column or row 0 of each patch becomes a seam, 65% of the way toward dark
                        // grey.
                        color = Color.Lerp(color, seam, 0.65f);
                    }
                    else if (x % 16 == 1 || y % 16 == 1)
                    {
                        // Column or row 1 moves 35% toward the patch's darker edge colour.
                        color = Color.Lerp(color, edge, 0.35f);
                    }

                    // A few tiny label highlights, consistently repeated on every patch.
                    if (x % 16 == 4 || x % 16 == 12)
                    {
                        // Four stamp dots per patch, at offsets (4,4), (4,12), (12,4) and (12,12).
                        if (y % 16 == 4 || y % 16 == 12)
                        {
                            color = stamp;
                        }
                    }

                    // Subtle per-pixel grain.
                    float grain = ((x * 73856093) ^ (y * 19349663)) & 0x0f;
                    // The grain value is 0 to 15, so the multiplier runs from 0.92 to 1.0; Color
                    // multiplication scales alpha as well.
                    color *= 0.92f + 0.08f * (grain / 15f);
                    pixels[y * 64 + x] = color;
                }
            }

            // Mipmaps and Repeat wrapping let the pattern tile across UVs outside 0 to 1 and stay
            // smooth at a distance.
            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, true);
            texture.name = "trash-body-texture";
            texture.SetPixels(pixels);
            texture.Apply();
            texture.wrapMode = TextureWrapMode.Repeat;
            texture.filterMode = FilterMode.Bilinear;
            texture.hideFlags = HideFlags.HideAndDontSave;
            trashBodyTexture = texture;
            return texture;
        }

        /// <summary>
        /// Plain copy with a new name, so effect materials are not shared with the source model.
        /// </summary>
        private static Material CloneMaterial(Material source, string name)
        {
            Material material = new Material(source);
            material.name = name;
            material.hideFlags = HideFlags.HideAndDontSave;
            return material;
        }

        /// <summary>
        /// Tints a whole array by index; null entries stay null, because TintMaterial returns null
        /// for them.
        /// </summary>
        private static Material[] TintMaterials(Material[] source)
        {
            if (source == null)
            {
                return null;
            }

            Material[] materials = new Material[source.Length];
            for (int i = 0; i < source.Length; i++)
            {
                materials[i] = TintMaterial(source[i], i);
            }
            return materials;
        }

        /// <summary>
        /// Index%4 == 0 selects red, and every other index selects light grey.
        /// </summary>
        private static Material TintMaterial(Material source, int index)
        {
            if (source == null)
            {
                return null;
            }

            Material material = new Material(source);
            material.name = source.name + "_Trash";
            material.hideFlags = HideFlags.HideAndDontSave;

            Color bodyColor = index % 4 == 0 ? new Color(0.68f, 0.12f, 0.10f, 1f) : new Color(0.84f, 0.83f, 0.80f, 1f);
            if (material.HasProperty("_Color"))
            {
                // _Color moves 72% toward the tint, so a white material given the red tint becomes
                // about (0.77, 0.37, 0.35); _BaseColor and _TintColor are set outright.
                material.color = Color.Lerp(material.color, bodyColor, 0.72f);
            }
            if (material.HasProperty("_BaseColor"))
            {
                material.SetColor("_BaseColor", bodyColor);
            }
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", bodyColor);
            }
            if (material.HasProperty("_EmissionColor"))
            {
                material.EnableKeyword("_EMISSION");
                // A faint emission at 10% of the tint colour.
                material.SetColor("_EmissionColor", bodyColor * 0.10f);
            }
            return material;
        }

        /// <summary>
        /// Moves the cached template 100000 units down instead of deactivating it, and does nothing
        /// before the prefab exists.
        /// </summary>
        internal static void HideTemplate()
        {
            if (cachedPrefab != null)
            {
                cachedPrefab.transform.position = new Vector3(0f, HiddenY, 0f);
            }
        }

        /// <summary>
        /// Writes one log line with the material's shader, render queue, colours, mode and surface
        /// values and keywords; a dash marks a property the shader lacks.
        /// </summary>
        private static void LogMaterial(string label, Material material)
        {
            if (Plugin.Log == null)
            {
                return;
            }
            if (material == null)
            {
                Plugin.Log.LogInfo("MAT " + label + " = null");
                return;
            }
            string shader = material.shader != null ? material.shader.name : "?";
            string color = material.HasProperty("_Color") ? material.GetColor("_Color").ToString() : "-";
            string @base = material.HasProperty("_BaseColor") ? material.GetColor("_BaseColor").ToString() : "-";
            string mode = material.HasProperty("_Mode") ? material.GetFloat("_Mode").ToString("0") : "-";
            string surface = material.HasProperty("_Surface") ? material.GetFloat("_Surface").ToString("0") : "-";
            string keywords = material.shaderKeywords != null ? string.Join(",", material.shaderKeywords) : "-";
            Plugin.Log.LogInfo("MAT " + label + " name=" + material.name + " shader=" + shader + " queue=" + material.renderQueue + " color=" + color + " base=" + @base + " mode=" + mode + " surface=" + surface + " keywords=" + keywords);
        }

        /// <summary>
        /// These logging helpers drop the message when Plugin.Log is null.
        /// </summary>
        private static void LogInfo(string message)
        {
            if (Plugin.Log != null)
            {
                Plugin.Log.LogInfo(message);
            }
        }

        private static void LogWarning(string message)
        {
            if (Plugin.Log != null)
            {
                Plugin.Log.LogWarning(message);
            }
        }

        private static void LogError(string message)
        {
            if (Plugin.Log != null)
            {
                Plugin.Log.LogError(message);
            }
        }
    }
}
