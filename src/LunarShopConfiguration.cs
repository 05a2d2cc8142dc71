/*
 * Reshapes lunar content for gauntlet runs while the component is enabled. When the Bazaar stage
 * begins on the server, it deactivates objects by name prefix. Each refresh of the run's lunar
 * drop lists is overwritten so LunarTrinket is the only lunar pickup. Before a scene exit starts,
 * every player's stock of that item, permanent and temporary, is reset.
 */
using UnityEngine;
using RoR2;

namespace RoRGauntlet
{
    //This script modifies the lunar shop things to be compatible with gauntlet.
    public sealed class LunarShopConfiguration : MonoBehaviour
    {
        void OnEnable()
        {
            Stage.onServerStageBegin += SetupBazaar;
            On.RoR2.Run.RefreshLunarCombinedDropList += OnRunOnRefreshLunarCombinedDropList;
            On.RoR2.SceneExitController.Begin += OnSceneExitControllerOnBegin;
        }

        void OnDisable()
        {
            Stage.onServerStageBegin -= SetupBazaar;
            On.RoR2.Run.RefreshLunarCombinedDropList -= OnRunOnRefreshLunarCombinedDropList;
            On.RoR2.SceneExitController.Begin -= OnSceneExitControllerOnBegin;
        }

        void SetupBazaar(Stage stage)
        {
            // Compares the base scene name, so any scene whose base is "bazaar" matches; a null
            // sceneDef yields null and fails the test.
            if ("bazaar" == stage.sceneDef?.baseSceneName)
            {
                //remove em last minute cuz I am too lazy to deal with hooking stuff.
                SetActive("LunarShopTerminal", false);
                SetActive("LunarTable", false);
                SetActive("LunarRecycler", false);
                SetActive("SeerStation", false);
            }
        }

        void OnRunOnRefreshLunarCombinedDropList(On.RoR2.Run.orig_RefreshLunarCombinedDropList orig, Run self)
        {
            orig(self);
            var trinketPickupIndex = PickupCatalog.FindPickupIndex(RoR2Content.Items.LunarTrinket.itemIndex);
            // Runs after orig, so the game's own list build is discarded; the equipment list is
            // left empty and the trinket goes only into the item and combined lists.
            self.availableLunarEquipmentDropList.Clear();
            self.availableLunarItemDropList.Clear();
            self.availableLunarCombinedDropList.Clear();
            self.availableLunarItemDropList.Add(trinketPickupIndex);
            self.availableLunarCombinedDropList.Add(trinketPickupIndex);
        }

        void OnSceneExitControllerOnBegin(On.RoR2.SceneExitController.orig_Begin orig, SceneExitController self)
        {
            ItemIndex trinketIndex = RoR2Content.Items.LunarTrinket.itemIndex;
            
            //get rid of all your trinkets
            foreach (var player in RoR2.PlayerCharacterMasterController.instances)
            {
                player.master.inventory.ResetItemPermanent(trinketIndex);
                player.master.inventory.ResetItemTemp(trinketIndex);
            }
            // The reset runs before orig, so inventories are already cleared when the exit begins.
            orig(self);
        }

        private static void SetActive(string name, bool state)
        {
            // FindObjectsOfType returns only active objects and scans the whole scene on each
            // call; matching is by prefix, so "SeerStation (1)" is caught too.
            foreach(GameObject statue in GameObject.FindObjectsOfType<GameObject>())
            {
                if (statue.name.StartsWith(name))
                {
                    statue.SetActive(state);
                }
            }
        }
    }
}
