// Stand-in for Risk of Rain 2 loading its content (not rebuilt): the bodies, survivors and the body
// material ElbeVel goes through, built in code. Every other body of the data files is absent, as DLC content can be.
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public static class StandInGame
    {
        /// <summary>loads the content, then makes the catalogs available in the game's order: bodies, then skins</summary>
        public static void Load()
        {
            var holder = new GameObject("GameContent");
            holder.SetActive(false);   // prefabs: only spawned copies start
            var body = new Material("matCommandoDualies", "_MainTex", "_Color", "_EmTex", "_NormalTex", "_EmPower", "_EmColor",
                "_Cull", "_LimbRemovalOn", "_SpecularStrength", "_SpecularExponent", "_Smoothness");
            body.keywords.Add("LIMBREMOVAL");
            Addressables.assets["RoR2/Base/Commando/matCommandoDualies.mat"] = body;

            var commando = Body(holder, "CommandoBody", "Commando");
            var huntress = Body(holder, "HuntressBody", "Huntress");
            var commandoDisplay = Child(holder.transform, "CommandoDisplay");
            Model(commandoDisplay.transform, "mdlCommandoDisplay", "Commando");   // own skeleton and default skin
            var huntressDisplay = Child(holder.transform, "HuntressDisplay");
            Model(huntressDisplay.transform, "mdlHuntressDisplay", "Huntress").GetComponent<ModelSkinController>().skins =
                new[] { huntress.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins[0] };
            ContentManager.survivorDefs = new[] { Survivor(commando, commandoDisplay), Survivor(huntress, huntressDisplay) };

            BodyCatalog.SetBodyPrefabs(new[] { commando, huntress, Body(holder, "TitanBody", "Titan"), Body(holder, "TitanGoldBody", "Titan") });
            SkinCatalog.availability.MakeAvailable();
        }

        static GameObject Body(GameObject holder, string name, string armature)
        {
            var body = Child(holder.transform, name);
            body.AddComponent<CharacterBody>();
            body.AddComponent<ModelLocator>().modelTransform = Model(body.transform, "mdl" + armature, armature).transform;
            return body;
        }

        /// <summary>a model with one renderer, a default skin rooted at it and the skeleton the shirt data names</summary>
        static GameObject Model(Transform parent, string name, string armature)
        {
            var model = Child(parent, name);
            foreach (var bone in new[] { "upper_arm.l", "upper_arm.r", "Vest" })
            {
                var t = model.transform;
                foreach (var part in (armature + "Armature/ROOT/base/stomach/chest/" + bone).Split('/'))
                    t = t.Find(part) ?? Child(t, part).transform;
            }
            var renderer = Child(model.transform, name + "Mesh").AddComponent<SkinnedMeshRenderer>();
            model.AddComponent<CharacterModel>().baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer } };
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + armature + "Default";
            skin.rootObject = model;
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
            return model;
        }

        static GameObject Child(Transform parent, string name)
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent, false);
            return child;
        }

        static SurvivorDef Survivor(GameObject body, GameObject display)
        {
            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.bodyPrefab = body;
            survivor.displayPrefab = display;
            return survivor;
        }
    }
}
