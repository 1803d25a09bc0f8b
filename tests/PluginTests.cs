/*
 * Checks each feature of the plug-in end to end through a shared Host that has already loaded it,
 * reading its log, the config file on disk, the prefabs it changed and freshly spawned models.
 * Every test relies on that load having run first, since the log lines, the bound config and the
 * added skins all come from it. Spawned models are new instances, so checks on their bones show
 * what the skin or boss code did at spawn time rather than on the prefab.
 */
using System.IO;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using Xunit;

namespace ElbeVel.Tests
{
    /// <summary>one test for each thing the plug-in does</summary>
    public class PluginTests
    {
        [Fact]
        public void Load_reads_both_data_sets_and_binds_the_config()
        {
            // Both counts come from the packaged data sets; the last test reads the same 13
            // straight from the resource.
            Assert.Contains("Loaded 13 BELROVIK shirt meshes.", Host.Log.ToString());
            Assert.Contains("Loaded 3 IFK boss shirt meshes.", Host.Log.ToString());
            // Binding writes the config to disk, so the file itself shows the section and the key
            // at its default.
            var config = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "obdetix.elbevel.cfg"));
            Assert.Contains("[Bosses]", config);
            Assert.Contains("IFKShirts = True", config);
        }

        [Fact]
        public void Survivor_skins_go_on_the_body_and_at_the_same_index_on_the_display_model()
        {
            // The BELROVIK skin is expected at index 1 on the body and at that same index on the
            // display model below.
            var skin = Host.Prefab("CommandoBody").GetComponent<ModelSkinController>().skins[1];
            Assert.Equal("BELROVIK", skin.nameToken);
            Assert.NotNull(skin.icon);
            // The first activation spawns the shirt on the chest bone; the second hides the Vest
            // object.
            var acts = skin.skinDefParams.gameObjectActivations;
            Assert.True(acts[0].spawnPrefabOnModelObject);
            Assert.Equal("chest", acts[0].gameObject.name);
            Assert.Equal("Vest", acts[1].gameObject.name);
            Assert.False(acts[1].shouldActivate);

            // The Commando display gets a skin of its own rooted on the display object, while the
            // Huntress display holds the very same skin object as its body.
            var commandoDisplay = ContentManager.survivorDefs[0].displayPrefab.GetComponentInChildren<ModelSkinController>(true);
            Assert.Equal("skinCommandoBodyBELROVIKDisplay", commandoDisplay.skins[1].name);   // its own default skin: a copy of its own
            Assert.Same(commandoDisplay.gameObject, commandoDisplay.skins[1].rootObject);
            var huntressDisplay = ContentManager.survivorDefs[1].displayPrefab.GetComponentInChildren<ModelSkinController>(true);
            Assert.Same(Host.Prefab("HuntressBody").GetComponent<ModelSkinController>().skins[1], huntressDisplay.skins[1]);
            // A body that is not found is logged and skipped, which is why only 2 survivors get
            // the skin.
            Assert.Contains("Bandit2Body not found (DLC content not present?) - skipping.", Host.Log.ToString());
            Assert.Contains("Added BELROVIK skin to 2 survivors.", Host.Log.ToString());
        }

        [Fact]
        public void The_applied_skin_binds_the_shirt_to_the_spawned_models_own_bones()
        {
            // The checks use a new instance, so they prove the shirt is bound to that instance's
            // bones and not the prefab's.
            var model = Host.Spawn("CommandoBody");
            var shirt = Host.WearBelrovik(model);
            Host.AssertOnItsOwnChest(model, shirt);
            Assert.Same(Host.Bone(model, "chest"), shirt.rootBone);
            Assert.False(Host.Bone(model, "Vest").gameObject.activeSelf);
        }

        [Fact]
        public void A_spawned_boss_wears_the_IFK_shirt_on_its_own_bones()
        {
            var model = Host.Spawn("TitanBody");
            var shirt = Host.IfkShirt(model);
            Host.AssertOnItsOwnChest(model, shirt);
            // Two renderer infos are expected: the model's own and the shirt at index 1.
            var infos = model.GetComponent<CharacterModel>().baseRendererInfos;
            Assert.Equal(2, infos.Length);
            Assert.Same(shirt, infos[1].renderer);
        }

        [Fact]
        public void IFKShirts_false_leaves_bosses_spawned_after_it_bare()
        {
            // Binding the same section and key returns the plug-in's own entry, so setting it here
            // changes what the plug-in reads at the next spawn; it is set back to true in finally
            // so later bosses are dressed again.
            var entry = Host.Plugin.Config.Bind("Bosses", "IFKShirts", true, "");
            entry.Value = false;
            try { Assert.Null(Host.Spawn("TitanBody").GetComponentInChildren<IfkShirtLink>(true)); }
            finally { entry.Value = true; }
        }

        [Fact]
        public void A_PNG_next_to_the_dll_replaces_the_embedded_texture()
        {
            // The log gives the full path of the PNG in the plug-in folder.
            Assert.Contains("Using texture from " + Path.Combine(Host.PluginFolder, "belrovik_shirt.png"), Host.Log.ToString());
            var shirt = Host.WearBelrovik(Host.Spawn("CommandoBody"));
            Assert.Equal(32, shirt.sharedMaterial.mainTexture.width);   // the placed PNG; the embedded one is 16 wide
        }

        [Fact]
        public void LoadAll_and_BuildMesh_read_the_packaged_shirts_and_Find_takes_their_paths()
        {
            // LoadAll takes the gzip-compressed bytes of the packaged resource.
            var shirts = ShirtData.LoadAll(Host.Resource("elbevel.bin"));
            Assert.Equal(13, shirts.Count);
            Assert.Equal("CommandoBody", shirts[0].bodyName);
            var mesh = shirts[0].BuildMesh();
            // 96 triangle indices make 32 triangles, three indices each.
            Assert.Equal(27, mesh.vertices.Length);
            Assert.Equal(96, mesh.triangles.Length);
            // Row 1, column 3 of a Unity matrix is its y translation, so this checks the second
            // bind pose's y offset.
            Assert.Equal(-1.4f, mesh.bindposes[1][1, 3]);
            var model = Host.Spawn("CommandoBody");
            // The shirt's spawnPath resolves on a spawned model to the same chest bone the skin
            // uses.
            Assert.Same(Host.Bone(model, "chest"), BoneResolver.Find(model, shirts[0].spawnPath));
        }
    }
}
