/*
 * Adds a shirt skin to survivor bodies and, separately, puts a shirt on listed boss bodies when
 * they spawn, binding each mesh to that model's own skeleton by bone path. Awake loads two
 * embedded data sets and waits for the body catalog. Survivor shirts become a new SkinDef appended
 * to the body's and the character-select display's skin arrays; its activation list spawns a
 * prefab whose BelrovikShirtBinder resolves bones when the copy wakes. Boss shirts are templates
 * looked up by body index in a spawn hook, where DressBoss resolves bones and IfkShirtLink adds
 * the renderer to the CharacterModel's renderer list. BoneResolver's path search serves all three
 * binding paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace ElbeVel
{
    /// <summary>
    /// ElbeVel: adds a BELROVIK shirt skin to every survivor and dresses bosses in an IFK Goteborg shirt.
    /// Each shirt mesh is bound to the body's own skeleton by bone path.
    /// </summary>
    [BepInPlugin(GUID, NAME, VERSION)]
    public class ElbeVelPlugin : BaseUnityPlugin
    {
        public const string GUID = "obdetix.elbevel";
        public const string NAME = "ElbeVel";
        public const string VERSION = "1.2.1";

        /// <summary>
        /// Static so BelrovikShirtBinder, which holds no plugin reference, can log; it checks for
        /// null before use.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Left null after a failed load, which turns survivor skins off in OnBodyCatalogAvailable.
        /// </summary>
        List<ShirtData> shirts;
        /// <summary>
        /// Left null after a failed load, which turns boss shirts off entirely.
        /// </summary>
        List<ShirtData> bossShirts;
        Material shirtMaterial;
        Material ifkMaterial;
        Sprite icon;
        GameObject prefabHolder;   // inactive parent so the template prefab is not "instantiated" by Unity
        GameObject bossHolder;
        /// <summary>
        /// Filled once in AddBossShirts and read on every body spawn; several body names from one
        /// data entry map to entries sharing one template object.
        /// </summary>
        readonly Dictionary<BodyIndex, BossShirt> bossByBody = new Dictionary<BodyIndex, BossShirt>();
        /// <summary>
        /// Read on each spawn in OnBodyStart rather than cached, so a changed value affects later
        /// spawns only.
        /// </summary>
        ConfigEntry<bool> bossShirtsEnabled;

        void Awake()
        {
            Log = Logger;
            // Each data set is loaded in its own try, so a bad survivor file does not stop boss
            // shirts, and the reverse.
            try
            {
                shirts = ShirtData.LoadAll(ReadResource("elbevel.bin"));
                Log.LogInfo($"Loaded {shirts.Count} BELROVIK shirt meshes.");
            }
            catch (Exception e)
            {
                Log.LogError("Could not load shirt data: " + e);
                shirts = null;
            }
            // Bound before the boss load so the log line can say whether boss shirts are off; the
            // data is loaded either way, so switching the setting on later still works.
            bossShirtsEnabled = Config.Bind("Bosses", "IFKShirts", true,
                "Dress every boss in an IFK Goteborg shirt (blue/white stripes). Set to false to turn boss shirts off (applies to bosses spawned after the change).");
            try
            {
                bossShirts = ShirtData.LoadAll(ReadResource("ifk_shirts.bin"));
                Log.LogInfo($"Loaded {bossShirts.Count} IFK boss shirt meshes" + (bossShirtsEnabled.Value ? "." : " (turned off in the config)."));
            }
            catch (Exception e)
            {
                Log.LogError("Could not load IFK boss shirt data: " + e);
                bossShirts = null;
            }
            // Nothing is hooked when both loads failed; otherwise the work waits until the body
            // catalog is available.
            if (shirts != null || bossShirts != null) BodyCatalog.availability.CallWhenAvailable(OnBodyCatalogAvailable);
        }

        void OnBodyCatalogAvailable()
        {
            if (shirts != null) AddSurvivorSkins();
            if (bossShirts != null) AddBossShirts();
        }

        void AddSurvivorSkins()
        {
            try
            {
                // Skins are appended to body prefabs in place; the warning marks the case where
                // the skin catalog already finished before that.
                if (SkinCatalog.availability.available)
                    Log.LogWarning("SkinCatalog was already initialised; BELROVIK skins may not show up.");
                // A failure here returns before any skin is added, because every skin needs the
                // icon, the material and the prefab holder.
                CreateSharedAssets();
            }
            catch (Exception e)
            {
                Log.LogError("Could not create shirt material/icon: " + e);
                return;
            }

            int added = 0;
            foreach (var d in shirts)
            {
                // Per-body try: one failing body is logged and the rest still get their skin.
                try
                {
                    if (AddSkin(d)) added++;
                }
                catch (Exception e)
                {
                    Log.LogError("Failed to add BELROVIK skin for " + d.bodyName + ": " + e);
                }
            }
            Log.LogInfo($"Added BELROVIK skin to {added} survivors.");
        }

        // ---------------------------------------------------------------- assets

        static byte[] ReadResource(string name)
        {
            var asm = Assembly.GetExecutingAssembly();
            foreach (var full in asm.GetManifestResourceNames())
            {
                // Embedded resource names carry a namespace prefix, so matching is by
                // case-insensitive suffix and the first hit wins, e.g. "X.Resources.elbevel.bin"
                // matches "elbevel.bin".
                if (!full.EndsWith(name, StringComparison.OrdinalIgnoreCase)) continue;
                using (var stream = asm.GetManifestResourceStream(full))
                using (var mem = new MemoryStream())
                {
                    stream.CopyTo(mem);
                    return mem.ToArray();
                }
            }
            // Awake catches this and disables that feature; from LoadPng it propagates into
            // CreateSharedAssets or AddBossShirts, which abort.
            throw new FileNotFoundException("Embedded resource not found: " + name);
        }

        Texture2D LoadPng(string fileName, bool mipmaps)
        {
            byte[] bytes = null;
            // 1) next to the dll
            try
            {
                // A PNG of the same name in the plugin folder takes precedence over the embedded
                // one; read errors only warn and fall back to the resource.
                string path = Path.Combine(Path.GetDirectoryName(Info.Location), fileName);
                if (File.Exists(path))
                {
                    bytes = File.ReadAllBytes(path);
                    Log.LogInfo("Using texture from " + path);
                }
            }
            catch (Exception e) { Log.LogWarning("Could not read " + fileName + " from plugin folder: " + e.Message); }
            // 2) embedded in the dll
            if (bytes == null) bytes = ReadResource(fileName);
            // The 2x2 size is a placeholder; LoadImage replaces size and contents with those of
            // the decoded PNG.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipmaps);
            tex.LoadImage(bytes);
            tex.name = Path.GetFileNameWithoutExtension(fileName);
            return tex;
        }

        void CreateSharedAssets()
        {
            var shirtTex = LoadShirtTexture("belrovik_shirt.png");

            // skin icon = the PNG itself
            var iconTex = LoadPng("belrovik_icon.png", false);
            iconTex.wrapMode = TextureWrapMode.Clamp;
            // Full-image rect with a centred pivot, so the icon shows the whole PNG.
            icon = Sprite.Create(iconTex, new Rect(0, 0, iconTex.width, iconTex.height), new Vector2(0.5f, 0.5f));
            icon.name = "texBelrovikSkinIcon";

            // shirt material: a copy of the game's "matCommandoDualies", with the BELROVIK texture on it
            shirtMaterial = MakeShirtMaterial(shirtTex, "matBelrovikShirt");

            // inactive holder for the shirt template prefabs built per body
            prefabHolder = new GameObject("BelrovikShirtPrefabs");
            prefabHolder.SetActive(false);
            // Kept across scene loads, so the per-body templates stay valid for the whole session.
            UnityEngine.Object.DontDestroyOnLoad(prefabHolder);
        }

        /// <summary>mipmapped, trilinear shirt texture, repeating horizontally and clamped vertically</summary>
        Texture2D LoadShirtTexture(string fileName)
        {
            var tex = LoadPng(fileName, true);
            // Repeat lets horizontal coordinates outside 0..1 tile across; clamping vertically
            // keeps the top edge from bleeding into the bottom.
            tex.wrapMode = TextureWrapMode.Repeat;
            tex.wrapModeV = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Trilinear;
            tex.anisoLevel = 4;
            return tex;
        }

        /// <summary>a copy of the game's own body material with the given texture and no emission or normal map</summary>
        static Material MakeShirtMaterial(Texture2D tex, string name)
        {
            // "matCommandoDualies" uses the game's own body shader, so shirt and body never mismatch
            var mat = new Material(Addressables.LoadAssetAsync<Material>("RoR2/Base/Commando/matCommandoDualies.mat").WaitForCompletion());
            mat.name = name;
            mat.mainTexture = tex;
            // Every setter is guarded by HasProperty, so names the shader lacks are skipped
            // without error.
            SetColor(mat, "_Color", Color.white);
            SetTex(mat, "_EmTex", null);
            SetTex(mat, "_NormalTex", null);
            SetFloat(mat, "_EmPower", 0f);
            SetColor(mat, "_EmColor", Color.black);
            // Culling off draws both faces, so the inside of the shirt shows through openings.
            SetFloat(mat, "_Cull", (float)CullMode.Off);
            SetFloat(mat, "_LimbRemovalOn", 0f);
            // Limb removal is switched off both through the property and through the keyword.
            mat.DisableKeyword("LIMBREMOVAL");
            SetFloat(mat, "_SpecularStrength", 0.12f);
            SetFloat(mat, "_SpecularExponent", 3f);
            SetFloat(mat, "_Smoothness", 0f);
            return mat;
        }

        static void SetFloat(Material m, string p, float v) { if (m.HasProperty(p)) m.SetFloat(p, v); }
        static void SetColor(Material m, string p, Color v) { if (m.HasProperty(p)) m.SetColor(p, v); }
        static void SetTex(Material m, string p, Texture v) { if (m.HasProperty(p)) m.SetTexture(p, v); }

        // ---------------------------------------------------------------- per-body

        bool AddSkin(ShirtData d)
        {
            // A name missing from the catalog gives no prefab; that body is counted as not added.
            var bodyPrefab = BodyCatalog.FindBodyPrefab(d.bodyName);
            if (!bodyPrefab) { Log.LogInfo(d.bodyName + " not found (DLC content not present?) - skipping."); return false; }

            var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            var modelTransform = modelLocator ? modelLocator.modelTransform : null;
            var skinController = modelTransform ? modelTransform.GetComponent<ModelSkinController>() : null;
            // skins[0] becomes the base skin below, so a controller needs at least one skin.
            if (!skinController || skinController.skins == null || skinController.skins.Length == 0)
            {
                Log.LogWarning(d.bodyName + " has no ModelSkinController/skins - skipping."); return false;
            }
            var defaultSkin = skinController.skins[0];

            // One prefab per body, shared by the body skin and any display copy.
            var shirtPrefab = BuildShirtPrefab(d);

            // The skin goes on the real body AND on each character-select display model. The
            // display model resolves skins through its own ModelSkinController, so our skin is
            // appended at the matching index in both arrays.
            var skin = CreateSkinDef(d, defaultSkin, modelTransform, shirtPrefab, "");
            if (!skin) return false;
            var skinsBody = skinController.skins;
            // Array.Resize makes a new array, which must be assigned back; e.g. 3 existing skins
            // give length 4, the new skin at index 3, logged as "skin #4".
            Array.Resize(ref skinsBody, skinsBody.Length + 1);
            skinsBody[skinsBody.Length - 1] = skin;
            skinController.skins = skinsBody;
            int skinIndex = skinsBody.Length - 1;   // index the skin was appended at

            if (ContentManager.survivorDefs != null)
            {
                foreach (var sd in ContentManager.survivorDefs)
                {
                    // Only survivor defs for this exact body that have a display prefab; inactive
                    // children are searched as well.
                    if (!sd || sd.bodyPrefab != bodyPrefab || !sd.displayPrefab) continue;
                    var displaySkinController = sd.displayPrefab.GetComponentInChildren<ModelSkinController>(true);
                    // A display sharing the body's own controller already received the skin above.
                    if (!displaySkinController || displaySkinController == skinController) continue;

                    var skins = new List<SkinDef>(displaySkinController.skins ?? new SkinDef[0]);
                    // Prevents the same SkinDef being added to a display that already holds it.
                    if (skins.Contains(skin)) continue;

                    // the display model's default skin (usually the same SkinDef as the body's),
                    // with our attach list remapped to that skeleton
                    var displayDefault = skins.Count > 0 && skins[0] ? skins[0] : defaultSkin;
                    var displayCopy = skin;   // last resort: reuse the body skin
                    // A separate SkinDef is built only when the display's default differs from the
                    // body's, since its bones live in another skeleton; if that build fails, the
                    // body skin is reused.
                    if (displayDefault != defaultSkin)
                    {
                        var made = CreateSkinDef(d, displayDefault, displaySkinController.transform, shirtPrefab, "Display");
                        if (made) displayCopy = made;
                    }
                    while (skins.Count < skinIndex) skins.Add(displayDefault);
                    if (skins.Count == skinIndex) skins.Add(displayCopy); else skins.Insert(skinIndex, displayCopy);
                    displaySkinController.skins = skins.ToArray();
                }
            }
            Log.LogInfo("Added BELROVIK skin to " + d.bodyName + " (skin #" + (skinIndex + 1) + ").");
            return true;
        }

        /// <summary>a body skin that spawns the shirt (already built for that body) and hides its clothing bones</summary>
        SkinDef CreateSkinDef(ShirtData d, SkinDef baseSkin, Transform model, GameObject shirtPrefab, string suffix)
        {
            // Bones are resolved against the base skin's root object when set, else against the
            // model transform.
            var skeletonRoot = (baseSkin && baseSkin.rootObject) ? baseSkin.rootObject : model.gameObject;
            var spawnBone = BoneResolver.Find(skeletonRoot.transform, d.spawnPath);
            // A result equal to the skeleton root counts as not found, because BoneResolver can
            // return the root when its name matches; the data's root bone path is tried next.
            if (!spawnBone || spawnBone == skeletonRoot.transform)
                spawnBone = BoneResolver.Find(skeletonRoot.transform, d.bonePaths[d.rootBone]);   // fallback: the root bone itself
            if (!spawnBone || spawnBone == skeletonRoot.transform)
            { Log.LogWarning(d.bodyName + suffix + ": could not find attach bone " + d.spawnPath + " - skipping."); return null; }

            // Entry 0 spawns the shirt prefab on the attach bone with zero offset and unit scale;
            // later entries switch bones off.
            var skinDefParams = ScriptableObject.CreateInstance<SkinDefParams>();
            skinDefParams.name = "skin" + d.bodyName + "BELROVIK" + suffix + "_params";
            var acts = new List<SkinDefParams.GameObjectActivation>();
            acts.Add(new SkinDefParams.GameObjectActivation
            {
                spawnPrefabOnModelObject = true,
                gameObject = spawnBone.gameObject,
                prefab = shirtPrefab,
                shouldActivate = true,
                localPosition = Vector3.zero,
                localRotation = Vector3.zero,
                localScale = Vector3.one
            });
            foreach (var hpath in d.hidePaths)
            {
                var hideBone = BoneResolver.Find(skeletonRoot.transform, hpath);
                // Unresolved hide paths, and ones that resolve to the root, are skipped, so a
                // missing bone never switches off the whole skeleton.
                if (hideBone && hideBone != skeletonRoot.transform)
                    acts.Add(new SkinDefParams.GameObjectActivation { gameObject = hideBone.gameObject, shouldActivate = false, localScale = Vector3.one });
            }
            skinDefParams.gameObjectActivations = acts.ToArray();

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + d.bodyName + "BELROVIK" + suffix;
            skin.nameToken = "BELROVIK";
            skin.icon = icon;
            skin.baseSkins = baseSkin ? new[] { baseSkin } : new SkinDef[0];
            skin.rootObject = skeletonRoot;
            skin.unlockableDef = null;   // available from the start
            skin.skinDefParams = skinDefParams;
            skin.skinDefParamsAddress = new AssetReferenceT<SkinDefParams>("");
            skin.optimizedSkinDefParamsAddress = new AssetReferenceT<SkinDefParams>("");
            return skin;
        }

        // ---------------------------------------------------------------- boss IFK shirts

        class BossShirt { public ShirtData data; public GameObject template; public string bodyName; public bool warned; }

        /// <summary>
        /// Boss IFK shirts: every listed boss body gets an IFK Goteborg shirt as an extra
        /// renderer on its model when it spawns (no skin needed). The shirt uses its own material.
        /// </summary>
        void AddBossShirts()
        {
            try
            {
                // A failure here returns before any body is mapped or the spawn hook is added, so
                // boss shirts stay off.
                ifkMaterial = MakeShirtMaterial(LoadShirtTexture("ifk_shirt.png"), "matIfkShirt");
                // Static so every IfkShirtLink instance can use it as the renderer's default
                // material.
                IfkShirtLink.material = ifkMaterial;
                bossHolder = new GameObject("IfkShirtTemplates");
                bossHolder.SetActive(false);   // inactive parent: templates never get instantiated by the game itself
                UnityEngine.Object.DontDestroyOnLoad(bossHolder);
            }
            catch (Exception e) { Log.LogError("Could not create IFK shirt material: " + e); return; }

            int count = 0, bodies = 0;
            foreach (var d in bossShirts)
            {
                GameObject template = null;
                // One entry may name several bodies separated by '|', sharing one template built
                // at the first body found, e.g. "A|B" with A absent builds it while handling B.
                foreach (var name in d.bodyName.Split('|'))
                {
                    // bodies counts every name and count only the mapped ones, giving the "x of y"
                    // figure.
                    bodies++;
                    try
                    {
                        var body = BodyCatalog.FindBodyIndex(name);
                        if (body == BodyIndex.None) { Log.LogInfo(name + " not found (DLC content not present?) - skipping."); continue; }
                        if (!template) template = BuildBossTemplate(d);
                        // Indexer assignment: a body named in more than one entry keeps the last.
                        bossByBody[body] = new BossShirt { data = d, template = template, bodyName = name };
                        count++;
                    }
                    catch (Exception e) { Log.LogError("Failed to prepare IFK shirt for " + name + ": " + e); }
                }
            }
            // Hooked even when nothing was mapped; OnBodyStart then returns at the lookup.
            CharacterBody.onBodyStartGlobal += OnBodyStart;
            Log.LogInfo($"IFK shirts ready for {count} of {bodies} boss bodies.");
        }

        GameObject BuildBossTemplate(ShirtData d)
        {
            var obj = new GameObject("IfkShirt");
            obj.transform.SetParent(bossHolder.transform, false);
            var smr = obj.AddComponent<SkinnedMeshRenderer>();
            // The template gets no bones; DressBoss assigns them on each copy.
            smr.sharedMesh = d.BuildMesh();
            // Named after the first body in the entry's list.
            smr.sharedMesh.name = "meshIfkShirt_" + d.bodyName.Split('|')[0];
            smr.sharedMaterial = ifkMaterial;
            smr.updateWhenOffscreen = true;
            smr.shadowCastingMode = ShadowCastingMode.On;
            smr.receiveShadows = true;
            // On copies, the link registers the renderer with the model, and its presence marks a
            // model as already dressed.
            obj.AddComponent<IfkShirtLink>();
            return obj;
        }

        void OnBodyStart(CharacterBody body)
        {
            if (!body || !bossShirtsEnabled.Value) return;   // config: boss shirts on or off
            if (!bossByBody.TryGetValue(body.bodyIndex, out var bs)) return;
            // Exceptions stay within this body's spawn; only the first per entry is logged.
            try { DressBoss(body, bs); }
            catch (Exception e)
            {
                if (!bs.warned) Log.LogError("Failed to put IFK shirt on " + bs.bodyName + ": " + e);
                bs.warned = true;
            }
        }

        void DressBoss(CharacterBody body, BossShirt bs)
        {
            var d = bs.data;
            var model = body.modelLocator ? body.modelLocator.modelTransform : null;
            // Inactive children are searched too, so a second start on the same model adds no
            // second shirt.
            if (!model || model.GetComponentInChildren<IfkShirtLink>(true)) return;   // no model / already dressed

            // resolve the shirt's own bones against THIS model's skeleton - path by path
            var bones = new Transform[d.bonePaths.Length];
            int missing = 0;
            for (int i = 0; i < bones.Length; i++)
            {
                bones[i] = BoneResolver.Find(model, d.bonePaths[i]);
                // A result equal to the model root is treated as missing as well.
                if (!bones[i] || bones[i] == model) { bones[i] = null; missing++; }
            }
            // More than half missing aborts: 5 of 10 missing passes (10 > 10 is false), 6 of 10
            // stops.
            if (missing * 2 > bones.Length)
            {
                if (!bs.warned) Log.LogWarning(bs.bodyName + ": skeleton does not match (" + missing + "/" + bones.Length + " bones missing) - no shirt.");
                bs.warned = true;
                return;
            }
            // Fallback order for the parent bone: the spawn path, then the resolved root bone at a
            // clamped index, then the model itself.
            var spawnBone = BoneResolver.Find(model, d.spawnPath);
            if (!spawnBone || spawnBone == model) spawnBone = bones[Mathf.Clamp(d.rootBone, 0, bones.Length - 1)];
            if (!spawnBone) spawnBone = model;
            // Unresolved bones point at the spawn bone, so the renderer holds no null entries and
            // vertices weighted to them follow that bone.
            for (int i = 0; i < bones.Length; i++) if (!bones[i]) bones[i] = spawnBone;
            if (missing > 0 && !bs.warned)
            {
                Log.LogWarning(bs.bodyName + ": " + missing + " shirt bone(s) not found, using " + spawnBone.name);
                bs.warned = true;
            }

            // Parented straight to the bone with worldPositionStays false; the copy is active
            // because its new parent is, unlike the template under the inactive holder, so
            // IfkShirtLink.Awake runs now.
            var shirt = UnityEngine.Object.Instantiate(bs.template, spawnBone, false);
            shirt.name = "IfkShirt";
            // Layer copied from the bone so the shirt is drawn and culled like the model.
            shirt.layer = spawnBone.gameObject.layer;
            shirt.transform.localPosition = Vector3.zero;
            shirt.transform.localRotation = Quaternion.identity;
            shirt.transform.localScale = Vector3.one;
            var smr = shirt.GetComponent<SkinnedMeshRenderer>();
            smr.bones = bones;
            // Same clamped index as the spawn-bone fallback, so an out-of-range root index stays
            // inside the array.
            smr.rootBone = bones[Mathf.Clamp(d.rootBone, 0, bones.Length - 1)];
        }

        // ---------------------------------------------------------------- model

        GameObject BuildShirtPrefab(ShirtData d)
        {
            // This name is also the Registry key that copies look up.
            var obj = new GameObject("BelrovikShirt_" + d.bodyName);
            obj.transform.SetParent(prefabHolder.transform, false);

            var smr = obj.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = d.BuildMesh();
            smr.sharedMaterial = shirtMaterial;
            smr.updateWhenOffscreen = true;
            smr.shadowCastingMode = ShadowCastingMode.On;
            smr.receiveShadows = true;
            // bones (of the game model) are found by path when the shirt is spawned on the model

            var binder = obj.AddComponent<BelrovikShirtBinder>();
            binder.bonePaths = d.bonePaths;
            binder.rootBoneIndex = d.rootBone;
            // copies come back under a new name, so the bone list is also registered
            // under the name the prefab was created with
            BelrovikShirtBinder.Registry[obj.name] = new KeyValuePair<string[], int>(d.bonePaths, d.rootBone);

            // the renderer must be in the model's renderer list so overlays keep working
            var info = obj.AddComponent<CustomGameObjectActivationInfoContainer>();
            info.rendererInfos = new[]
            {
                new CharacterModel.RendererInfo
                {
                    renderer = smr,
                    defaultMaterial = shirtMaterial,
                    defaultShadowCastingMode = ShadowCastingMode.On,
                    ignoreOverlays = false,
                    hideOnDeath = false,
                    ignoresMaterialOverrides = false
                }
            };
            info.lightInfos = new CharacterModel.LightInfo[0];

            return obj;
        }
    }

    /// <summary>
    /// Attached to the shirt renderer spawned on the model:
    /// binds the mesh to the model's own bones once the model exists.
    /// </summary>
    public class BelrovikShirtBinder : MonoBehaviour
    {
        /// <summary>
        /// Set in BuildShirtPrefab; when empty on a copy, Bind fills it from Registry.
        /// </summary>
        public string[] bonePaths;
        public int rootBoneIndex;
        /// <summary>
        /// Set after binding, even with missing bones; it stops OnEnable from binding again.
        /// </summary>
        bool bound;

        // filled at load time: prefab name -> bone paths and root bone (see BuildShirtPrefab)
        internal static readonly Dictionary<string, KeyValuePair<string[], int>> Registry =
            new Dictionary<string, KeyValuePair<string[], int>>();

        void Awake() { Bind(); }

        // try again whenever the object reactivates, until bound
        void OnEnable() { if (!bound) Bind(); }

        void Bind()
        {
            var smr = GetComponent<SkinnedMeshRenderer>();
            if (bonePaths == null || bonePaths.Length == 0)
            {
                // Copies get "(Clone)" appended, so it is stripped to recover the prefab name,
                // e.g. "BelrovikShirt_X(Clone)" becomes "BelrovikShirt_X".
                if (Registry.TryGetValue(name.Replace("(Clone)", "").Trim(), out var entry))
                {
                    bonePaths = entry.Key;
                    rootBoneIndex = entry.Value;
                }
            }
            if (!smr || bonePaths == null || bonePaths.Length == 0) return;
            // Layer taken from the parent bone so the shirt renders like the model.
            if (transform.parent) gameObject.layer = transform.parent.gameObject.layer;

            // resolve every bone against this model's skeleton, path by path
            var model = GetComponentInParent<CharacterModel>();
            // Bones are searched from the enclosing CharacterModel, or from the hierarchy root
            // when there is none.
            var root = model ? model.transform : transform.root;
            var bones = new Transform[bonePaths.Length];
            int missing = 0;
            for (int i = 0; i < bonePaths.Length; i++)
            {
                bones[i] = BoneResolver.Find(root, bonePaths[i]);
                if (!bones[i])
                {
                    // Unlike DressBoss there is no threshold: missing bones use the parent bone or
                    // root, and binding goes ahead even if all are missing.
                    bones[i] = transform.parent ? transform.parent : root;
                    missing++;
                }
            }
            if (missing > 0 && ElbeVelPlugin.Log != null)
                ElbeVelPlugin.Log.LogWarning(name + ": " + missing + " bone(s) not found under " + root.name);
            smr.bones = bones;
            smr.rootBone = bones[Mathf.Clamp(rootBoneIndex, 0, bones.Length - 1)];
            bound = true;
        }
    }

    /// <summary>
    /// Registers a boss' IFK shirt renderer with its CharacterModel so overlays keep working.
    /// </summary>
    public class IfkShirtLink : MonoBehaviour
    {
        /// <summary>
        /// Set once in AddBossShirts; when null, the renderer's own shared material is used.
        /// </summary>
        internal static Material material;
        CharacterModel characterModel;
        ModelSkinController skinController;
        SkinnedMeshRenderer smr;

        void Awake()
        {
            smr = GetComponent<SkinnedMeshRenderer>();
            characterModel = GetComponentInParent<CharacterModel>();
            if (characterModel)
            {
                skinController = characterModel.GetComponent<ModelSkinController>();
                // Subscribed in Awake so a skin applied before Start still triggers Register.
                if (skinController) skinController.onSkinApplied += OnSkinApplied;
            }
            // no Register here: the model's renderer infos may still be replaced after this runs
        }

        /// <summary>register as soon as baseRendererInfos exist, otherwise when the skin applies</summary>
        void Start()
        {
            if (!characterModel) return;
            // With an empty renderer list and a skin controller present, registration waits for
            // onSkinApplied; with no controller it registers now.
            if ((characterModel.baseRendererInfos != null && characterModel.baseRendererInfos.Length > 0)
                || !skinController)
                Register();
        }

        void OnSkinApplied(int skinIndex) { Register(); }

        void OnDestroy()
        {
            // Unsubscribes so the controller stops calling into a destroyed component.
            if (skinController) skinController.onSkinApplied -= OnSkinApplied;
        }

        void Register()
        {
            if (!characterModel || !smr) return;
            var infos = characterModel.baseRendererInfos ?? new CharacterModel.RendererInfo[0];
            // Register can run several times, from Start and each skin application; an already
            // listed renderer makes it a no-op.
            foreach (var info in infos) if (info.renderer == smr) return;
            // A new array one longer: the old entries are copied and the shirt is appended last.
            var newInfos = new CharacterModel.RendererInfo[infos.Length + 1];
            Array.Copy(infos, newInfos, infos.Length);
            newInfos[infos.Length] = new CharacterModel.RendererInfo
            {
                renderer = smr,
                defaultMaterial = material ? material : smr.sharedMaterial,
                defaultShadowCastingMode = ShadowCastingMode.On,
                ignoreOverlays = false,
                hideOnDeath = false,
                ignoresMaterialOverrides = false
            };
            characterModel.baseRendererInfos = newInfos;
            // Flags the model so the changed renderer list is picked up.
            characterModel.forceUpdate = true;
        }
    }

    /// <summary>
    /// Stateless path search used for survivor skins, display copies and boss shirts alike.
    /// </summary>
    public static class BoneResolver
    {
        /// <summary>Finds a bone by (partial) path, e.g. "metarig/spine/spine.001/spine.002/spine.003/ShirtRoot".</summary>
        public static Transform Find(Transform root, string path)
        {
            // Null for a missing root or an empty path.
            if (!root || string.IsNullOrEmpty(path)) return null;
            var parts = path.Split('/');
            // 1) drop leading path elements ("the last elements of the path are more reliable")
            for (int i = 0; i < parts.Length; i++)
            {
                // Transform.Find resolves relative to root from its direct children; dropping
                // leading parts tries shorter suffixes, e.g. "a/b/c", then "b/c", then "c".
                var t = root.Find(string.Join("/", parts, i, parts.Length - i));
                if (t) return t;
            }
            // 2) look for any transform named like a path element and resolve the rest of the path below it
            var all = root.GetComponentsInChildren<Transform>(true);
            // Stops before the last part, since the rest would be empty; e.g. "a/b/c" under root
            // as "x/b/c" fails stage 1 because b is no direct child, then finds the transform
            // named "b" and returns its child "c".
            for (int i = 0; i < parts.Length - 1; i++)
            {
                var rest = string.Join("/", parts, i + 1, parts.Length - i - 1);
                foreach (var t in all)
                {
                    if (t.name != parts[i]) continue;
                    var c = t.Find(rest);
                    if (c) return c;
                }
            }
            // 3) last resort: the final element's name anywhere
            var leaf = parts[parts.Length - 1];
            // Because all includes root, this stage and stage 2 can return root itself; callers
            // treat that as not found.
            foreach (var t in all) if (t.name == leaf) return t;
            return null;
        }
    }
}
