// The host's part, played as BepInEx and Risk of Rain 2 play it (with the stand-in in stubs/):
// loads ElbeVel, loads the game, then spawns a Commando in its BELROVIK skin and a Titan.
using System;
using System.Linq;
using ElbeVel;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

new GameObject("BepInEx_Manager").AddComponent<ElbeVelPlugin>();   // BepInEx's chainloader puts the plug-in on a GameObject
StandInGame.Load();

foreach (var survivor in ContentManager.survivorDefs)
{
    var body = survivor.bodyPrefab.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();
    var display = survivor.displayPrefab.GetComponentInChildren<ModelSkinController>(true);
    Console.WriteLine($"{survivor.bodyPrefab.name} skins: {Names(body)}; on its display model: {Names(display)}");
}

var commando = Spawn("CommandoBody");
var skins = commando.GetComponent<ModelSkinController>();
// The skin is looked up by its name token rather than by position, because it is appended after
// whatever skins the body already has.
skins.ApplySkin(Array.FindIndex(skins.skins, s => s.nameToken == "BELROVIK"));
var shirt = commando.GetComponentInChildren<BelrovikShirtBinder>().GetComponent<SkinnedMeshRenderer>();
Console.WriteLine($"BELROVIK shirt hangs on {PathOf(shirt.transform.parent)}");
Console.WriteLine($"  bound to {string.Join(", ", shirt.bones.Select(PathOf))}");

var titan = Spawn("TitanBody");
// The explicit bool cast applies Unity's null check, so a model without the shirt prints False
// instead of throwing.
Console.WriteLine($"TitanBody wears the IFK shirt: {(bool)titan.GetComponentInChildren<IfkShirtLink>()}; "
    + $"its CharacterModel has {titan.GetComponent<CharacterModel>().baseRendererInfos.Length} renderers");

static Transform Spawn(string bodyName) => UnityEngine.Object.Instantiate(BodyCatalog.FindBodyPrefab(bodyName)).GetComponent<ModelLocator>().modelTransform;
static string Names(ModelSkinController c) => string.Join(", ", c.skins.Select(s => s.name));
// Recurses up to the scene root, so the result is the full path from the top, one name per level
// joined with "/".
static string PathOf(Transform t) => t.parent ? PathOf(t.parent) + "/" + t.name : t.name;
