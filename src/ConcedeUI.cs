/*
 * Adds a Concede Run button to every pause screen as it wakes, by cloning the first skinned button
 * under it and sending the clone's clicks to ConcedeService.
 */
using RoR2.UI;
using RoR2.UI.SkinControllers;
using UnityEngine;
using UnityEngine.UI;
using ScrollableLobbyUI;
using BepInEx.Configuration;

namespace RoRGauntlet
{
    public sealed class ConcedeUI : MonoBehaviour
    {
        private readonly ConcedeService _concedeService = new ConcedeService();
        
        public void OnEnable()
        {
            On.RoR2.UI.PauseScreenController.Awake += PauseScreenControllerOnAwake;
        }

        public void OnDisable()
        {
            On.RoR2.UI.PauseScreenController.Awake -= PauseScreenControllerOnAwake;
        }

        private void PauseScreenControllerOnAwake(On.RoR2.UI.PauseScreenController.orig_Awake orig, PauseScreenController self)
        {
            // The original Awake runs first so the menu's buttons exist before one is copied.
            orig.Invoke(self);

            ButtonSkinController buttonController = self.GetComponentInChildren<ButtonSkinController>();
            if (!buttonController)
            {
                Debug.LogWarning("Failed to get button skin controller");
                return;
            }

            GameObject buttonGO = buttonController.gameObject;
            // Sharing the source's parent places the copy in the same button layout.
            GameObject concedeButtonGO = Object.Instantiate(buttonGO, buttonGO.transform.parent);
            concedeButtonGO.name = "Concede Button";
            if (concedeButtonGO.TryGetComponent(out LanguageTextMeshController textController))
            {
                textController.token = "Concede Run";
            }
            
            // Without an HGButton the clone cannot be wired, so it is removed rather than left
            // inert.
            if (!concedeButtonGO.TryGetComponent(out HGButton hgButton))
            {
                Debug.LogWarning("Failed to setup concede button");
                Object.Destroy(concedeButtonGO);
                return;
            }

            // A new event drops the listeners copied from the source button, so the clone only
            // concedes.
            hgButton.onClick = new Button.ButtonClickedEvent();
            hgButton.onClick.AddListener(() =>
            {
                _concedeService.ConcedeGame(self);
            });
        }
    }
}
