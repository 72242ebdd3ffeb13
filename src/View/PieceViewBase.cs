/*
 * Base for piece views: binds a view to its model and board view, places it at its cell, and
 * removes it when the model is destroyed or the board restarts.
 */
using Logic;
using UnityEngine;
namespace View
{
	public  abstract class PieceViewBase : MonoBehaviour
	{
		public PieceBase PieceModel { get; private set; }

		public GameBoardView GameBoardView { get; private set; }
		/// <summary>
		/// Keeps each view's share of the board's pending count at one, however many animations
		/// overlap.
		/// </summary>
		private bool RegisteredForPendingAnimation = false;
		public virtual void Init(PieceBase piece, GameBoardView gameBoardView)
		{
			PieceModel = piece;
			GameBoardView = gameBoardView;
			PieceModel.OnDestroyed += OnDestroyed;
			gameBoardView.OnRestarted -= OnRestarted;
			gameBoardView.OnRestarted += OnRestarted;
			SetupPosition();
		}

		private void OnRestarted()
		{
			Destroy(this.gameObject);
		}

		/// <summary>
		/// Releasing on destroy stops a view removed mid-animation from leaving ReadyForNextTick
		/// false.
		/// </summary>
		private void OnDestroy()
		{
			GameBoardView.OnRestarted -= OnRestarted;
			UnRegisterPendingAnimation();
		}

		protected void RegisterPendingAnimation()
		{
			if (RegisteredForPendingAnimation == false)
			{
				GameBoardView.IncPendingAnimation();
				RegisteredForPendingAnimation = true;
			}
		}

		protected void UnRegisterPendingAnimation()
		{
			if (RegisteredForPendingAnimation == true)
			{
				GameBoardView.DecreasePendingAnimation();
				RegisteredForPendingAnimation = false;
			}
		}

		/// <summary>
		/// Unhooks from the model first, since the destroy animation can keep the view alive for a
		/// while.
		/// </summary>
		protected void OnDestroyed()
		{
			if (PieceModel != null)
			{
				PieceModel.OnDestroyed -= OnDestroyed;
			}
			PlayDestroyAnimation();
		}

		protected virtual void PlayDestroyAnimation()
		{
			Destroy(this.gameObject);
		}

		private void SetupPosition()
		{
			transform.position = GameBoardView.GetGridWorldPosition(PieceModel.X, PieceModel.Y);
		}
	}
}
