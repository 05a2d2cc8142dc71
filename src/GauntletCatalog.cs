/*
 * Resolves a survivor's short name to its display-name token. A fixed table is checked first, then
 * the survivor catalog, and if neither matches the input is passed through.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace RoRGauntlet {
    public static class GauntletCatalog {
        /// <summary>
        /// Uses the default comparer, so keys are case-sensitive: "mult" maps to
        /// "TOOLBOT_BODY_NAME", but "Mult" falls through to the catalog search.
        /// </summary>
        static readonly Dictionary<string, string> LexicalToDisplayToken = new() {
            {"bandit", "BANDIT2_BODY_NAME"},
            {"captain", "CAPTAIN_BODY_NAME"},
            {"commando", "COMMANDO_BODY_NAME"},
            {"acrid", "CROCO_BODY_NAME"},
            {"engineer", "ENGI_BODY_NAME"},
            {"huntress", "HUNTRESS_BODY_NAME"},
            {"loader", "LOADER_BODY_NAME"},
            {"artificer", "MAGE_BODY_NAME"},
            {"mercenary", "MERC_BODY_NAME"},
            {"mult", "TOOLBOT_BODY_NAME"},
            {"rex", "TREEBOT_BODY_NAME"},
            {"railgunner", "RAILGUNNER_BODY_NAME"},
            {"viend", "VOIDSURVIVOR_BODY_NAME"},
            {"seeker", "SEEKER_BODY_NAME"},
            {"chef", "CHEF_BODY_NAME"},
            {"falseson", "FALSESON_BODY_NAME"}
        };

        public static string GetDisplayTokenFromLexicalName(string name) {
            if(LexicalToDisplayToken.TryGetValue(name, out string displayToken)) {
                return displayToken;
            }

            // This fallback ignores case and returns the first survivor whose cachedName matches.
            foreach (var survivorDef in SurvivorCatalog.allSurvivorDefs) {
                if (string.Equals(survivorDef.cachedName, name, StringComparison.OrdinalIgnoreCase)) {
                    return survivorDef.displayNameToken;
                }
            }

            // Unknown names come back unchanged rather than as null.
            return name;
        }
    }
}
