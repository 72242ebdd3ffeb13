/*
 * Bots choose among the valid moves the one with the greatest gain, each tried on a clone of the
 * board, and each measures the gain its own way. Each GetNextAction takes one of RemainingMoves.
 */
namespace Logic
{
	public abstract class BotBase
	{
		protected readonly GameBoard board;

		protected BotBase(GameBoard board, int moves)
		{
			this.board = board;
			RemainingMoves = moves;
		}

		public int RemainingMoves { get; private set; }

		public BoardAction GetNextAction()
		{
			RemainingMoves--;
			return GetNextActionWithScore().Item1;
		}

		public (BoardAction, int) GetNextActionWithScore()
		{
			(BoardAction, int) best = (default, 0);
			foreach (var move in board.GetValidMoves())
			{
				var clone = board.CreateClone();
				clone.TrySwap(move.X, move.Y, move.SwipeDirection);
				Resolve(clone);
				var gain = clone.Score - board.Score;
				if (gain > best.Item2)
				{
					best = (move, gain);
				}
			}
			return best;
		}

		/// <summary>Plays out a swapped clone as far as this bot looks.</summary>
		protected abstract void Resolve(GameBoard clone);
	}

	/// <summary>Counts the swap's own pops.</summary>
	public class SimpleGreedyBot : BotBase
	{
		public SimpleGreedyBot(GameBoard board, int moves = 1) : base(board, moves)
		{
		}

		protected override void Resolve(GameBoard clone)
		{
			clone.MarkMatchedPieces();
			clone.PopMatchedOnes();
		}
	}

	/// <summary>Counts everything the move sets off, refills and their cascades too.</summary>
	public class AdvancedGreedyBot : BotBase
	{
		public AdvancedGreedyBot(GameBoard board, int moves = 1) : base(board, moves)
		{
		}

		protected override void Resolve(GameBoard clone)
		{
			foreach (var _ in clone.Tick())
			{
			}
		}
	}

	/// <summary>Counts the cascades of the move without refills.</summary>
	public class CascadeAgent : BotBase
	{
		public CascadeAgent(GameBoard board, int moves) : base(board, moves)
		{
		}

		protected override void Resolve(GameBoard clone)
		{
			foreach (var _ in clone.Tick(false))
			{
			}
		}
	}
}
