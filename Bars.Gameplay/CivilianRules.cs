/*
 * Answers questions about the civilians catalog: which kinds are present at a moment or in a room,
 * whether a meeting is privileged there, where a kind is screened and whether it is escorted. A
 * null catalog is treated as having no kinds.
 */
using System;
using System.Linq;

namespace Bars.Gameplay
{
    // The non-prisoner, non-officer people in the building, and which of
    // those are actually in the building for a given moment, in a given
    // room.
    public static class CivilianRules
    {
        public static CivilianKind[] Present(CiviliansCatalog catalog, int momentIndex)
        {
            var kinds = catalog?.kinds ?? Array.Empty<CivilianKind>();
            return kinds.Where(k => k.moments.Contains(momentIndex)).ToArray();
        }

        public static CivilianKind[] In(CiviliansCatalog catalog, string roomId, int momentIndex)
        {
            return Present(catalog, momentIndex).Where(k => k.rooms.Contains(roomId)).ToArray();
        }

        public static bool Privileged(CiviliansCatalog catalog, string kindId, string roomId)
        {
            var kind = catalog?.Kind(kindId);
            // Privilege holds only in a room the kind itself works in.
            return kind != null && kind.privileged && kind.rooms.Contains(roomId);
        }

        public static string ScreenedAt(CiviliansCatalog catalog, string kindId) { return catalog?.Kind(kindId)?.screenedAt ?? ""; }
        /// <summary>
        /// An unknown kind or null catalog is unescorted and has an empty screening room.
        /// </summary>
        public static bool Escorted(CiviliansCatalog catalog, string kindId) { return catalog?.Kind(kindId)?.escorted == true; }

        public static string[] RoomsWithCivilians(CiviliansCatalog catalog)
        {
            var kinds = catalog?.kinds ?? Array.Empty<CivilianKind>();
            return kinds.SelectMany(k => k.rooms).Distinct().OrderBy(r => r, StringComparer.Ordinal).ToArray();
        }
    }
}
