/*
 * Declares two contracts: one says whether an act type is handled and maps an act with its
 * diagnoses and medications to a summary entry, the other reads a professional from act XML.
 */
using System.Collections.Generic;
using Zenmevo.Webfeel.IO.ClinicalSummary;
using Zenmevo.Webfeel.Models.ClinicalSummary;

namespace Zenmevo.ValdeRix.ClinicalSummary
{
	public interface IClinicalSummaryActMapper
	{
		bool CanMap(int actTypeID);

		ClinicalSummaryEntry Map(
			ClinicalSummaryActData act,
			IEnumerable<ClinicalSummaryProblem> diagnoses,
			IEnumerable<ClinicalSummaryMedication> medications);
	}

	public interface IClinicalSummaryProfessionalResolver
	{
		string GetProfessionalFromXml(string xmlData);
	}
}
