/*
 * Records every property that a material's shader declares, reading each one with the getter that
 * matches its type, and later writes that record back onto a material with the matching setters.
 * The constructor has to run before the material's values are overwritten. After that,
 * SetMaterialValues can be called any number of times, on the same material or on another one.
 */
using System.Collections.Generic;
using UnityEngine;

namespace RoRGauntlet
{
    /// <summary>
    /// Remembers a material's own shader property values, so they can be written back after
    /// CopyPropertiesFromMaterial has replaced them with another material's.
    /// </summary>
    public sealed class RuntimeCloudMaterialMapper
    {
        private readonly List<(string name, ShaderPropertyType type, object value)> _values = new List<(string, ShaderPropertyType, object)>();

        public RuntimeCloudMaterialMapper(Material material)
        {
            Shader shader = material.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                string name = shader.GetPropertyName(i);
                ShaderPropertyType type = shader.GetPropertyType(i);
                // Every type other than Color, Vector and Texture is read as a float, so
                // SetMaterialValues can unbox each of those values as a float.
                object value = type switch
                {
                    ShaderPropertyType.Color => material.GetColor(name),
                    ShaderPropertyType.Vector => material.GetVector(name),
                    ShaderPropertyType.Texture => material.GetTexture(name),
                    _ => material.GetFloat(name),
                };
                _values.Add((name, type, value));
            }
        }

        /// <summary>
        /// Each property is written by name, so the target's own shader decides which names have
        /// any effect. The ref parameter is never reassigned; only the material object is changed.
        /// </summary>
        public void SetMaterialValues(ref Material material)
        {
            foreach (var (name, type, value) in _values)
            {
                switch (type)
                {
                    case ShaderPropertyType.Color:
                        material.SetColor(name, (Color)value);
                        break;
                    case ShaderPropertyType.Vector:
                        material.SetVector(name, (Vector4)value);
                        break;
                    case ShaderPropertyType.Texture:
                        material.SetTexture(name, (Texture)value);
                        break;
                    default:
                        material.SetFloat(name, (float)value);
                        break;
                }
            }
        }
    }
}
