using System;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]   // the host's state is static

namespace ElbeVel.Tests
{
    /// <summary>the host, joined once as the example joins it: the plug-in on a GameObject, then the game loaded</summary>
    static class Host
    {
        internal static readonly StringWriter Log = new StringWriter();
        internal static readonly ElbeVelPlugin Plugin;
        internal static readonly string PluginFolder = Path.GetDirectoryName(typeof(ElbeVelPlugin).Assembly.Location);

        static Host()
        {
            // ManualLogSource writes to Console, so this must come before the plug-in is created
            // for Log to capture its load messages.
            Console.SetOut(Log);
            // The BaseUnityPlugin constructor reads this path, so it is set first; a fresh folder
            // means no earlier config exists and every default is written.
            Paths.GameRootPath = Directory.CreateTempSubdirectory("elbevel").FullName;
            var png = Path.Combine(PluginFolder, "belrovik_shirt.png");   // a PNG placed next to ElbeVel.dll
            File.WriteAllBytes(png, Resource("ifk_shirt.png"));
            // The PNG has to exist only while the plug-in loads and the content is built; finally
            // removes it even when that fails.
            try
            {
                Plugin = new GameObject("BepInEx_Manager").AddComponent<ElbeVelPlugin>();
                StandInGame.Load();
            }
            finally { File.Delete(png); }
        }

        internal static byte[] Resource(string name)
        {
            // A resource missing under this prefix gives a null stream, and CopyTo then throws.
            using var stream = typeof(ElbeVelPlugin).Assembly.GetManifestResourceStream("ElbeVel.build." + name);
            var bytes = new MemoryStream();
            stream.CopyTo(bytes);
            return bytes.ToArray();
        }

        internal static Transform Prefab(string bodyName) { return BodyCatalog.FindBodyPrefab(bodyName).GetComponent<ModelLocator>().modelTransform; }

        /// <summary>the model of a body the game spawns</summary>
        internal static Transform Spawn(string bodyName)
        {
            // Prefab models sit under an inactive holder and never start; this copy does, which
            // raises onBodyStartGlobal for it.
            return UnityEngine.Object.Instantiate(BodyCatalog.FindBodyPrefab(bodyName)).GetComponent<ModelLocator>().modelTransform;
        }

        internal static Transform Bone(Transform model, string name) { return model.GetComponentsInChildren<Transform>(true).First(t => t.name == name); }

        /// <summary>the game applies the BELROVIK skin; returns the shirt that it spawned</summary>
        internal static SkinnedMeshRenderer WearBelrovik(Transform model)
        {
            var skins = model.GetComponent<ModelSkinController>();
            skins.ApplySkin(Array.FindIndex(skins.skins, s => s.nameToken == "BELROVIK"));
            return model.GetComponentInChildren<BelrovikShirtBinder>().GetComponent<SkinnedMeshRenderer>();
        }

        internal static readonly string[] ShirtBones = { "stomach", "chest", "upper_arm.l", "upper_arm.r" };

        /// <summary>the shirt hangs on the chest of this spawned model and is bound to this model's bones</summary>
        internal static void AssertOnItsOwnChest(Transform model, SkinnedMeshRenderer shirt)
        {
            Assert.Same(Bone(model, "chest"), shirt.transform.parent);
            Assert.Equal(ShirtBones, shirt.bones.Select(b => b.name));
            Assert.All(shirt.bones, b => Assert.Same(model.root, b.root));
        }

        internal static SkinnedMeshRenderer IfkShirt(Transform model) { return model.GetComponentInChildren<IfkShirtLink>().GetComponent<SkinnedMeshRenderer>(); }
    }
}
