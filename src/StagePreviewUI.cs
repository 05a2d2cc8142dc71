/*
 * Adds a panel to the HUD's left cluster that previews the stages of the current loadout and shows
 * each expansion's enabled or disabled icon. HUD.Awake is hooked to reset stored state, let the
 * HUD build itself, load the stage sprites and then build the panel hidden. The scoreboard hooks
 * show the panel and hide the ally cards while the scoreboard is open, then swap them back when it
 * closes. Expansion icons load through Addressables and may be assigned after the panel is built.
 */
using System.Collections.Generic;
using RoR2;
using RoR2.ExpansionManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace RoRGauntlet;

public sealed class StagePreviewUI : MonoBehaviour
{
    /// <summary>
    /// Filled by SetStagePreviews and read once while the panel is built. It is cleared on each
    /// HUD.Awake so sprites from an earlier HUD do not pile up.
    /// </summary>
    private readonly List<Sprite> stagePreviewImages = new();
    /// <summary>
    /// These point into the most recently awakened HUD. The scoreboard hooks null-check them
    /// because they are null until an Awake has built the panel.
    /// </summary>
    private GameObject stagePreviewPanel;
    private GameObject allyCardContainer;

    void OnEnable()
    {
        On.RoR2.UI.HUD.Awake += OnHUDOnAwake;
        On.RoR2.UI.HUD.ActivateScoreboard += OnActivateScoreboard;
        On.RoR2.UI.HUD.DeactivateScoreboard += OnDeactivateScoreboard;
    }

    void OnDisable()
    {
        On.RoR2.UI.HUD.Awake -= OnHUDOnAwake;
        On.RoR2.UI.HUD.ActivateScoreboard -= OnActivateScoreboard;
        On.RoR2.UI.HUD.DeactivateScoreboard -= OnDeactivateScoreboard;
    }

    void OnActivateScoreboard(On.RoR2.UI.HUD.orig_ActivateScoreboard orig, RoR2.UI.HUD self)
    {
        // orig runs first so the HUD's own scoreboard handling completes before the panel takes
        // the ally cards' place.
        orig(self);
        if (stagePreviewPanel != null)
        {
            stagePreviewPanel.SetActive(true);
        }

        if (allyCardContainer != null)
        {
            allyCardContainer.SetActive(false);
        }
    }

    void OnDeactivateScoreboard(On.RoR2.UI.HUD.orig_DeactivateScoreboard orig, RoR2.UI.HUD self)
    {
        // Mirrors OnActivateScoreboard: the panel hides and the ally cards return.
        orig(self);
        if (stagePreviewPanel != null)
        {
            stagePreviewPanel.SetActive(false);
        }

        if (allyCardContainer != null)
        {
            allyCardContainer.SetActive(true);
        }
    }

    void OnHUDOnAwake(On.RoR2.UI.HUD.orig_Awake orig, RoR2.UI.HUD self)
    {
        // Reset before orig so a new HUD never toggles objects belonging to the previous one.
        stagePreviewImages.Clear();
        stagePreviewPanel = null;
        allyCardContainer = null;

        orig(self);

        // Sprites are loaded before building because the loop below creates one preview Image per
        // sprite. With no loadout, the stack holds only the expansion icons.
        SetStagePreviews();
        GameObject mainUIArea = self.mainContainer.FindObject("MainUIArea");
        GameObject leftCluster = mainUIArea.FindObject("LeftCluster");
        allyCardContainer = leftCluster.FindObject("AllyCardContainer");
        if (leftCluster != null)
        {
            stagePreviewPanel = new GameObject("StagePreviewPanel");
            RectTransform stagePreviewPanelTransform = stagePreviewPanel.AddComponent<RectTransform>();
            HorizontalLayoutGroup stagePreviewPanelHLG = stagePreviewPanel.AddComponent<HorizontalLayoutGroup>();
            stagePreviewPanelTransform.SetParent(leftCluster.transform, false);
            // The panel stretches over the left cluster, reaches 150 units below and 15 above it,
            // and extends 5 units past each side.
            stagePreviewPanelTransform.anchorMin = new Vector2(0, 0);
            stagePreviewPanelTransform.anchorMax = new Vector2(1, 1);
            stagePreviewPanelTransform.offsetMin = new Vector2(-5, -150);
            stagePreviewPanelTransform.offsetMax = new Vector2(5, 15);
            stagePreviewPanelHLG.childControlWidth = true;
            stagePreviewPanelHLG.childControlHeight = true;
            stagePreviewPanelHLG.childForceExpandWidth = true;
            stagePreviewPanelHLG.childForceExpandHeight = true;
            stagePreviewPanelHLG.spacing = 10;
            // Built hidden; only OnActivateScoreboard shows it.
            stagePreviewPanel.SetActive(false);

            GameObject background = new GameObject("Background");
            RectTransform backgroundRect = background.AddComponent<RectTransform>();
            // Black at 75% opacity. ignoreLayout keeps this backdrop out of the horizontal layout,
            // and its offsets reach 10 units past the panel on every side.
            background.AddComponent<Image>().color = new Color(0.0f, 0.0f, 0.0f, 0.75f);
            background.AddComponent<LayoutElement>().ignoreLayout = true;
            backgroundRect.SetParent(stagePreviewPanel.transform, false);
            backgroundRect.anchorMin = Vector2.zero;
            backgroundRect.anchorMax = Vector2.one;
            backgroundRect.offsetMin = new Vector2(-10, -10);
            backgroundRect.offsetMax = new Vector2(10, 10);

            GameObject stageStackObject = new GameObject("StageStack");
            RectTransform stageStackRect = stageStackObject.AddComponent<RectTransform>();
            VerticalLayoutGroup stageStackVLG = stageStackObject.AddComponent<VerticalLayoutGroup>();
            stageStackRect.SetParent(stagePreviewPanel.transform, false);
            stageStackObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            stageStackVLG.spacing = 10;

            // Children are added in loadout order, so the vertical layout shows stage 1 at the
            // top.
            for (int i = 0; i < stagePreviewImages.Count; i++)
            {
                GameObject image = new GameObject($"Stage{i + 1}Preview");
                RectTransform imageRectTransform = image.AddComponent<RectTransform>();
                LayoutElement layoutElement = image.AddComponent<LayoutElement>();
                imageRectTransform.SetParent(stageStackObject.transform, false);
                imageRectTransform.sizeDelta = new Vector2(216, 130); // Width and Height
                layoutElement.preferredHeight = 100;
                Image previewImage = image.AddComponent<Image>();
                previewImage.sprite = stagePreviewImages[i];
            }

            GameObject expansionIconPanel = new GameObject("ExpansionPanel");
            RectTransform expansionIconPanelRect = expansionIconPanel.AddComponent<RectTransform>();
            HorizontalLayoutGroup expansionIconPanelHLG = expansionIconPanel.AddComponent<HorizontalLayoutGroup>();
            LayoutElement expansionIconPanelLayoutElement = expansionIconPanel.AddComponent<LayoutElement>();
            expansionIconPanelRect.anchorMin = new Vector2(0, 0);
            expansionIconPanelRect.anchorMax = new Vector2(1, 1);
            expansionIconPanelRect.offsetMin = Vector2.zero;
            expansionIconPanelRect.offsetMax = Vector2.zero;
            expansionIconPanelHLG.spacing = 4;
            expansionIconPanelHLG.padding = new RectOffset(2, 2, 2, 2);
            expansionIconPanelHLG.childAlignment = TextAnchor.MiddleCenter;
            expansionIconPanelHLG.childControlWidth = false;
            expansionIconPanelHLG.childControlHeight = false;
            expansionIconPanelHLG.childForceExpandWidth = false;
            expansionIconPanelHLG.childForceExpandHeight = false;
            expansionIconPanelLayoutElement.preferredHeight = 30;
            expansionIconPanel.AddComponent<LayoutElement>().flexibleWidth = 1;
            // Every catalogued expansion gets an icon. The enabled or disabled sprite reference is
            // chosen by whether the current run has that expansion enabled.
            var expansionDefs = ExpansionCatalog.expansionDefs;
            foreach (ExpansionDef expansionDef in expansionDefs)
            {
                GameObject expansionIconObject = new GameObject($"{expansionDef.name}Icon");
                RectTransform expansionIconRect = expansionIconObject.AddComponent<RectTransform>();
                expansionIconRect.SetParent(expansionIconPanel.transform, false);
                expansionIconRect.sizeDelta = new Vector2(36, 36);
                Image expansionIconImage = expansionIconObject.AddComponent<Image>();
                expansionIconImage.color = Color.white;
                expansionIconImage.preserveAspect = true;
                var iconReference = Run.instance.IsExpansionEnabled(expansionDef) ? expansionDef.iconSpriteReference : expansionDef.disabledIconSpriteReference;
                AssignIcon(expansionIconImage, iconReference);
            }

            // Parented last, so the icon row sits below the stage previews in the vertical stack.
            expansionIconPanelRect.SetParent(stageStackObject.transform, false);
        }
    }

    /// <summary>
    /// Puts an Addressables sprite on image. It uses the already loaded asset when present;
    /// otherwise it reuses the reference's existing load handle or starts a load. A pending load
    /// assigns the sprite on completion, and a failed load leaves the white image without a sprite.
    /// </summary>
    private static void AssignIcon(Image image, AssetReference reference)
    {
        if (reference == null || !reference.RuntimeKeyIsValid())
        {
            Log.Warning("Missing icon reference for expansion.");
            return;
        }

        if (reference.Asset is Sprite cachedSprite)
        {
            image.sprite = cachedSprite;
            return;
        }

        // Reusing a valid handle avoids a second LoadAssetAsync on the same AssetReference, which
        // Addressables rejects.
        AsyncOperationHandle<Sprite> handle = reference.OperationHandle.IsValid()
            ? reference.OperationHandle.Convert<Sprite>()
            : reference.LoadAssetAsync<Sprite>();

        if (!handle.IsValid())
        {
            Log.Warning("Invalid icon handle for expansion.");
            return;
        }

        if (handle.IsDone)
        {
            if (handle.Status == AsyncOperationStatus.Succeeded)
            {
                image.sprite = handle.Result;
            }
        }
        else
        {
            // The callback captures image, so the sprite lands on the right icon even if it
            // arrives after the panel is built.
            handle.Completed += operation =>
            {
                if (operation.Status == AsyncOperationStatus.Succeeded)
                {
                    image.sprite = handle.Result;
                }
            };
        }
    }

    /// <summary>
    /// Appends one sprite per stage name of the current loadout to stagePreviewImages. It does not
    /// clear the list; OnHUDOnAwake does that before calling it.
    /// </summary>
    public void SetStagePreviews()
    {
        GalmeTor.Loadout loadout = LoadoutHandler.Instance.GetLoadout(Main.CurrentLoadout.Value);

        if (loadout == null)
        {
            return;
        }

        for (int i = 0; i < loadout.Stages.Count; i++)
        {
            // Each stage name is resolved through SceneCatalog to its scene's preview texture.
            Texture stagePreviewTexture = SceneCatalog.GetSceneDefFromSceneName(loadout.Stages[i]).previewTexture;
            Sprite stagePreviewSprite = TextureToSprite(stagePreviewTexture);
            stagePreviewImages.Add(stagePreviewSprite);
        }
    }

    /// <summary>
    /// Sprite.Create takes a Texture2D, so the texture is cast. The sprite covers the whole texture
    /// with a centred pivot.
    /// </summary>
    private static Sprite TextureToSprite(Texture texture)
    {
        Texture2D texture2D = (Texture2D)texture;

        return Sprite.Create(
            texture2D,
            new Rect(0.0f, 0.0f, texture2D.width, texture2D.height),
            new Vector2(0.5f, 0.5f)
        );
    }
}
