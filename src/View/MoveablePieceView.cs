/*
 * Animates piece moves from model events. Swaps tween to the new cell, failed swaps push toward
 * the target and snap back, and drops are collected step by step, then played as one sequence when
 * the drop finishes. Each animation holds the board view's pending count until it ends.
 */
using Logic;
using DG.Tweening;
using System;
using System.Collections.Generic;
using Debug = UnityEngine.Debug;

namespace View
{
	public abstract class MoveablePieceView :ClickablePieceView
	{
		const float EACH_DROP_TIME = 0.2f;
		const float SWAP_TIME = 0.25f;
		List<(int,int)> DropPoints = new List<(int, int)>();
		public override void Init(PieceBase piece ,GameBoardView gameBoardView)
		{
			base.Init(piece, gameBoardView);
			piece.OnDroppedTo += OnDroppedTo;
			piece.OnDropFinished += OnDropFinished;
			piece.OnSwappedTo += OnSwapped;
			piece.OnFailedToSwap += OnFailedToSwap;
		}

		private void OnSwapped()
		{
		
			RegisterPendingAnimation();
			var gridPosition = GameBoardView.GetGridWorldPosition(PieceModel.X, PieceModel.Y);
			var seq = DOTween.Sequence();
			seq.Append(transform.DOMove(gridPosition, SWAP_TIME));
			seq.AppendCallback(UnRegisterPendingAnimation);
			seq.Play();
		}
	
		/// <summary>
		/// The sequence's FailSwapAnimCurve easing reshapes the linear move, and the callback puts
		/// the piece back at its start position.
		/// </summary>
		private void OnFailedToSwap(Vector2Point point)
		{
			RegisterPendingAnimation();
			var basePos = transform.position;
			var seq = DOTween.Sequence();
			seq.Append(transform.DOMove(GameBoardView.GetGridWorldPosition(point.X, point.Y), 0.35f).SetEase(Ease.Linear));
			seq.AppendCallback(() =>
			{
				UnRegisterPendingAnimation();
				transform.position = basePos;
			});
			seq.SetEase(GameBoardView.FailSwapAnimCurve);
			seq.Play();
		}
		
		/// <summary>
		/// Example: three drop points play 0.6 s of moves, one cell after another; the list is then
		/// cleared so the next drop starts fresh.
		/// </summary>
		private void OnDropFinished()
		{
			if (DropPoints.Count <= 0)
			{
				return;
			}
			RegisterPendingAnimation();
			var seq = DOTween.Sequence();
			foreach (var gridPos in DropPoints)
			{
				seq
					.Append(transform.DOMove(GameBoardView
						.GetGridWorldPosition(gridPos.Item1, gridPos.Item2), EACH_DROP_TIME).SetEase(Ease.Linear));
			}

			seq.OnComplete(UnRegisterPendingAnimation);
			seq.SetEase(Ease.InSine);
			seq.Play();
			DropPoints.Clear();
		}

		private void OnDroppedTo(int x, int y)
		{
			DropPoints.Add((x,y));
		}
	}
}
