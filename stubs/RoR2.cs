// Stand-in for Risk of Rain 2's own types and Unity's Addressables (not to be had here):
// only what ElbeVel calls, and what the game does with it (catalogs, skins, bodies that start).
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public enum BodyIndex { None = -1 }

    public class ResourceAvailability
    {
        Action onAvailable;
        public bool available { get; private set; }

        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else onAvailable += callback;
        }

        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class BodyCatalog
    {
        public static readonly ResourceAvailability availability = new ResourceAvailability();
        static GameObject[] bodyPrefabs = new GameObject[0];

        public static GameObject FindBodyPrefab(string bodyName)
        {
            var index = FindBodyIndex(bodyName);
            return index == BodyIndex.None ? null : bodyPrefabs[(int)index];
        }

        public static BodyIndex FindBodyIndex(string bodyName) { return (BodyIndex)Array.FindIndex(bodyPrefabs, p => p.name == bodyName); }

        /// <summary>the game's bodies, by name and index; each body learns its index</summary>
        public static void SetBodyPrefabs(GameObject[] prefabs)
        {
            bodyPrefabs = prefabs;
            for (int i = 0; i < prefabs.Length; i++) prefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
            availability.MakeAvailable();
        }
    }

    public static class SkinCatalog
    {
        public static readonly ResourceAvailability availability = new ResourceAvailability();
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab, displayPrefab;
    }

    public class UnlockableDef : ScriptableObject { }

    public class SkinDef : ScriptableObject
    {
        public string nameToken;
        public Sprite icon;
        public SkinDef[] baseSkins;
        public GameObject rootObject;
        public UnlockableDef unlockableDef;
        public SkinDefParams skinDefParams;
        public AssetReferenceT<SkinDefParams> skinDefParamsAddress, optimizedSkinDefParamsAddress;
    }

    public class SkinDefParams : ScriptableObject
    {
        public GameObjectActivation[] gameObjectActivations;

        public struct GameObjectActivation
        {
            public GameObject gameObject, prefab;
            public bool shouldActivate, spawnPrefabOnModelObject;
            public Vector3 localPosition, localRotation, localScale;
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins;
        public event Action<int> onSkinApplied;

        /// <summary>each activation's object is found in this model by its path under the skin's rootObject</summary>
        public void ApplySkin(int skinIndex)
        {
            var skin = skins[skinIndex];
            // Only the gameObjectActivations of skinDefParams take effect here; the base skins and
            // the renderer and mesh replacements that the game applies with a skin are not
            // applied.
            foreach (var a in skin.skinDefParams ? skin.skinDefParams.gameObjectActivations : new SkinDefParams.GameObjectActivation[0])
            {
                var target = transform.Find(PathUnder(skin.rootObject.transform, a.gameObject.transform));
                if (!target) continue;
                if (!a.spawnPrefabOnModelObject) { target.gameObject.SetActive(a.shouldActivate); continue; }
                var spawned = Instantiate(a.prefab, target, false).transform;
                spawned.localPosition = a.localPosition;
                spawned.localRotation = Quaternion.Euler(a.localRotation);
                spawned.localScale = a.localScale;
            }
            onSkinApplied?.Invoke(skinIndex);
        }

        static string PathUnder(Transform root, Transform t)
        {
            return t == root ? "" : (t.parent == root || !t.parent ? "" : PathUnder(root, t.parent) + "/") + t.name;
        }
    }

    public class CharacterModel : MonoBehaviour
    {
        public RendererInfo[] baseRendererInfos;
        public bool forceUpdate;

        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public UnityEngine.Rendering.ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays, hideOnDeath, ignoresMaterialOverrides;
        }

        public struct LightInfo { }
    }

    public class CustomGameObjectActivationInfoContainer : MonoBehaviour
    {
        public CharacterModel.RendererInfo[] rendererInfos;
        public CharacterModel.LightInfo[] lightInfos;
    }

    public class CharacterBody : MonoBehaviour
    {
        public static event Action<CharacterBody> onBodyStartGlobal;
        public BodyIndex bodyIndex = BodyIndex.None;
        public ModelLocator modelLocator => GetComponent<ModelLocator>();

        void Start() { onBodyStartGlobal?.Invoke(this); }
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        public static SurvivorDef[] survivorDefs;
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        internal static readonly Dictionary<object, Object> assets = new Dictionary<object, Object>();

        /// <summary>the game asset registered under the key; an unknown key fails</summary>
        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key) where T : Object
        {
            // An unknown key throws at once in this stub; Addressables instead returns a handle
            // whose operation fails, and WaitForCompletion on it gives null.
            if (!assets.TryGetValue(key, out var asset)) throw new KeyNotFoundException("No asset under " + key);
            return new AsyncOperationHandle<T> { result = (T)asset };
        }
    }

    public struct AsyncOperationHandle<T>
    {
        internal T result;
        public T WaitForCompletion() { return result; }
    }

    public class AssetReferenceT<T>
    {
        public string AssetGUID { get; }
        public AssetReferenceT(string guid) { AssetGUID = guid; }
    }
}
