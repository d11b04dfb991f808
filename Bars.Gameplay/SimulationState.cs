/*
 * Defines career weather and world state records with Copy methods, plus plain view classes that
 * carry values for display. CareerWeather starts in a seasonal fallback state and counts as live
 * once its status is set to anything else. Both Copy methods duplicate arrays, so changing an
 * array in a copy leaves the original untouched.
 */
using System;

namespace Bars.Gameplay
{
	public sealed class CareerWeather
	{
		public const string SeasonalStatus = "seasonal-fallback";
		public const string SeasonalClassification = "SEASONAL";
		public const string SeasonalSummary = "No verified live observation is cached. The game is not claiming current weather.";
		public string status = SeasonalStatus, classification = SeasonalClassification, summary = SeasonalSummary, seasonId = "", sourceName = "", freshness = SeasonalStatus, asOf = "";
		public int? temperatureF, windMph;
		public string[] alerts = Array.Empty<string>();
		public GameplayEnvironment environment;
		/// <summary>
		/// Any status other than the fallback constant counts as live, including an empty one.
		/// </summary>
		public bool Live => status != SeasonalStatus;
		/// <summary>
		/// A null seasonId is stored as the empty string.
		/// </summary>
		public static CareerWeather Seasonal(string seasonId="") => new CareerWeather { seasonId = seasonId ?? "" };
		/// <summary>
		/// Clones alerts and builds a new environment with a cloned focusAxes array; a null
		/// environment stays null.
		/// </summary>
		public CareerWeather Copy() => new CareerWeather { status=status, classification=classification, summary=summary,
			seasonId=seasonId, sourceName=sourceName, freshness=freshness, asOf=asOf, temperatureF=temperatureF,
			windMph=windMph, alerts=(string[])alerts.Clone(), environment=environment == null ? null : new GameplayEnvironment {
				focusAxes=(string[])environment.focusAxes.Clone(), riskStep=environment.riskStep,
				inmateHealthDelta=environment.inmateHealthDelta, officerHealthDelta=environment.officerHealthDelta,
				inmateStaminaDelta=environment.inmateStaminaDelta, officerStaminaDelta=environment.officerStaminaDelta,
				inmateDisciplineDelta=environment.inmateDisciplineDelta, officerDisciplineDelta=environment.officerDisciplineDelta,
				xpBonus=environment.xpBonus, payDelta=environment.payDelta, weatherEffect=environment.weatherEffect,
				eventLead=environment.eventLead, summary=environment.summary } };
	}

	[System.Serializable]
	public sealed class CareerWorldState
	{
		public string catalogDigest;
		public string homeCellId;
		public string[] inventoryItemIds = Array.Empty<string>();
		public int actionSequence;
		public long sequenceStartedAtRevision;
		public CareerWorldState Copy()
		{
			// MemberwiseClone copies every field shallowly, so the inventory array is cloned next
			// to keep the two states from sharing it.
			var copy = (CareerWorldState)MemberwiseClone();
			copy.inventoryItemIds = (string[])inventoryItemIds.Clone();
			return copy;
		}
	}

	public sealed class CareerWorldView
	{
		public string homeCellId;
		public string[] inventoryItemIds;
		public bool atServingLine;
	}

	public sealed class CareerWeatherView
	{
		public bool live;
		public string status=""; public string classification=""; public string headline=""; public string summary=""; public string effect="";
		public string source=""; public string[] alerts=Array.Empty<string>(); public int? temperatureF,windMph;
	}
}
