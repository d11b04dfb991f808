/*
 * Records a career's cell and its cellmate history in a serializable state, together with a view
 * class of plain fields for showing the cell, the bunk and the cellmate to the player.
 */
namespace Bars.Gameplay
{
    [System.Serializable]
    public sealed class CareerCellState
    {
        public string cellDigest;
        public long startedAtRevision;
        public CellmateRecord record = new CellmateRecord();
        public string movedCellId = "";
        /// <summary>
        /// Copy calls record.Copy(), so the new state does not share the CellmateRecord object. The
        /// digest, the revision and the moved cell id are assigned as they are.
        /// </summary>
        public CareerCellState Copy()
        {
            return new CareerCellState
            {
                cellDigest = cellDigest,
                startedAtRevision = startedAtRevision,
                record = record.Copy(),
                movedCellId = movedCellId
            };
        }
    }
    public sealed class CareerCellView
    {
        public bool hasCell, hasCellmate;
        public string cellId, tierId, tierName, summary;
        public string cellmateId, cellmateLabel, cellmateRelationship;
        public int cell, bunk, sinceDay, daysWithCellmate, cellmateKnowledgeLevel;
        public KnownResidentView cellmate;
    }
}
