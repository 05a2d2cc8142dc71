// Stand-in for the survivors' models and body state machines in the game's content: each survivor
// body has a model (named as the game names it) with the bones item displays hang from and its own
// display rule set, and a body state machine that spawns it and then runs its main state.
using System.Linq;
using EntityStates;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2
{
    internal static partial class Content
    {
        private static void RegisterLazarus()
        {
            foreach (GameObject body in ContentManager.bodyPrefabs.Where(b => ContentManager.survivorDefs.Any(s => s.bodyPrefab == b)))
            {
                string name = body.name == "CommandoBody" ? "CommandoDualies" : body.name == "RailgunnerBody" ? "RailGunner" : body.name.Replace("Body", "");
                GameObject model = Engine.Prefab("mdl" + name, go =>
                {
                    new GameObject("Chest").transform.SetParent(go.transform, false);
                    new GameObject("HeadBase").transform.SetParent(go.transform, false);
                }, typeof(CharacterModel));
                model.transform.SetParent(body.transform, false);
                model.GetComponent<CharacterModel>().body = body.GetComponent<CharacterBody>();
                model.GetComponent<CharacterModel>().itemDisplayRuleSet = Def<ItemDisplayRuleSet>("idrs" + name);
                var machine = body.AddComponent<EntityStateMachine>();
                machine.customName = "Body";
                machine.initialStateType = new SerializableEntityStateType(typeof(SpawnTeleporterState));
                machine.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            }
        }
    }
}
