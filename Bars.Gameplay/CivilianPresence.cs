/*
 * Works out which civilians to show in a room at a moment, where to stand them and which model and
 * id each uses. It builds on CivilianRules.In and adds an ordinary visitor in the family
 * visitation rooms.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bars.Gameplay
{
    public static class CivilianPresence
    {
        public const string Visitor = "visitor";

        /// <summary>
        /// An unknown kind yields the default tuple, so its model is null.
        /// </summary>
        public static string ModelFor(string kind) { return Models.FirstOrDefault(m => m.kind == kind).model; }
        public static string IdOf(string kind) { return "civilian:" + kind; }

        public static readonly string[] FamilyVisitRooms =
            { "visitation-main-hall", "visitation-family-booths", "visitation-children-area" };

        // Which civilian kinds are in the given room for this moment; the
        // family visitation rooms always add an ordinary visitor.
        public static string[] Drawn(CiviliansCatalog catalog, string roomId, int momentIndex)
        {
            // Moments outside 0..4 or an empty room id draw nobody.
            if (momentIndex < 0 || momentIndex > 4 || string.IsNullOrEmpty(roomId)) return Array.Empty<string>();
            var ids = new List<string>(CivilianRules.In(catalog, roomId, momentIndex).Select(k => k.id));
            if (Array.IndexOf(FamilyVisitRooms, roomId) >= 0) ids.Add(Visitor);
            return ids.ToArray();
        }

        // The spot for the nth of n civilians, spread evenly across the room.
        public static RoomPoint PointFor(int index, int count)
        {
            // x stays strictly between 0.25 and 0.75: a lone civilian stands at 0.5, the first of
            // three at 0.375; y is always 0.20.
            return new RoomPoint(0.25f + 0.5f * (index + 1) / (count + 1), 0.20f);
        }

        public static readonly (string kind, string model, string role)[] Models = {
            ("attorney", "attorney_m01", "civilian-attorney"),
            ("medical", "medical_f01", "civilian-medical"),
            ("chaplain", "chaplain_m01", "civilian-chaplain"),
            ("teacher", "teacher_f01", "civilian-teacher"),
            ("contractor", "contractor_m01", "civilian-contractor"),
            (Visitor, "visitor_f01", "civilian-visitor"),
        };
    }
}
