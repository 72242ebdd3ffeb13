/*
 * Tests the game board's rules: swaps are accepted only when they make a line, popped pieces score
 * ten each, Tick settles the board, move indices round-trip, bots pick the best-scoring move, and
 * clones stay independent. Board builds a seeded 8×8 board, and Cells turns its layout into a
 * string so whole boards can be compared in one assertion. The tests rely on the same seed giving
 * the same layout.
 */
using System.Linq;
using Logic;
using Xunit;

public class ModelTests
{
	internal static GameBoard Board(int seed)
	{
		var board = new GameBoard(8, 8, seed);
		board.PopulateRandom();
		return board;
	}

	/// <summary>
	/// Row-major with y outer, so cell (x, y) sits at index y * Width + x; on 8 columns, (3, 2) is
	/// index 19. Each cell is the first letter of its type, or '.' when it holds no SimplePiece.
	/// </summary>
	internal static string Cells(GameBoard board) => string.Concat(
		from y in Enumerable.Range(0, board.Height)
		from x in Enumerable.Range(0, board.Width)
		select board.GetPieceAt(x, y) is SimplePiece piece ? piece.SimpleType.ToString()[0] : '.');

	[Fact]
	public void SwapsAreAcceptedOnlyWhenTheyMakeALine()
	{
		var board = Board(1);
		var before = Cells(board);
		Assert.False(board.MarkMatchedPieces());
		Vector2Point? failed = null;
		// The test expects the failed swipe to report its offset, here (-1, 0) for Left.
		board.GetPieceAt(0, 0).OnFailedToSwap += point => failed = point;
		Assert.False(board.TrySwap(0, 0, SwipeDirection.Left));
		Assert.Equal(new Vector2Point(-1, 0), failed);
		var valid = board.GetValidMoves();
		// This takes the first move index that GetValidMoves did not return, so it assumes at
		// least one swap is refused.
		var refused = Enumerable.Range(0, board.NumPotentialMoves).Select(i => BoardAction.FromMoveIndex(i, 8, 8)).First(move => !valid.Contains(move));
		Assert.False(board.TrySwap(refused.X, refused.Y, refused.SwipeDirection));
		Assert.Equal(before, Cells(board));

		// This finds the neighbour of the first valid move (right for Right, otherwise below). It
		// then swaps back from that neighbour, to check that the same pair is accepted from either
		// end.
		var (x, y) = valid[0].SwipeDirection == SwipeDirection.Right ? (valid[0].X + 1, valid[0].Y) : (valid[0].X, valid[0].Y + 1);
		var moved = board.GetPieceAt(valid[0].X, valid[0].Y);
		var swapped = 0;
		moved.OnSwappedTo += () => swapped++;
		Assert.True(board.TrySwap(x, y, valid[0].SwipeDirection == SwipeDirection.Right ? SwipeDirection.Left : SwipeDirection.Up));
		Assert.Same(moved, board.GetPieceAt(x, y));
		Assert.Equal((x, y, 1), (moved.X, moved.Y, swapped));
		Assert.True(board.MarkMatchedPieces());
	}

	[Fact]
	public void PopsScoreTenAPieceAndTickSettlesWithOrWithoutRefills()
	{
		var board = Board(2);
		var move = board.GetValidMoves()[0];
		board.TrySwap(move.X, move.Y, move.SwipeDirection);
		var destroyed = 0;
		for (var x = 0; x < 8; x++)
		{
			for (var y = 0; y < 8; y++)
			{
				board.GetPieceAt(x, y).OnDestroyed += () => destroyed++;
			}
		}
		board.MarkMatchedPieces();
		board.PopMatchedOnes();
		// At least three pieces pop, which is the length of one line.
		Assert.InRange(destroyed, 3, 64);
		Assert.Equal(10 * destroyed, board.Score);
		Assert.Equal(destroyed, Cells(board).Count(c => c == '.'));

		// Ticking the clone with false leaves holes unfilled while the original is later refilled.
		var holes = board.CreateClone();
		foreach (var _ in holes.Tick(false))
		{
		}
		var cells = Cells(holes);
		Assert.Contains('.', cells);
		// Holes must gather at the top. If cell i is empty, the cell above it (i - 8) must also be
		// empty, e.g. index 19 empty needs index 11 empty.
		Assert.All(Enumerable.Range(8, 56), i => Assert.True(cells[i] != '.' || cells[i - 8] == '.'));

		var spawned = 0;
		board.OnPieceSpawned += _ => spawned++;
		foreach (var _ in board.Tick())
		{
		}
		Assert.DoesNotContain('.', Cells(board));
		// Spawns can outnumber the pops, because cascades pop more pieces.
		Assert.InRange(spawned, destroyed, 64);
		Assert.False(board.MarkMatchedPieces());
	}

	[Fact]
	public void EachSwapOfNeighboursHasOneMoveIndex()
	{
		var indices = Enumerable.Range(0, new GameBoard(5, 4, 0).NumPotentialMoves);
		// Four horizontal pairs in each of 4 rows (16) plus three vertical pairs in each of 5
		// columns (15) gives 31.
		Assert.Equal(31, indices.Count());
		Assert.Equal(indices, indices.Select(i => BoardAction.FromMoveIndex(i, 5, 4).ToMoveIndex(5, 4)));
		Assert.Equal(new BoardAction(2, 1, SwipeDirection.Right).ToMoveIndex(5, 4), new BoardAction(3, 1, SwipeDirection.Left).ToMoveIndex(5, 4));
		Assert.Equal(new BoardAction(2, 1, SwipeDirection.Down).ToMoveIndex(5, 4), new BoardAction(2, 2, SwipeDirection.Up).ToMoveIndex(5, 4));
		var board = Board(3);
		Assert.All(board.GetValidMoves(), move => Assert.InRange(move.ToMoveIndex(8, 8), 0, board.NumPotentialMoves - 1));
	}

	[Theory]
	[InlineData(0)]
	[InlineData(1)]
	[InlineData(2)]
	public void BotsPickTheGreatestGainByTheirOwnMeasure(int kind)
	{
		var board = Board(4);
		BotBase bot = kind switch { 0 => new SimpleGreedyBot(board, 2), 1 => new AdvancedGreedyBot(board, 2), _ => new CascadeAgent(board, 2) };
		// Gain matches each bot's measure: kind 0 pops once, kind 1 ticks with refills, and kind 2
		// ticks without them.
		int Gain(BoardAction move)
		{
			var clone = board.CreateClone();
			clone.TrySwap(move.X, move.Y, move.SwipeDirection);
			if (kind == 0)
			{
				clone.MarkMatchedPieces();
				clone.PopMatchedOnes();
			}
			foreach (var _ in kind == 0 ? Enumerable.Empty<TickType>() : clone.Tick(kind == 1))
			{
			}
			return clone.Score - board.Score;
		}
		var (action, gain) = bot.GetNextActionWithScore();
		Assert.Equal(board.GetValidMoves().Max(Gain), gain);
		Assert.Equal(gain, Gain(action));
		// Both bots were built with 2 moves, and only GetNextAction calls are expected to use them
		// up.
		Assert.Equal(action, bot.GetNextAction());
		bot.GetNextAction();
		Assert.Equal(0, bot.RemainingMoves);
	}

	[Fact]
	public void AClonesMovesLeaveTheOriginalAlone()
	{
		var board = Board(5);
		var twin = Board(5);
		var clone = board.CreateClone();
		Assert.Equal(Cells(board), Cells(clone));
		foreach (var move in clone.GetValidMoves().Take(3))
		{
			clone.TrySwap(move.X, move.Y, move.SwipeDirection);
			foreach (var _ in clone.Tick())
			{
			}
		}
		// The original must still equal an untouched board with the same seed, with score 0.
		Assert.Equal((Cells(twin), 0), (Cells(board), board.Score));
		var next = board.GetValidMoves()[0];
		foreach (var played in new[] { board, twin })
		{
			played.TrySwap(next.X, next.Y, next.SwipeDirection);
			foreach (var _ in played.Tick())
			{
			}
		}
		Assert.Equal((Cells(twin), twin.Score), (Cells(board), board.Score));
	}
}
