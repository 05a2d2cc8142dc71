/*
 * Checks how the plug-in handles the moon2 arena: bodies spawned above it that then drop are moved
 * back over their spawn point, while bodies spawned below it, spawned while the gauntlet is off,
 * or spawned on another stage are left where they fell. It also checks that the Brother's prefab
 * carries IgnoreFallDamage only while the gauntlet is on. Each test steps frames through Engine
 * and switches the plug-in through Main.instance, then puts it back, because the tests share one
 * game.
 */
using RoR2;
using RoR2.UI.MainMenu;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;
using Xunit;

namespace RoRGauntlet.Tests
{
    /// <summary>The final boss's arena on moon2.</summary>
    [Collection("game")]
    public sealed class ArenaTests
    {
        /// <summary>
        /// Instantiates the prefab at x 3, z 4 and the given height, and the asserts compare
        /// results against these spawn heights.
        /// </summary>
        private static GameObject Spawn(string address, float y) =>
            Object.Instantiate(Addressables.LoadAssetAsync<GameObject>(address).WaitForCompletion(), new Vector3(3, y, 4), Quaternion.identity);

        [Fact]
        public void J35_BodiesFallingOutOfTheMoonArenaArePutBackAboveTheirStart()
        {
            Engine.Frames(2);
            SceneManager.LoadScene("moon2");
            try
            {
                GameObject brother = Spawn("RoR2/Base/Brother/BrotherBody.prefab", 500);
                GameObject larva = Spawn("RoR2/DLC1/AcidLarva/AcidLarvaBody.prefab", 460);
                GameObject low = Spawn("RoR2/Base/Brother/BrotherBody.prefab", 400);
                // All three bodies drop to y 480 at once. Bodies spawned at 500 and 460 start
                // above that height and the one at 400 starts below it, which is the difference
                // the asserts test.
                brother.transform.position = larva.transform.position = low.transform.position = new Vector3(3, 480, 4);
                Engine.Frame();
                // Restored bodies land seven units over their own spawn height, for both the
                // Brother and the larva: 500 gives 507 and 460 gives 467.
                Assert.Equal(new Vector3(3, 507, 4), brother.transform.position);
                Assert.Equal(467, larva.transform.position.y);
                Assert.Equal(480, low.transform.position.y); // started below the arena: not contained

                Main.instance.DisableGauntlet();
                Engine.Frame();
                // off is spawned while the gauntlet is disabled and still stays at 480 after it is
                // enabled again, so only bodies spawned while it is on are tracked.
                GameObject off = Spawn("RoR2/Base/Brother/BrotherBody.prefab", 500);
                Main.instance.EnableGauntlet();
                GameObject on = Spawn("RoR2/Base/Brother/BrotherBody.prefab", 500);
                off.transform.position = on.transform.position = new Vector3(3, 480, 4);
                Engine.Frame();
                Assert.Equal(480, off.transform.position.y);
                Assert.Equal(507, on.transform.position.y);

                // After the stage changes, the same drop is left alone.
                SceneManager.LoadScene("golemplains");
                GameObject elsewhere = Spawn("RoR2/Base/Brother/BrotherBody.prefab", 500);
                elsewhere.transform.position = new Vector3(3, 480, 4);
                Engine.Frame();
                Assert.Equal(480, elsewhere.transform.position.y);
            }
            finally
            {
                // This runs even when an assertion fails, so later tests in the shared game start
                // with the gauntlet on and the title screen shown.
                Main.instance.EnableGauntlet();
                MainMenuController.ShowTitleScreen();
            }
        }

        [Fact]
        public void J36_TheBrotherIgnoresFallDamageWhileRaceFeaturesAreOn()
        {
            Engine.Frame();
            var body = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Brother/BrotherBody.prefab").WaitForCompletion().GetComponent<CharacterBody>();
            Assert.True(body.bodyFlags.HasFlag(CharacterBody.BodyFlags.IgnoreFallDamage));
            Main.instance.DisableGauntlet();
            Assert.False(body.bodyFlags.HasFlag(CharacterBody.BodyFlags.IgnoreFallDamage));
            Main.instance.EnableGauntlet();
            // Disabling is checked at once, but re-enabling gets three frames before the flag must
            // be back.
            Engine.Frames(3);
            Assert.True(body.bodyFlags.HasFlag(CharacterBody.BodyFlags.IgnoreFallDamage));
        }
    }
}
