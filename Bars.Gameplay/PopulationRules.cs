/*
 * Pure roster helpers: they place a 1–1000 slot as officer or inmate, give its meal wave, and
 * provide the stable string hash used to seed home rooms.
 */
using System;

namespace Bars.Gameplay;

public static class PopulationRules
{
    public static string RoleForSlot(int slot)
    {
        if (slot < 1 || slot > 1000) return null;
        // A slot is an officer when slot*48/1000 crosses an integer. Slot 21 gives 1 against 0, so
        // it is an officer; 48 of the 1000 slots are officers.
        return slot * 48 / 1000 > (slot - 1) * 48 / 1000 ? "Officer" : "Inmate";
    }
    public const int ChowHallCapacity = 96;
    public const int ChowMealWaves = 11;
    /// The meal wave a roster slot takes part in (1-based): 1..11.
    public static int MealWave(int slot) => Math.Min(ChowMealWaves, (Math.Max(1, Math.Min(1000, slot)) - 1) / ChowHallCapacity + 1);
    /// Deterministic non-cryptographic hash; stable across runs.
    public static uint StableHash(string value)
    {
        uint hash = 2166136261;
        for (int i = 0; i < value.Length; ++i)
        {
            uint code = value[i];
            if (char.IsHighSurrogate(value[i]) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
            {
                code = (uint)char.ConvertToUtf32(value[i], value[++i]);
            }
            hash = (hash ^ code) * 16777619;
        }
        return hash;
    }
}
