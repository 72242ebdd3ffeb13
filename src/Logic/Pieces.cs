using System;

namespace Logic
{
	public enum PieceType { Simple }

	public enum SimpleType { Red, Green, Blue, Yellow, Purple }

	/// <summary>
	/// A piece on the board. The board moves it and raises its events; views listen to them.
	/// </summary>
	public abstract class PieceBase
	{
		public int X { get; internal set; }
		public int Y { get; internal set; }
		public abstract PieceType PieceType { get; }

		public event Action OnDestroyed;
		/// <summary>One cell passed during a fall.</summary>
		public event Action<int, int> OnDroppedTo;
		public event Action OnDropFinished;
		public event Action OnSwappedTo;
		/// <summary>The cell the piece failed to swap with.</summary>
		public event Action<Vector2Point> OnFailedToSwap;

		internal void Destroyed() => OnDestroyed?.Invoke();
		internal void DroppedTo(int x, int y) => OnDroppedTo?.Invoke(x, y);
		internal void DropFinished() => OnDropFinished?.Invoke();
		internal void SwappedTo() => OnSwappedTo?.Invoke();
		internal void FailedToSwap(Vector2Point point) => OnFailedToSwap?.Invoke(point);
	}

	public class SimplePiece : PieceBase
	{
		public SimplePiece(SimpleType simpleType)
		{
			SimpleType = simpleType;
		}

		public SimpleType SimpleType { get; internal set; }
		public override PieceType PieceType => PieceType.Simple;

		public static int GetColorsCount() => Enum.GetValues<SimpleType>().Length;
	}
}
