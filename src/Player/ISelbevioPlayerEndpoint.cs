namespace Selbevio.Player
{
	// Marks the two ends of the player bus: BaseSelbevioPlayerFrontend and SelbevioPlayerBackend
	public interface ISelbevioPlayerEndpoint
	{
	}
}
