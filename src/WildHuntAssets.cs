/*
 * Builds and caches the boss's art and audio as static fields shared by the rest of the mod:
 * meshes decoded from gzipped embedded resources, a PBR material built from embedded textures, a
 * cover sprite, additive effect material, synthesized sound effects and boss music. Every embedded
 * lookup goes through ReadEmbeddedBytes, which the mesh, texture, cover and music loaders share.
 * Ensure3DAssetsLoaded and GetAdditiveFxMaterial cache their results, so repeat calls reuse them.
 * Music loads once per process in a coroutine hosted by a caller's MonoBehaviour; it tries a Music
 * folder beside the DLL, then a temp copy of the embedded track, then a synthesized loop, storing
 * the clip in VordtBossMusicClip and calling WildHuntMusicController.RegisterBossMusicInMusicMan.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace BangBangMod
{
    public static class WildHuntAssets
    {
        /// <summary>
        /// The mesh fields stay null until Ensure3DAssetsLoaded runs, and each one stays null if
        /// its embedded resource is missing.
        /// </summary>
        public static Mesh DeerHeadMesh;
        public static Mesh TrenchTorsoMesh;
        public static Mesh TrenchSkirtMesh;
        public static Mesh TrenchSleeveMesh;
        public static Mesh BlackGloveMesh;
        public static Mesh DarkBootMesh;
        public static Mesh ChromeRevolverMesh;
        public static Mesh SamuraiKatanaMesh;
        public static Material BossPbrMaterial;
        public static Material AdditiveBulletFxMaterial;
        public static Texture2D CoverTexture;
        public static Sprite CoverSprite;

        public static AudioClip RevolverBangClip;
        public static AudioClip KatanaSlashClip;
        public static AudioClip VordtBossMusicClip;

        /// <summary>
        /// Set only at the end of Ensure3DAssetsLoaded, after every mesh, the material and both
        /// sound clips have been assigned.
        /// </summary>
        private static bool s_meshesLoaded = false;
        /// <summary>
        /// Set before the coroutine starts, so a load that fails or falls back is never retried in
        /// the same process.
        /// </summary>
        private static bool s_musicLoadingStarted = false;

        public static void EnsureCoverSpriteLoaded()
        {
            // CoverSprite stays null after a failed load, so each later call reads the files
            // again.
            if (CoverSprite != null) return;
            try
            {
                byte[] data = null;
                string dllPath = Assembly.GetExecutingAssembly().Location;
                string dllDir = string.IsNullOrEmpty(dllPath) ? null : Path.GetDirectoryName(dllPath);
                if (!string.IsNullOrEmpty(dllDir))
                {
                    string pngPath = Path.Combine(dllDir, "WildHuntCover.png");
                    string jpgPath = Path.Combine(dllDir, "WildHuntCover.jpg");
                    // A PNG beside the DLL wins over a JPG there, and either one overrides the
                    // embedded copy.
                    if (File.Exists(pngPath)) data = File.ReadAllBytes(pngPath);
                    else if (File.Exists(jpgPath)) data = File.ReadAllBytes(jpgPath);
                }
                if (data == null)
                {
                    // Only a JPG name is looked up among the embedded resources.
                    data = ReadEmbeddedBytes("WildHuntCover.jpg");
                }

                if (data != null && data.Length > 0)
                {
                    // The 2x2 size is a placeholder, because LoadImage resizes the texture to the
                    // decoded image.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
                    if (tex.LoadImage(data))
                    {
                        tex.name = "WildHuntCoverTex";
                        tex.filterMode = FilterMode.Bilinear;
                        tex.wrapMode = TextureWrapMode.Clamp;
                        CoverTexture = tex;
                        // Pivot is the centre and 100 pixels make one unit, so a 512x256 image
                        // gives a sprite 5.12 by 2.56 units.
                        CoverSprite = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f);
                        CoverSprite.name = "WildHuntCoverSprite";
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, leaving CoverTexture and CoverSprite
                // unchanged.
                if (BangBangPlugin.ModLogger != null) BangBangPlugin.ModLogger.LogError("[WildHuntAssets] Failed to load WildHuntCover: " + ex);
            }
        }

        public static void Ensure3DAssetsLoaded(Shader valheimStandardShader)
        {
            // Both the flag and the material are checked, so if BossPbrMaterial compares null
            // later (for example after being destroyed), all meshes, the material and both sounds
            // are rebuilt.
            if (s_meshesLoaded && BossPbrMaterial != null)
                return;

            DeerHeadMesh = LoadEmbeddedMesh("DeerHead.bin.gz", "Mesh_DeerHead");
            TrenchTorsoMesh = LoadEmbeddedMesh("TrenchCoatTorso.bin.gz", "Mesh_TrenchCoatTorso");
            TrenchSkirtMesh = LoadEmbeddedMesh("TrenchCoatSkirt.bin.gz", "Mesh_TrenchCoatSkirt");
            TrenchSleeveMesh = LoadEmbeddedMesh("TrenchSleeve.bin.gz", "Mesh_TrenchSleeve");
            BlackGloveMesh = LoadEmbeddedMesh("BlackGlove.bin.gz", "Mesh_BlackGlove");
            DarkBootMesh = LoadEmbeddedMesh("DarkBoot.bin.gz", "Mesh_DarkBoot");
            ChromeRevolverMesh = LoadEmbeddedMesh("ChromeRevolver.bin.gz", "Mesh_ChromeRevolver");
            SamuraiKatanaMesh = LoadEmbeddedMesh("SamuraiKatana.bin.gz", "Mesh_SamuraiKatana");

            // A shader passed in by the caller is used first, then the first of these named
            // shaders that Shader.Find returns.
            Shader valShader = valheimStandardShader;
            if (valShader == null)
                valShader = Shader.Find("Custom/Creature");
            if (valShader == null)
                valShader = Shader.Find("Custom/Piece");
            if (valShader == null)
                valShader = Shader.Find("Standard");

            // 0.35 goes to _Metallic; per-pixel metalness comes from the gloss map built in
            // BuildValheimMaterial.
            BossPbrMaterial = BuildValheimMaterial(valShader, "Mat_WildHuntBoss", "WildHunt_Albedo.png", "WildHunt_Roughness.png", "WildHunt_Normal.png", 0.35f);

            RevolverBangClip = SynthesizeRevolverShotClip();
            KatanaSlashClip = SynthesizeKatanaWhooshClip();

            s_meshesLoaded = true;
        }

        /// <summary>
        /// Built once on first call and cached; later calls return the same instance.
        /// </summary>
        public static Material GetAdditiveFxMaterial()
        {
            if (AdditiveBulletFxMaterial != null)
                return AdditiveBulletFxMaterial;

            // The first name that Shader.Find resolves is used, and Standard is the last resort.
            string[] names = { "Particles/Standard Unlit", "Legacy Shaders/Particles/Additive", "Sprites/Default", "Unlit/Color" };
            Shader sh = null;
            for (int i = 0; i < names.Length; i++)
            {
                sh = Shader.Find(names[i]);
                if (sh != null) break;
            }
            if (sh == null) sh = Shader.Find("Standard");

            Material m = new Material(sh);
            m.name = "Mat_WildHuntBulletFx";
            // Each property is set only if the chosen shader exposes it, so the same code serves
            // every shader in the list.
            if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 2f);
            if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            // With source factor SrcAlpha and destination factor One, the effect's colour is added
            // to what is already drawn. Depth writes are off so overlapping effects do not hide
            // each other.
            if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.One);
            if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
            // 3000 is the start of Unity's transparent queue, so this draws after opaque geometry.
            m.renderQueue = 3000;

            AdditiveBulletFxMaterial = m;
            return m;
        }

        public static void StartLoadingBossMusic(MonoBehaviour coroutineHost)
        {
            // A null host returns without setting the flag, so a later call that passes a host can
            // still start loading.
            if (s_musicLoadingStarted || coroutineHost == null) return;
            s_musicLoadingStarted = true;
            coroutineHost.StartCoroutine(LoadBossMusicCoroutine());
        }

        /// <summary>
        /// Mixes four layers into a mono clip: a decaying sine whose pitch falls from 157 Hz (42 +
        /// 115 at t = 0) toward 42 Hz, a short noise burst, a longer low-passed noise tail, and a
        /// faint 2380 Hz tone.
        /// </summary>
        private static AudioClip SynthesizeRevolverShotClip()
        {
            int sampleRate = 44100;
            float duration = 0.68f;
            // 44100 × 0.68 gives 29988 samples.
            int count = (int)(sampleRate * duration);
            float[] data = new float[count];
            // A fixed seed makes the noise, and so the whole clip, the same on every build.
            System.Random rng = new System.Random(0x0165);
            float lpfState = 0.0f;

            for (int i = 0; i < count; i++)
            {
                float t = (float)i / sampleRate;
                float env1 = Mathf.Exp(-t * 28.0f);
                float pitch = 42.0f + 115.0f * Mathf.Exp(-t * 35.0f);
                float s1 = Mathf.Sin(2.0f * Mathf.PI * pitch * t) * env1 * 1.15f;

                float whiteNoise = (float)(rng.NextDouble() * 2.0 - 1.0);
                float env2 = Mathf.Exp(-t * 140.0f);
                float s2 = whiteNoise * env2 * 1.35f;

                // One-pole low-pass: each step moves lpfState by coeff toward the new noise
                // sample. coeff is 0.36 at t = 0 and about 0.074 at t = 0.5 s (0.32 × e^-2.25 +
                // 0.04), so the tail darkens as it fades.
                float coeff = Mathf.Clamp01(0.32f * Mathf.Exp(-t * 4.5f) + 0.04f);
                lpfState += coeff * (whiteNoise - lpfState);
                float env3 = Mathf.Exp(-t * 5.8f);
                float s3 = lpfState * env3 * 1.45f;

                float env4 = Mathf.Exp(-t * 55.0f);
                float crack = Mathf.Sin(2.0f * Mathf.PI * 2380.0f * t) * env4 * 0.14f;

                float total = s1 + s2 + s3 + crack;
                // tanh soft-clips the sum, so every sample stays strictly inside ±0.92.
                data[i] = (float)Math.Tanh(total * 1.35f) * 0.92f;
            }

            AudioClip clip = AudioClip.Create("SFX_WildHunt_RevolverBang", count, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Band-limited noise under a rise-and-fall envelope, plus two decaying tones at 1680 and
        /// 3120 Hz, give a short mono clip of 44100 × 0.36 = 15876 samples.
        /// </summary>
        private static AudioClip SynthesizeKatanaWhooshClip()
        {
            int sampleRate = 44100;
            float duration = 0.36f;
            int count = (int)(sampleRate * duration);
            float[] data = new float[count];
            System.Random rng = new System.Random(0x0438);
            float lpfState = 0.0f;

            for (int i = 0; i < count; i++)
            {
                float t = (float)i / sampleRate;
                // phase reaches 1 at 0.28 s, so sin² peaks at 0.14 s and is about zero from 0.28 s
                // on. The last 0.08 s holds only the tones, by then scaled by e^-3.36 ≈ 0.035.
                float phase = Mathf.Clamp01(t / 0.28f);
                float env = Mathf.Sin(phase * Mathf.PI);
                env = env * env;

                float whiteNoise = (float)(rng.NextDouble() * 2.0 - 1.0);
                // Fixed coefficient 0.25, unlike the time-varying filter in the revolver clip.
                lpfState += 0.25f * (whiteNoise - lpfState);

                float envOsc = Mathf.Exp(-t * 12.0f);
                float osc = (Mathf.Sin(2.0f * Mathf.PI * 1680.0f * t) + 0.5f * Mathf.Sin(2.0f * Mathf.PI * 3120.0f * t)) * envOsc * 0.18f;

                float mixed = lpfState * env * 0.85f + osc;
                // Hard clip at ±0.95.
                data[i] = Mathf.Clamp(mixed, -0.95f, 0.95f);
            }

            AudioClip clip = AudioClip.Create("SFX_WildHunt_KatanaSlash", count, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Loops eight pitches at half-second steps into 16 s of mono audio at 22050 Hz (352800
        /// samples), so the eight-step pattern plays four times.
        /// </summary>
        private static AudioClip SynthesizeFallbackBossMusic()
        {
            int sampleRate = 22050;
            int secs = 16;
            int count = sampleRate * secs;
            float[] data = new float[count];
            float[] notes = { 73.42f, 73.42f, 87.31f, 82.41f, 69.3f, 73.42f, 110.0f, 116.54f };

            for (int i = 0; i < count; i++)
            {
                float t = (float)i / sampleRate;
                // For t = 1.3 s, t × 2 = 2.6, giving noteIdx 2 and localT 0.6, the position inside
                // the current half-second step.
                int noteIdx = (int)(t * 2.0f) % notes.Length;
                float localT = (t * 2.0f) - Mathf.Floor(t * 2.0f);
                float baseFreq = notes[noteIdx];

                // Three sine harmonics at 1, 2 and 3 times the note's frequency with falling
                // weights.
                float saw = (0.35f * Mathf.Sin(2.0f * Mathf.PI * baseFreq * t) +
                             0.22f * Mathf.Sin(2.0f * Mathf.PI * baseFreq * 2.0f * t) +
                             0.12f * Mathf.Sin(2.0f * Mathf.PI * baseFreq * 3.0f * t));

                // The kick restarts at each step, its pitch sliding from 98 Hz toward 58 Hz as
                // localT grows.
                float kick = Mathf.Sin(2.0f * Mathf.PI * (58.0f + 40.0f * Mathf.Exp(-localT * 18.0f)) * localT) * Mathf.Exp(-localT * 7.0f) * 0.45f;
                // The tone layer's gain falls from 1.0 at each step start toward 0.65, and the mix
                // is hard-clipped to ±0.9.
                data[i] = Mathf.Clamp(saw * (0.65f + 0.35f * Mathf.Exp(-localT * 3.0f)) + kick, -0.9f, 0.9f);
            }

            AudioClip clip = AudioClip.Create("Music_WildHunt_Fallback", count, 1, sampleRate, false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Every texture and value is set only if the shader has that property, so the same call
        /// works with any shader in the fallback chain.
        /// </summary>
        private static Material BuildValheimMaterial(Shader shader, string matName, string albedoRes, string roughRes, string normalRes, float baseMetallic)
        {
            Material mat = new Material(shader);
            mat.name = matName;
            // Albedo loads as sRGB (linear false); roughness and normal maps load linear because
            // they hold data, not colour.
            Texture2D albedo = LoadEmbeddedTexture(albedoRes, false, FilterMode.Bilinear);
            Texture2D rough = LoadEmbeddedTexture(roughRes, true, FilterMode.Bilinear);
            Texture2D normal = LoadEmbeddedTexture(normalRes, true, FilterMode.Bilinear);
            Texture2D mgMap = BuildMetallicGlossMap(rough, 0.9f);

            if (albedo != null)
            {
                // Both albedo slot names are set so whichever one the shader reads receives the
                // texture.
                if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", albedo);
                if (mat.HasProperty("_BaseColorMap")) mat.SetTexture("_BaseColorMap", albedo);
            }
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);

            // A null mgMap, from a missing roughness texture, leaves the keyword off and only the
            // scalar values apply.
            if (mgMap != null && mat.HasProperty("_MetallicGlossMap"))
            {
                mat.SetTexture("_MetallicGlossMap", mgMap);
                mat.EnableKeyword("_METALLICGLOSSMAP");
            }
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", baseMetallic);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", 0.5f);

            if (normal != null && mat.HasProperty("_BumpMap"))
            {
                mat.SetTexture("_BumpMap", normal);
                if (mat.HasProperty("_BumpScale")) mat.SetFloat("_BumpScale", 0.85f);
                mat.EnableKeyword("_NORMALMAP");
            }
            if (mat.HasProperty("_UseGlossmap")) mat.SetFloat("_UseGlossmap", 1.0f);
            if (mat.HasProperty("_TwoSidedNormals")) mat.SetFloat("_TwoSidedNormals", 1.0f);
            // 0 is CullMode.Off, so shaders that read _Cull draw both faces.
            if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", 0);

            return mat;
        }

        /// <summary>
        /// Turns a roughness texture into a metallic-smoothness map: smoothness is 1 minus red in
        /// alpha, and metalness is metalPeak for red up to 0.17, falling linearly to zero at 0.35.
        /// For red 0.26, the mask is 0.09 / 0.18 = 0.5, so metalness is 0.45 when metalPeak is 0.9.
        /// </summary>
        private static Texture2D BuildMetallicGlossMap(Texture2D rough, float metalPeak)
        {
            if (rough == null) return null;
            int w = rough.width; int h = rough.height;
            Color[] src = rough.GetPixels();
            Color[] mg = new Color[src.Length];
            for (int i = 0; i < src.Length; i++)
            {
                float r = Mathf.Clamp01(src[i].r);
                float smooth = Mathf.Clamp01(1.0f - r);
                float metalMask = Mathf.Clamp01((0.35f - r) / 0.18f);
                float metalVal = metalPeak * metalMask;
                mg[i] = new Color(metalVal, metalVal, metalVal, smooth);
            }
            // Created linear because the channels hold material data, not colour.
            Texture2D outTex = new Texture2D(w, h, TextureFormat.RGBA32, false, true);
            outTex.filterMode = FilterMode.Bilinear;
            outTex.wrapMode = TextureWrapMode.Clamp;
            outTex.SetPixels(mg); outTex.Apply();
            return outTex;
        }

        /// <summary>
        /// Returns null when the resource is absent, the bytes do not decode as an image, or an
        /// exception is thrown.
        /// </summary>
        public static Texture2D LoadEmbeddedTexture(string resName, bool linear, FilterMode filter)
        {
            try
            {
                byte[] data = ReadEmbeddedBytes(resName);
                if (data == null) return null;
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, linear);
                if (tex.LoadImage(data))
                {
                    tex.name = resName;
                    tex.filterMode = filter;
                    tex.wrapMode = TextureWrapMode.Clamp;
                    return tex;
                }
            }
            catch (Exception ex)
            {
                if (BangBangPlugin.ModLogger != null)
                    BangBangPlugin.ModLogger.LogWarning("Failed to load texture " + resName + ": " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Decompresses the whole resource, then reads two uint32 counts, vertCount positions (3
        /// floats each), the same number of normals, the same number of UVs (2 floats each), and
        /// indexCount uint32 indices, little-endian as BinaryReader reads. 100 vertices and 300
        /// indices take 8 + 2400 + 800 + 1200 = 4408 bytes. Truncated data throws
        /// EndOfStreamException to the caller.
        /// </summary>
        public static Mesh LoadEmbeddedMesh(string resName, string meshName)
        {
            byte[] compressedData = ReadEmbeddedBytes(resName);
            if (compressedData == null)
            {
                if (BangBangPlugin.ModLogger != null)
                    BangBangPlugin.ModLogger.LogError("Missing embedded mesh resource: " + resName);
                return null;
            }

            using (MemoryStream ms = new MemoryStream(compressedData))
            using (GZipStream gzip = new GZipStream(ms, CompressionMode.Decompress))
            using (MemoryStream raw = new MemoryStream())
            {
                byte[] buf = new byte[16384];
                int read;
                while ((read = gzip.Read(buf, 0, buf.Length)) > 0)
                    raw.Write(buf, 0, read);

                raw.Position = 0;
                using (BinaryReader br = new BinaryReader(raw))
                {
                    uint vertCount = br.ReadUInt32();
                    uint indexCount = br.ReadUInt32();

                    Vector3[] vertices = new Vector3[vertCount];
                    Vector3[] normals = new Vector3[vertCount];
                    Vector2[] uv = new Vector2[vertCount];
                    int[] tris = new int[indexCount];

                    for (int i = 0; i < vertCount; i++)
                        vertices[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    for (int i = 0; i < vertCount; i++)
                        normals[i] = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                    for (int i = 0; i < vertCount; i++)
                        uv[i] = new Vector2(br.ReadSingle(), br.ReadSingle());
                    for (int i = 0; i < indexCount; i++)
                        tris[i] = (int)br.ReadUInt32();

                    Mesh mesh = new Mesh();
                    mesh.name = meshName;
                    // The default 16-bit index format addresses at most 65535 vertices, so larger
                    // meshes switch to 32-bit indices.
                    if (vertCount > 65000)
                        mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

                    mesh.vertices = vertices;
                    mesh.normals = normals;
                    mesh.uv = uv;
                    mesh.triangles = tris;
                    // Normals come from the file, so only bounds and tangents are rebuilt;
                    // tangents are computed from the normals and UVs for the normal-mapped
                    // material.
                    mesh.RecalculateBounds();
                    mesh.RecalculateTangents();

                    return mesh;
                }
            }
        }

        /// <summary>
        /// Returns a new mesh and leaves src untouched. Vertices are scaled, then rotated, then
        /// offset: (1,0,0) with scale 2, a 90° turn about Y and offset (0,1,0) becomes (0,1,-2).
        /// </summary>
        public static Mesh BakeTransformedMesh(Mesh src, Vector3 posOffset, Quaternion rot, float uniformScale)
        {
            if (src == null) return null;
            Vector3[] srcVerts = src.vertices;
            Vector3[] srcNormals = src.normals;
            Vector2[] srcUvs = src.uv;
            int[] srcTris = src.triangles;

            Vector3[] outVerts = new Vector3[srcVerts.Length];
            Vector3[] outNormals = new Vector3[srcNormals.Length];
            for (int i = 0; i < srcVerts.Length; i++)
                outVerts[i] = (rot * (srcVerts[i] * uniformScale)) + posOffset;
            // Normals are only rotated, since a uniform scale does not change their direction.
            for (int i = 0; i < srcNormals.Length; i++)
                outNormals[i] = (rot * srcNormals[i]).normalized;

            Mesh baked = new Mesh();
            baked.name = src.name + "_Baked";
            if (srcVerts.Length > 65000)
                baked.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;

            baked.vertices = outVerts;
            baked.normals = outNormals;
            // UVs and triangles are reused unchanged because only positions and normals move.
            baked.uv = srcUvs;
            baked.triangles = srcTris;
            baked.RecalculateBounds();
            baked.RecalculateTangents();
            return baked;
        }

        /// <summary>
        /// Manifest resource names carry a namespace and folder prefix, so when the exact name
        /// fails, the first name ending with it (ignoring case) is used. Returns null if nothing
        /// matches.
        /// </summary>
        public static byte[] ReadEmbeddedBytes(string resourceName)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            Stream s = asm.GetManifestResourceStream(resourceName);
            if (s == null)
            {
                string[] names = asm.GetManifestResourceNames();
                foreach (string n in names)
                {
                    if (n.EndsWith(resourceName, StringComparison.OrdinalIgnoreCase))
                    {
                        s = asm.GetManifestResourceStream(n);
                        break;
                    }
                }
            }
            if (s == null) return null;

            using (s)
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[16384]; int read;
                while ((read = s.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, read);
                return ms.ToArray();
            }
        }

        private static IEnumerator LoadBossMusicCoroutine()
        {
            // Search order: the configured file, then the first audio file in Music other than
            // VordtBossTheme.mp3, then that file, then the embedded track written into Music, then
            // a temp copy, then synthesis.
            string resolvedPath = null;
            AudioType loadType = AudioType.MPEG;

            try
            {
                string dllPath = Assembly.GetExecutingAssembly().Location;
                string dllDir = string.IsNullOrEmpty(dllPath) ? null : Path.GetDirectoryName(dllPath);
                if (string.IsNullOrEmpty(dllDir))
                {
                    // When Location is empty, the BepInEx plugin folder is used in its place.
                    dllDir = BepInEx.Paths.PluginPath;
                }

                string musicDir = Path.Combine(dllDir, "Music");
                if (!Directory.Exists(musicDir))
                {
                    Directory.CreateDirectory(musicDir);
                }

                // A missing config entry counts as no custom name; a rooted name is used as is and
                // any other name is read relative to Music.
                string customName = BangBangPlugin.CustomMusicFileName != null ? BangBangPlugin.CustomMusicFileName.Value.Trim() : "";
                if (!string.IsNullOrEmpty(customName))
                {
                    string customAbs = Path.IsPathRooted(customName) ? customName : Path.Combine(musicDir, customName);
                    if (File.Exists(customAbs))
                        resolvedPath = customAbs;
                }

                if (resolvedPath == null)
                {
                    string[] files = Directory.GetFiles(musicDir);
                    string preferredMp3 = null;
                    for (int i = 0; i < files.Length; i++)
                    {
                        string ext = Path.GetExtension(files[i]).ToLowerInvariant();
                        if (ext == ".mp3" || ext == ".ogg" || ext == ".wav")
                        {
                            // The bundled file name is deferred so that any other user-supplied
                            // track wins. Which other file is taken first depends on the order
                            // Directory.GetFiles returns.
                            if (Path.GetFileName(files[i]).Equals("VordtBossTheme.mp3", StringComparison.OrdinalIgnoreCase))
                            {
                                preferredMp3 = files[i];
                                continue;
                            }
                            resolvedPath = files[i];
                            break;
                        }
                    }
                    if (resolvedPath == null && preferredMp3 != null)
                    {
                        resolvedPath = preferredMp3;
                    }
                }

                if (resolvedPath == null)
                {
                    string defaultMp3Path = Path.Combine(musicDir, "VordtBossTheme.mp3");
                    byte[] defaultMp3Bytes = ReadEmbeddedBytes("VordtBossTheme.mp3");
                    // Resources of 1024 bytes or less are ignored. This write is only reached when
                    // no audio file was found in Music.
                    if (defaultMp3Bytes != null && defaultMp3Bytes.Length > 1024)
                    {
                        File.WriteAllBytes(defaultMp3Path, defaultMp3Bytes);
                        resolvedPath = defaultMp3Path;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged; control continues to the temp-folder attempt.
                if (BangBangPlugin.ModLogger != null)
                    BangBangPlugin.ModLogger.LogWarning("[WildHuntMusic] Music folder check warning: " + ex.Message);
            }

            if (string.IsNullOrEmpty(resolvedPath) || !File.Exists(resolvedPath))
            {
                try
                {
                    // Used when the Music folder gave no usable file; an existing temp copy is
                    // reused without rewriting.
                    string tempMp3Path = Path.Combine(Path.GetTempPath(), "BangBang_VordtBossTheme.mp3");
                    if (!File.Exists(tempMp3Path))
                    {
                        byte[] defaultMp3Bytes = ReadEmbeddedBytes("VordtBossTheme.mp3");
                        if (defaultMp3Bytes != null && defaultMp3Bytes.Length > 1024)
                            File.WriteAllBytes(tempMp3Path, defaultMp3Bytes);
                    }
                    if (File.Exists(tempMp3Path))
                        resolvedPath = tempMp3Path;
                }
                catch { }
            }

            if (string.IsNullOrEmpty(resolvedPath) || !File.Exists(resolvedPath))
            {
                if (BangBangPlugin.ModLogger != null)
                    BangBangPlugin.ModLogger.LogWarning("[WildHuntMusic] Could not locate VordtBossTheme.mp3; generating procedural Dark Souls choir fallback.");

                VordtBossMusicClip = SynthesizeFallbackBossMusic();
                WildHuntMusicController.RegisterBossMusicInMusicMan();
                yield break;
            }

            // The type is chosen by extension, and anything other than .ogg or .wav is requested
            // as MPEG.
            string fileExt = Path.GetExtension(resolvedPath).ToLowerInvariant();
            if (fileExt == ".ogg")
                loadType = AudioType.OGGVORBIS;
            else if (fileExt == ".wav")
                loadType = AudioType.WAV;
            else
                loadType = AudioType.MPEG;

            string uri = new System.Uri(resolvedPath).AbsoluteUri;
            using (UnityWebRequest www = UnityWebRequestMultimedia.GetAudioClip(uri, loadType))
            {
                // The coroutine yields here until the request finishes, across as many frames as
                // it takes.
                yield return www.SendWebRequest();
                if (www.result == UnityWebRequest.Result.Success)
                {
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(www);
                    // A clip of 1 second or less is treated as a failure and falls through to the
                    // synthesized track.
                    if (clip != null && clip.length > 1.0f)
                    {
                        clip.name = "Music_WildHunt_Vordt";
                        VordtBossMusicClip = clip;
                        WildHuntMusicController.RegisterBossMusicInMusicMan();
                        if (BangBangPlugin.ModLogger != null)
                            BangBangPlugin.ModLogger.LogInfo(string.Format("[WildHuntMusic] Loaded Dark Souls boss soundtrack '{0}' ({1:F1} sec)!", Path.GetFileName(resolvedPath), clip.length));
                        yield break;
                    }
                }

                if (BangBangPlugin.ModLogger != null)
                    BangBangPlugin.ModLogger.LogWarning("[WildHuntMusic] UnityWebRequest audio load error (" + www.error + "), using procedural fallback.");
            }

            // Runs after the request is disposed, so every failed load still leaves
            // VordtBossMusicClip set and registered.
            VordtBossMusicClip = SynthesizeFallbackBossMusic();
            WildHuntMusicController.RegisterBossMusicInMusicMan();
        }
    }
}
