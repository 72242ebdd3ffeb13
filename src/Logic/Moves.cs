/*
 * Cells, swipes and moves. x is the column, left to right; y is the row, top to bottom, so Up is
 * y - 1. A move index numbers the swaps of neighbouring cells: first the horizontal pairs, row by
 * row, then the vertical ones; a move and its mirror share one index.
 */
namespace Logic
{
	public enum SwipeDirection { Up, Down, Left, Right }

	public enum TickType { Move, Pop }

	public readonly record struct Vector2Point(int X, int Y);

	public readonly record struct BoardAction(int X, int Y, SwipeDirection SwipeDirection)
	{
		public int ToMoveIndex(int width, int height)
		{
			var firstVertical = height * (width - 1);
			switch (SwipeDirection)
			{
				case SwipeDirection.Right:
					return Y * (width - 1) + X;
				case SwipeDirection.Left:
					return Y * (width - 1) + X - 1;
				case SwipeDirection.Down:
					return firstVertical + Y * width + X;
				default:
					return firstVertical + (Y - 1) * width + X;
			}
		}

		public static BoardAction FromMoveIndex(int index, int width, int height)
		{
			var firstVertical = height * (width - 1);
			if (index < firstVertical)
			{
				return new BoardAction(index % (width - 1), index / (width - 1), SwipeDirection.Right);
			}
			return new BoardAction((index - firstVertical) % width, (index - firstVertical) / width, SwipeDirection.Down);
		}
	}
}
