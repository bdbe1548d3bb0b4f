/*
 * Enumerates full-text extraction states and search states, where keyword search and XRay each
 * have started, in-progress, failed and success values after Initial.
 */
namespace ZALVIRIO.Apps.OntologyApp
{
	public enum FullTextExtractionStates
	{
		FullTextExtractionInProgress,
		FullTextExtractedFailed,
		FullTextExtractedSuccess,
	}

	public enum SearchStates
	{
		Initial,
		StartedKeywordSearch,
		KeywordSearchInProgress,
		KeywordSearchFailed,
		KeywordSearchSuccess,
		StartedXRay,
		XRayInProgress,
		XRayFailed,
		XRaySuccess,
	}
}
