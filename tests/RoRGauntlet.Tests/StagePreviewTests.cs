/*
 * Tests the stage preview panel that the run HUD adds to its left cluster. The panel is hidden at
 * first and shows a background. Its StageStack holds one "Preview" image per loadout stage, in
 * loadout order, followed by an ExpansionPanel. Tab swaps the panel with the ally cards. Every new
 * stage's HUD rebuilds the panel from the loadout in use at that time.
 */
using System.Linq;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace RoRGauntlet.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one at a time, so these never overlap with other
    /// tests that drive the same game.
    /// </summary>
    [Collection("game")]
    public sealed class StagePreviewTests
    {
        /// <summary>
        /// Transform.Find returns null when a level is missing, so a renamed node fails here with a
        /// NullReferenceException rather than an assertion.
        /// </summary>
        private static Transform Stack(HUD hud) => hud.mainContainer.transform.Find("MainUIArea").Find("LeftCluster").Find("StagePreviewPanel").Find("StageStack");

        [Fact]
        public void J25_TheScoreboardShowsTheLoadoutsStagesAndExpansionsInPlaceOfTheAllyCards()
        {
            Hub.StartRun("OPEN1", 1);
            Engine.Frame();
            HUD hud = HUD.readOnlyInstanceList.Last();
            GalmeTor.Loadout loadout = LoadoutHandler.Instance.GetLoadout(1);
            Transform left = hud.mainContainer.transform.Find("MainUIArea").Find("LeftCluster");
            GameObject panel = left.Find("StagePreviewPanel").gameObject;
            Assert.False(panel.activeSelf);
            Assert.NotNull(panel.transform.Find("Background"));
            Transform stack = Stack(hud);
            // Only names ending in "Preview" are kept, which leaves out the ExpansionPanel that
            // shares the stack.
            var previews = stack.Cast<Transform>().Where(t => t.name.EndsWith("Preview")).Select(t => t.GetComponent<Image>().sprite).ToArray();
            Assert.Equal(loadout.Stages.Select(s => SceneCatalog.GetSceneDefFromSceneName(s).previewTexture), previews.Select(p => (Texture)p.texture));
            // The previews must come first in the stack, one per stage, with Stage1 before Stage2.
            Assert.Equal(new[] { "Stage1Preview", "Stage2Preview" }, stack.Cast<Transform>().Take(2).Select(t => t.name));
            Engine.Frame();
            var icons = stack.Find("ExpansionPanel").Cast<Transform>().Select(t => t.GetComponent<Image>().sprite.texture.name).ToArray();
            Assert.Equal(new[] { "texExpansionIcon.png", "texExpansionIconDisabled.png", "texExpansionIcon.png" }, icons);

            // The first press shows the panel and hides AllyCardContainer, and the second press
            // restores both, so Tab acts as a toggle.
            Input.Press("Tab");
            Engine.Frame();
            Assert.True(panel.activeSelf);
            Assert.False(left.Find("AllyCardContainer").gameObject.activeSelf);
            Input.Press("Tab");
            Engine.Frame();
            Assert.False(panel.activeSelf);
            Assert.True(left.Find("AllyCardContainer").gameObject.activeSelf);

            // The next stage's HUD builds a fresh panel; with a loadout number matching no loadout it shows no stages.
            Object.FindObjectOfType<SceneExitController>().Begin();
            Engine.Frame();
            // The rebuilt panel for the following stage must show as many previews as the first
            // one did.
            Assert.Equal(previews.Length, Stack(HUD.readOnlyInstanceList.Last()).Cast<Transform>().Count(t => t.name.EndsWith("Preview")));
            Game.Type("set_loadout 9");
            try
            {
                Stage.Load(SceneCatalog.GetSceneDefFromSceneName("frozenwall"));
                Engine.Frame();
                Assert.Equal(new[] { "ExpansionPanel" }, Stack(HUD.readOnlyInstanceList.Last()).Cast<Transform>().Select(t => t.name));
            }
            finally
            {
                // Restoring loadout 1 and returning to the title runs even when an assertion
                // fails, so later tests start from the usual state.
                Game.Type("set_loadout 1");
                Hub.ToTitle();
            }
        }
    }
}
