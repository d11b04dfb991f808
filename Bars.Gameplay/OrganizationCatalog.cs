/*
 * Holds the serialized organization settings: level thresholds, five-step rank ladders for each
 * side, crew and unit names, and content digests for its sources. Validate rejects any catalog
 * whose schema version is not 1, whose digests are malformed, whose rank tables do not have
 * exactly five entries, or whose name lists are empty or contain blank names.
 */
using System;
using System.Linq;

namespace Bars.Gameplay;

[System.Serializable]
public sealed class OrganizationCatalog
{
    public int schemaVersion;
    public int gangCreationLevel;
    public int crewJoinLevel;
    public string sourceVersion;
    public string contentDigest;
    public SourceDigest[] sources;
    public int[] organizationRankLevels;
    public string[] inmateOrganizationRanks;
    public string[] officerOrganizationRanks;
    public string[] inmateCrews;
    public string[] officerUnits;

    public void Validate()
    {
        if (schemaVersion != 1 || !IsHash(contentDigest) || sources == null || sources.Length == 0 || sources.Any(s => s == null || string.IsNullOrWhiteSpace(s.path) || !IsHash(s.sha256))) throw new InvalidOperationException("Invalid organization catalog");
        if (gangCreationLevel < 1 || crewJoinLevel < 1 || organizationRankLevels == null || organizationRankLevels.Length != 5 || inmateOrganizationRanks == null || inmateOrganizationRanks.Length != 5 || officerOrganizationRanks == null || officerOrganizationRanks.Length != 5 || inmateCrews == null || inmateCrews.Length == 0 || officerUnits == null || officerUnits.Length == 0 || new string[][] { inmateOrganizationRanks, officerOrganizationRanks, inmateCrews, officerUnits }.Any(list => list.Any(string.IsNullOrWhiteSpace))) throw new InvalidOperationException("Invalid organization catalog");
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hexadecimal characters, the length of a SHA-256 hex digest.
    /// Uppercase digits fail.
    /// </summary>
    internal static bool IsHash(string v) => v != null && v.Length == 64 && v.All(ch => ch >= '0' && ch <= '9' || ch >= 'a' && ch <= 'f');
}
