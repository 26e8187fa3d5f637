/*
 * Holds the plug-in's settings. The constructor binds twelve entries, each with a default and a
 * description, across the General, Behaviour and Size sections of the config file. The entries are
 * kept as public fields that other code reads through Value.
 */
using BepInEx.Configuration;

namespace ExampleEnemy.Configuration
{
    public class PluginConfig
    {
        /// <summary>
        /// These fields stay null until the constructor has bound them, so they must not be read
        /// before a PluginConfig exists.
        /// </summary>
        public ConfigEntry<int> Rarity;
        public ConfigEntry<bool> LightsOut;
        public ConfigEntry<bool> Humming;
        public ConfigEntry<int> FlashesUntilRage;
        public ConfigEntry<float> LungeChance;
        public ConfigEntry<float> DoorOpenTime;
        public ConfigEntry<bool> ClimbLadders;
        public ConfigEntry<bool> AutoSize;
        public ConfigEntry<float> SizeFraction;
        public ConfigEntry<float> SizeMin;
        public ConfigEntry<float> SizeMax;
        public ConfigEntry<float> SizeFixed;

        /// <summary>
        /// Each Bind returns the value stored under its section and key, or the default when there
        /// is none. A renamed key therefore starts again from its default and leaves the old value
        /// unused.
        /// </summary>
        public PluginConfig(ConfigFile cfg)
        {
            Rarity = cfg.Bind("General", "Rarity", 30, "How often the creature spawns, compared with the other enemies.");
            LightsOut = cfg.Bind("Behaviour", "LightsOut", false, "Turns off the facility's power when the creature spawns; it comes back when the creature dies.");
            Humming = cfg.Bind("Behaviour", "Humming", true, "The creature hums while it roams.");
            FlashesUntilRage = cfg.Bind("Behaviour", "FlashesUntilRage", 3, "Flashes with a flashlight until the creature enrages; 1 or less enrages on the first.");
            LungeChance = cfg.Bind("Behaviour", "LungeChance", 0.35f, "Chance each second that the creature lunges at a target between bite and lunge range.");
            DoorOpenTime = cfg.Bind("Behaviour", "DoorOpenTime", 2f, "Seconds the creature takes to open a door (0.3 to 10).");
            ClimbLadders = cfg.Bind("Behaviour", "ClimbLadders", true, "The creature climbs ladders.");
            AutoSize = cfg.Bind("Size", "AutoSize", true, "Sizes the creature to the ceiling height; otherwise SizeFixed is used.");
            SizeFraction = cfg.Bind("Size", "SizeFraction", 0.8f, "Share of the ceiling height the creature stands tall (0.3 to 1).");
            SizeMin = cfg.Bind("Size", "SizeMin", 1f, "Smallest scale of the creature.");
            SizeMax = cfg.Bind("Size", "SizeMax", 1.4f, "Largest scale of the creature.");
            SizeFixed = cfg.Bind("Size", "SizeFixed", 1.2f, "Scale used without AutoSize or when no ceiling is found.");
        }
    }
}
