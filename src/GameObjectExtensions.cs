/*
 * Two reflection and hierarchy helpers for Unity components and GameObjects.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace RoRGauntlet {
    public static class GameObjectExtensions {
        /// <summary>
        /// Copies only members declared on the exact runtime type, not inherited ones, and returns
        /// null if the two types differ. A property setter that throws is skipped silently, but a
        /// failing field assignment still throws.
        /// </summary>
        public static T GetCopyOf<T>(this Component comp, T other) where T : Component {
            Type type = comp.GetType();
            if(type != other.GetType()) return null;
            BindingFlags flags = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
            var properties = type.GetProperties(flags);
            foreach(var pi in properties) {
                if(pi.CanWrite) {
                    try {
                        pi.SetValue(comp, pi.GetValue(other, null), null);
                    } catch {}
                }
            }
            var fields = type.GetFields(flags);
            foreach(var fi in fields) {
                fi.SetValue(comp, fi.GetValue(other));
            }
            return comp as T;
        }
        
        public static GameObject FindObject(this GameObject parent, string name) {
            // The search covers the parent itself and inactive children, and it returns the first
            // exact name match or null.
            foreach (Transform transform in parent.GetComponentsInChildren<Transform>(true)) {
                if (transform.name == name) {
                    return transform.gameObject;
                }
            }
            return null;
        }
    }
}
