/*
 * Stages the mediator's worker reports to polling callers.
 */
namespace DllDv2Wmv
{
	public enum TaskType
	{
		PrepareBreaksDetection,
		BreaksDetection,
		PrepareNextFile,
		Trimming,
		PrepareFullReencoding,
		FullReencoding,
		Finished,
		PrepareNextStage,
		None
	}
}
