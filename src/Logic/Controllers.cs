using System;
using System.Threading.Tasks;

namespace Logic
{
	/// <summary>What the board view and its UI drive and listen to: a game or an agent.</summary>
	public interface IBoardController
	{
		void TrySwap(int x, int y, SwipeDirection swipeDirection);
		int Score { get; }
		event Action<int> OnMovesCountChanged;
		event Action OnSimulationEnded;
	}

	/// <summary>Told of each agent move before it is played; the agent waits for the task.</summary>
	public interface IAgentActionReceiver
	{
		Task<bool> AgentMove(BoardAction agentAction, GameBoard board);
	}
}
