/*
 * The match-3 board: a grid of simple pieces, a score and a random generator from a seed. A swap
 * is accepted when it makes a line of three or more alike through either of its cells. Tick
 * settles the board step by step: pieces fall, empty cells are refilled, lines are popped at 10
 * points a piece, until nothing matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Logic
{
	public class GameBoard
	{
		private const int PointsPerPiece = 10;

		private readonly SimplePiece[,] cells;
		private readonly bool[,] marked;
		private readonly int seed;
		private readonly Random random;

		public GameBoard(int width, int height, int seed)
		{
			Width = width;
			Height = height;
			this.seed = seed;
			random = new Random(seed);
			cells = new SimplePiece[width, height];
			marked = new bool[width, height];
		}

		public int Width { get; }
		public int Height { get; }
		public int Score { get; private set; }
		public int NumPotentialMoves => Height * (Width - 1) + (Height - 1) * Width;

		public event Action<PieceBase> OnPieceSpawned;

		public PieceBase GetPieceAt(int x, int y) => cells[x, y];

		/// <summary>Fills every cell so that no three alike stand in a row or a column.</summary>
		public void PopulateRandom()
		{
			for (var y = 0; y < Height; y++)
			{
				for (var x = 0; x < Width; x++)
				{
					var piece = new SimplePiece(RandomType()) { X = x, Y = y };
					cells[x, y] = piece;
					while (Matches(x, y))
					{
						piece.SimpleType = RandomType();
					}
					OnPieceSpawned?.Invoke(piece);
				}
			}
		}

		public bool TrySwap(int x, int y, SwipeDirection swipeDirection)
		{
			var (nx, ny) = Neighbour(x, y, swipeDirection);
			if (!CanSwap(x, y, nx, ny))
			{
				cells[x, y]?.FailedToSwap(new Vector2Point(nx, ny));
				return false;
			}
			Exchange(x, y, nx, ny);
			cells[x, y].SwappedTo();
			cells[nx, ny].SwappedTo();
			return true;
		}

		/// <summary>Marks every piece in a line of three or more alike; false when none is.</summary>
		public bool MarkMatchedPieces()
		{
			var any = false;
			for (var x = 0; x < Width; x++)
			{
				for (var y = 0; y < Height; y++)
				{
					marked[x, y] = Matches(x, y);
					any |= marked[x, y];
				}
			}
			return any;
		}

		public void PopMatchedOnes()
		{
			for (var x = 0; x < Width; x++)
			{
				for (var y = 0; y < Height; y++)
				{
					if (marked[x, y])
					{
						var piece = cells[x, y];
						cells[x, y] = null;
						marked[x, y] = false;
						Score += PointsPerPiece;
						piece.Destroyed();
					}
				}
			}
		}

		/// <summary>
		/// Settles the board lazily: a fall (a Move step), a refill when canSpawnNewPiece, then a
		/// pop (a Pop step) while anything matches.
		/// </summary>
		public IEnumerable<TickType> Tick(bool canSpawnNewPiece = true)
		{
			while (true)
			{
				Fall();
				yield return TickType.Move;
				if (canSpawnNewPiece)
				{
					Refill();
				}
				if (!MarkMatchedPieces())
				{
					yield break;
				}
				PopMatchedOnes();
				yield return TickType.Pop;
			}
		}

		/// <summary>Every swap that TrySwap would accept, each once, in its Right or Down form.</summary>
		public List<BoardAction> GetValidMoves()
		{
			var moves = new List<BoardAction>();
			for (var y = 0; y < Height; y++)
			{
				for (var x = 0; x < Width; x++)
				{
					foreach (var direction in new[] { SwipeDirection.Right, SwipeDirection.Down })
					{
						var (nx, ny) = Neighbour(x, y, direction);
						if (CanSwap(x, y, nx, ny))
						{
							moves.Add(new BoardAction(x, y, direction));
						}
					}
				}
			}
			return moves;
		}

		/// <summary>Copies of the pieces and the score, with a random generator of its own.</summary>
		public GameBoard CreateClone()
		{
			var clone = new GameBoard(Width, Height, seed) { Score = Score };
			foreach (var piece in cells)
			{
				if (piece != null)
				{
					clone.cells[piece.X, piece.Y] = new SimplePiece(piece.SimpleType) { X = piece.X, Y = piece.Y };
				}
			}
			return clone;
		}

		public List<(SimpleType, int)> GetSimpleCount() =>
			Enum.GetValues<SimpleType>().Select(type => (type, cells.Cast<SimplePiece>().Count(p => p?.SimpleType == type))).ToList();

		private SimpleType RandomType() => (SimpleType)random.Next(SimplePiece.GetColorsCount());

		private static (int, int) Neighbour(int x, int y, SwipeDirection direction) => direction switch
		{
			SwipeDirection.Up => (x, y - 1),
			SwipeDirection.Down => (x, y + 1),
			SwipeDirection.Left => (x - 1, y),
			_ => (x + 1, y)
		};

		private bool InBoard(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height;

		private bool CanSwap(int x, int y, int nx, int ny)
		{
			if (!InBoard(x, y) || !InBoard(nx, ny) || cells[x, y] == null || cells[nx, ny] == null)
			{
				return false;
			}
			Exchange(x, y, nx, ny);
			var matches = Matches(x, y) || Matches(nx, ny);
			Exchange(x, y, nx, ny);
			return matches;
		}

		private void Exchange(int x, int y, int nx, int ny)
		{
			(cells[x, y], cells[nx, ny]) = (cells[nx, ny], cells[x, y]);
			(cells[x, y].X, cells[x, y].Y) = (x, y);
			(cells[nx, ny].X, cells[nx, ny].Y) = (nx, ny);
		}

		private bool Matches(int x, int y) => Run(x, y, 1, 0) >= 3 || Run(x, y, 0, 1) >= 3;

		/// <summary>The length of the line of pieces alike through (x, y) along (dx, dy).</summary>
		private int Run(int x, int y, int dx, int dy)
		{
			var type = cells[x, y]?.SimpleType;
			if (type == null)
			{
				return 0;
			}
			var length = 1;
			for (int i = x + dx, j = y + dy; InBoard(i, j) && cells[i, j]?.SimpleType == type; i += dx, j += dy)
			{
				length++;
			}
			for (int i = x - dx, j = y - dy; InBoard(i, j) && cells[i, j]?.SimpleType == type; i -= dx, j -= dy)
			{
				length++;
			}
			return length;
		}

		/// <summary>Drops each piece into the empty cells below it, raising OnDroppedTo per cell.</summary>
		private void Fall()
		{
			for (var x = 0; x < Width; x++)
			{
				var bottom = Height - 1;
				for (var y = Height - 1; y >= 0; y--)
				{
					var piece = cells[x, y];
					if (piece == null)
					{
						continue;
					}
					if (y != bottom)
					{
						cells[x, y] = null;
						cells[x, bottom] = piece;
						piece.Y = bottom;
						for (var row = y + 1; row <= bottom; row++)
						{
							piece.DroppedTo(x, row);
						}
						piece.DropFinished();
					}
					bottom--;
				}
			}
		}

		private void Refill()
		{
			for (var y = 0; y < Height; y++)
			{
				for (var x = 0; x < Width; x++)
				{
					if (cells[x, y] == null)
					{
						cells[x, y] = new SimplePiece(RandomType()) { X = x, Y = y };
						OnPieceSpawned?.Invoke(cells[x, y]);
					}
				}
			}
		}
	}
}
