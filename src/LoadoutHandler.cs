using BepInEx.Logging;
using GalmeTor;
using System.Collections.Generic;
using System.Linq;

namespace RoRGauntlet
{
    public sealed class LoadoutHandler
    {
        /// <summary>
        /// Log source is per instance, but only the single Instance is ever created here.
        /// </summary>
        private readonly ManualLogSource _log = BepInEx.Logging.Logger.CreateLogSource(nameof(LoadoutHandler));

        public static LoadoutHandler Instance { get; } = new LoadoutHandler();
        /// <summary>
        /// Stays null until RegisterRace is called.
        /// </summary>
        public Race Race { get; private set; }

        /// <summary>
        /// Loadout numbers are 1-based Ids, the ones the survivor icons set in the lobby.
        /// Returns null when no Id matches, and when no race is registered.
        /// </summary>
        public Loadout GetLoadout(int loadoutNumber)
        {
            _log.LogInfo($"GetLoadout({loadoutNumber})");
            Loadout loadout = null;
            // Numbers above the loadout count skip the search. Example: with 3 loadouts, 4 is
            // rejected at once and logged as out of bounds.
            if (loadoutNumber <= GetLoadouts().Count)
            {
                loadout = GetLoadouts().FirstOrDefault(l => l.Id == loadoutNumber);
                _log.LogDebug($"Found Loadout : {loadout}");
            }
            if (loadout == null)
                _log.LogWarning($"`{loadoutNumber}` not found or out of bounds of {GetLoadouts().Count} loadout(s)");
            return loadout;
        }

        /// <summary>
        /// Safe before any race is registered. With no race it returns a new empty list each call,
        /// so adding to it changes nothing.
        /// </summary>
        public List<Loadout> GetLoadouts() => Race?.Loadouts ?? new List<Loadout>();

        public void RegisterRace(Race race)
        {
            // The whole race is serialized on every registration, even when debug logging is off.
            _log.LogDebug("Keeping track of race : " + Serializer.ToJson(race));
            Race = race;
        }
    }
}
