/*
 * Checks the rules the plug-in's features rest on, one at a time: LoadAll's checks on its input,
 * BoneResolver's fallbacks along a path, how a boss shirt handles missing bones, and how
 * IfkShirtLink and BelrovikShirtBinder attach to a model. Tests that rename bones or empty
 * renderer infos change a shared prefab, so they undo the change in finally; spawns inside the try
 * see the change, and later tests see the prefab intact. Log assertions come after the finally,
 * because the log keeps its lines once written.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using RoR2;
using UnityEngine;
using Xunit;

namespace ElbeVel.Tests
{
    /// <summary>the rules those rest on</summary>
    public class RuleTests
    {
        /// <summary>
        /// The GZipStream must be disposed before ToArray so its last block and trailer are flushed
        /// into packed.
        /// </summary>
        static byte[] Gzip(byte[] raw)
        {
            var packed = new MemoryStream();
            using (var gzip = new GZipStream(packed, CompressionMode.Compress)) gzip.Write(raw);
            return packed.ToArray();
        }

        [Fact]
        public void LoadAll_refuses_a_bad_magic_and_a_cut_off_file()
        {
            // This input is valid gzip around a wrong header, so only LoadAll's own check can
            // reject it.
            Assert.Throws<InvalidDataException>(() => ShirtData.LoadAll(Gzip(Encoding.ASCII.GetBytes("BELROVIK2\0\0\0\0"))));
            var raw = new MemoryStream();
            // The packaged resource is unpacked, cut to its first half and packed again, so the
            // gzip is sound but the data ends early and reading runs past its end.
            new GZipStream(new MemoryStream(Host.Resource("ifk_shirts.bin")), CompressionMode.Decompress).CopyTo(raw);
            Assert.Throws<EndOfStreamException>(() => ShirtData.LoadAll(Gzip(raw.ToArray().Take((int)raw.Length / 2).ToArray())));
        }

        [Fact]
        public void BoneResolver_drops_leading_elements_then_finds_an_element_elsewhere_then_the_leaf_anywhere()
        {
            // The tree built here is root/x/y, root/x/c, root/x/a/b/c and root/a/b/c.
            var root = new GameObject("root").transform;
            Transform Add(Transform parent, string name)
            {
                var t = new GameObject(name).transform;
                t.SetParent(parent, false);
                return t;
            }
            var x = Add(root, "x");
            var y = Add(x, "y");
            Add(x, "c");   // met first by the leaf's name
            var elsewhere = Add(Add(Add(x, "a"), "b"), "c");   // met first by an element's name
            var c = Add(Add(Add(root, "a"), "b"), "c");
            // "old" matches nothing, so it is dropped and a/b/c is then found straight under root.
            Assert.Same(c, BoneResolver.Find(root, "old/a/b/c"));
            // After "old" is dropped, b/c is not under root, so b is looked for elsewhere and met
            // first at x/a/b, giving that c rather than root/a/b/c.
            Assert.Same(elsewhere, BoneResolver.Find(root, "old/b/c"));
            // z exists nowhere, so the leaf y is looked up anywhere in the tree.
            Assert.Same(y, BoneResolver.Find(root, "old/z/y"));
            // The leaf z exists nowhere either, so nothing is returned.
            Assert.Null(BoneResolver.Find(root, "old/z"));
        }

        [Fact]
        public void A_boss_with_more_than_half_of_its_bones_missing_stays_bare_with_one_warning()
        {
            // Three of the four shirt bones are renamed on the prefab, which the log reports as
            // 3/4 missing.
            var bones = new[] { "stomach", "upper_arm.l", "upper_arm.r" }.Select(n => Host.Bone(Host.Prefab("TitanGoldBody"), n)).ToArray();
            foreach (var b in bones) b.name += "_gone";
            try
            {
                Assert.Null(Host.Spawn("TitanGoldBody").GetComponentInChildren<IfkShirtLink>(true));
                // A second spawn with the same mismatch; the check below shows the warning still
                // appears only once.
                Host.Spawn("TitanGoldBody");
            }
            finally { foreach (var b in bones) b.name = b.name.Replace("_gone", ""); }
            Assert.Single(Host.Log.ToString().Split('\n'), l => l.Contains("TitanGoldBody: skeleton does not match (3/4 bones missing)"));
        }

        [Fact]
        public void A_boss_with_a_few_bones_missing_uses_its_spawn_bone_for_them()
        {
            // One shirt bone goes missing, and its slot is expected to hold the spawn bone, chest.
            var arm = Host.Bone(Host.Prefab("TitanBody"), "upper_arm.l");
            arm.name = "gone";
            try
            {
                var model = Host.Spawn("TitanBody");
                Assert.Same(Host.Bone(model, "chest"), Host.IfkShirt(model).bones[2]);
            }
            finally { arm.name = "upper_arm.l"; }
            Assert.Contains("TitanBody: 1 shirt bone(s) not found, using chest", Host.Log.ToString());
        }

        [Fact]
        public void A_boss_already_dressed_is_not_dressed_twice()
        {
            // The copy of a dressed root brings its shirt along, and its body starting again must
            // not add a second one.
            var copy = Object.Instantiate(Host.Spawn("TitanBody").root.gameObject);   // its body starts again, shirt and all
            Assert.Single(copy.GetComponentsInChildren<IfkShirtLink>(true));
        }

        [Fact]
        public void IfkShirtLink_registers_its_renderer_once_on_Start_or_when_the_skin_applies()
        {
            // On a model that has started, the link has already registered, so applying the skin
            // leaves 2 infos, not 3.
            var started = Host.Spawn("TitanBody");
            started.GetComponent<ModelSkinController>().ApplySkin(0);
            Assert.Equal(2, started.GetComponent<CharacterModel>().baseRendererInfos.Length);

            var prefab = Host.Prefab("TitanBody").GetComponent<CharacterModel>();
            var infos = prefab.baseRendererInfos;
            // Emptying the prefab's infos makes models whose renderers are only set up when the
            // skin applies.
            prefab.baseRendererInfos = new CharacterModel.RendererInfo[0];   // renderers not set up until the skin applies
            try
            {
                var model = Host.Spawn("TitanBody");
                var character = model.GetComponent<CharacterModel>();
                Assert.Empty(character.baseRendererInfos);
                // Applying twice checks that the renderer is added only once and that forceUpdate
                // ends up set.
                model.GetComponent<ModelSkinController>().ApplySkin(0);
                model.GetComponent<ModelSkinController>().ApplySkin(0);
                Assert.Same(Host.IfkShirt(model), Assert.Single(character.baseRendererInfos).renderer);
                Assert.True(character.forceUpdate);
            }
            finally { prefab.baseRendererInfos = infos; }
        }

        [Fact]
        public void BelrovikShirtBinder_takes_its_bones_from_the_registry_when_a_copy_has_none()
        {
            var model = Host.Spawn("CommandoBody");
            // The renderer has no bones, under a Clone name and parented on chest, so the binder
            // has to find the bones itself.
            var shirt = new GameObject("BelrovikShirt_CommandoBody(Clone)");
            shirt.transform.SetParent(Host.Bone(model, "chest"), false);
            var smr = shirt.AddComponent<SkinnedMeshRenderer>();
            shirt.AddComponent<BelrovikShirtBinder>();
            Assert.Equal(Host.ShirtBones, smr.bones.Select(b => b.name));
            Assert.Same(Host.Bone(model, "chest"), smr.rootBone);
        }

        [Fact]
        public void BelrovikShirtBinder_falls_back_to_the_shirts_parent_for_a_bone_not_found()
        {
            var model = Host.Spawn("CommandoBody");
            // Only the spawned model's bone is renamed, not the prefab's, so nothing needs
            // undoing.
            Host.Bone(model, "upper_arm.r").name = "gone";
            var shirt = Host.WearBelrovik(model);
            // The missing bone's slot 3 falls back to the shirt's parent transform.
            Assert.Same(shirt.transform.parent, shirt.bones[3]);
            // The warning names the model object the bones were searched under.
            Assert.Contains("1 bone(s) not found under mdlCommando", Host.Log.ToString());
        }
    }
}
