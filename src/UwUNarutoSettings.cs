/*
 * Declares the user-adjustable options for a player-model swap and loads them through a BepInEx
 * ConfigFile. The constructor binds each entry under one of four sections: the model's own
 * section, Rendering, Lighting and Debug. Each bind takes its value from the config file, or
 * writes the given default when the key is absent. Other code reads the current values through
 * each entry's Value property.
 */
using BepInEx.Configuration;

namespace Alranix.REPO.UwUNaruto
{
    /// <summary>
    /// Every field is readonly and bound exactly once in the constructor, so each holds its
    /// ConfigEntry for the lifetime of this object.
    /// </summary>
    internal sealed class UwUNarutoSettings
    {
        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<bool> HideOriginalPlayer;
        public readonly ConfigEntry<bool> ShowLocalPlayer;
        public readonly ConfigEntry<bool> ShowRemotePlayers;
        /// <summary>
        /// Float entries given an AcceptableValueRange are clamped by BepInEx when set, so a
        /// ModelScale of 5 in the file is read back as 3.
        /// </summary>
        public readonly ConfigEntry<float> ModelScale;
        public readonly ConfigEntry<float> HeightOffset;
        public readonly ConfigEntry<float> ForwardOffset;
        public readonly ConfigEntry<float> SideOffset;
        public readonly ConfigEntry<float> YawOffset;
        public readonly ConfigEntry<float> AnimationSpeed;
        public readonly ConfigEntry<bool> FixSkinTexture;
        public readonly ConfigEntry<bool> UnlitModel;
        public readonly ConfigEntry<bool> BrightenModel;
        public readonly ConfigEntry<float> BrightenIntensity;
        public readonly ConfigEntry<float> BrightenRange;
        public readonly ConfigEntry<bool> DebugLogs;

        public UwUNarutoSettings(ConfigFile config)
        {
            // Each entry is identified by its section plus its key, so renaming either one stores
            // the setting under a new entry and leaves any value already saved under the old one
            // unread.
            Enabled = config.Bind("Reina Kuroda", "Enabled", true, "Enable the Reina Kuroda player model swap.");
            HideOriginalPlayer = config.Bind("Reina Kuroda", "HideOriginalPlayer", true, "Hide the original R.E.P.O. player mesh while Reina Kuroda is active.");
            ShowLocalPlayer = config.Bind("Reina Kuroda", "ShowLocalPlayer", false, "Show Reina Kuroda on the local first-person player.");
            ShowRemotePlayers = config.Bind("Reina Kuroda", "ShowRemotePlayers", true, "Show Reina Kuroda on other players.");
            ModelScale = config.Bind("Reina Kuroda", "ModelScale", 1f, new ConfigDescription("Reina Kuroda model scale.", new AcceptableValueRange<float>(0.2f, 3f)));
            HeightOffset = config.Bind("Reina Kuroda", "HeightOffset", 0f, new ConfigDescription("Reina Kuroda vertical offset.", new AcceptableValueRange<float>(-2f, 2f)));
            ForwardOffset = config.Bind("Reina Kuroda", "ForwardOffset", 0f, new ConfigDescription("Reina Kuroda forward offset.", new AcceptableValueRange<float>(-2f, 2f)));
            SideOffset = config.Bind("Reina Kuroda", "SideOffset", 0f, new ConfigDescription("Reina Kuroda side offset.", new AcceptableValueRange<float>(-2f, 2f)));
            // The range -180 to 180 covers a full turn in either direction.
            YawOffset = config.Bind("Reina Kuroda", "YawOffset", 0f, new ConfigDescription("Reina Kuroda yaw offset.", new AcceptableValueRange<float>(-180f, 180f)));
            AnimationSpeed = config.Bind("Reina Kuroda", "AnimationSpeed", 1f, new ConfigDescription("Reina Kuroda animation speed.", new AcceptableValueRange<float>(0.1f, 3f)));
    // These entries are saved under the Rendering section rather than the model's section.
    FixSkinTexture = config.Bind("Rendering", "FixSkinTexture", true, "Replace Reina Kuroda's body texture with a repaired copy that fills the black regions her mesh maps onto. This is what removes the black patches on her body.");
    UnlitModel = config.Bind("Rendering", "UnlitModel", false, "Render Reina Kuroda with a flat unlit shader. Off keeps normal scene lighting. Only turn on if you want a flat, fully self-lit look.");
    BrightenModel = config.Bind("Lighting", "BrightenModel", false, "Attach a soft fill light rig so Reina Kuroda never goes black on her shaded side in dark rooms. Only used when UnlitModel is off.");
    // A value of 0 is allowed, so the fill light can be set to no strength at all.
    BrightenIntensity = config.Bind("Lighting", "BrightenIntensity", 1.6f, new ConfigDescription("Fill light strength. Raise if she still darkens in dim rooms, lower if she looks too bright.", new AcceptableValueRange<float>(0f, 6f)));
    BrightenRange = config.Bind("Lighting", "BrightenRange", 3.5f, new ConfigDescription("Fill light reach around Reina Kuroda.", new AcceptableValueRange<float>(1f, 10f)));
            // Defaults to false, so verbose diagnostics stay off unless enabled in the file.
            DebugLogs = config.Bind("Debug", "DebugLogs", false, "Logs verbose Reina Kuroda diagnostics.");
        }
    }
}
