/*
 * Loads the mod's asset bundle from the plugin's folder and registers the resurrection effect with
 * the content system. Each bundled material whose shader name begins with Stubbed then gets the
 * real game shader, fetched through Addressables. Initialize is the entry point and turns any
 * failure into a logged warning. A rejected effect stops the load before any shader is swapped.
 * Cloud Remap materials first take default values from a stock lightning material and then get
 * their own values reapplied. Every swapped material is kept in swappedMaterials.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoRGauntlet
{
    internal static class Assets
    {
        public static GameObject lazarusResurrectionEffect;
        public static List<Material> swappedMaterials = new List<Material>();
        
        public static void Initialize(string infoLocation)
        {
            try
            {
                PopulateAssets(infoLocation);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning($"Failed to populate assets: {e}");
            }
        }

        private static void PopulateAssets(string infoLocation)
        {
            // GetDirectoryName can return null, and the empty-string fallback leaves only the
            // bundle name as a relative path.
            var assetBundle = AssetBundle.LoadFromFile(Path.Combine(Path.GetDirectoryName(infoLocation) ?? string.Empty, "belvidorassets"));
            
            lazarusResurrectionEffect = assetBundle.LoadAsset<GameObject>("LazarusWingsRez");
            if (!ContentAddition.AddEffect(lazarusResurrectionEffect))
            {
                Log.Error("lazarusResurrectionEffect is not valid.");
                return;
            }

            // Swap the shaders of stubbed materials
            foreach (var material in assetBundle.LoadAllAssets<Material>().Where(mat => mat.shader.name.StartsWith("Stubbed")).ToArray())
            {
                if (!material.shader.name.StartsWith("Stubbed"))
                {
                    Log.Warning($"The material {material} is invalid.");
                    continue;
                }
                // Each material is swapped in its own try, so one missing shader only logs an
                // error and the remaining materials are still processed.
                try
                {
                    SwapShader(material);
                }
                catch (System.Exception e)
                {
                    Log.Error($"Failed to swap shader of material {material}: {e}");
                }
            }
        }

        private static void SwapShader(Material material)
        {
            // First we select the correct shader by just stripping the first 7 characters and adding .shader
            // So Stubbed_Hopoo_Games_FX_Cloud_Intersection gets turned into Hopoo_Games_FX_Cloud_Intersection.shader
            var correctShader = Addressables.LoadAssetAsync<Shader>(material.shader.name.Substring("Stubbed".Length) + ".shader").WaitForCompletion();
            material.shader = correctShader;

            if (material.shader.name.Contains("Cloud Remap"))
            {
                // Referencing lightning blue since cloudbank is large so is its bundle size
                var defaultCloudMaterial = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matLightningLongBlue.mat").WaitForCompletion();
                // The mapper is built from the material before CopyPropertiesFromMaterial
                // overwrites it with the default's values, and SetMaterialValues then writes its
                // values back onto the same material.
                var mapper = new RuntimeCloudMaterialMapper(material);
                material.CopyPropertiesFromMaterial(defaultCloudMaterial);

                mapper.SetMaterialValues(ref material);
            }

            swappedMaterials.Add(material);
        }
    }
}
