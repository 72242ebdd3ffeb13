/*
 * Turns the start of a drag on a piece into a swap request on the board view, taking the direction
 * from the larger axis of the pointer movement.
 */
using Logic;
using UnityEngine;
using UnityEngine.EventSystems;

namespace View
{
	public abstract class ClickablePieceView :PieceViewBase, IDragHandler, IBeginDragHandler
	{
		public void OnBeginDrag(PointerEventData eventData)
		{

			var x = PieceModel.X;
			var y = PieceModel.Y;
			// Ties go vertical, and a zero delta falls through to Down.
			if (Mathf.Abs(eventData.delta.x) > Mathf.Abs(eventData.delta.y))
			{
				if (eventData.delta.x > 0)
				{
					GameBoardView.TrySwap(x,y,SwipeDirection.Right);
				}
				else
				{
					GameBoardView.TrySwap(x,y,SwipeDirection.Left);
				}
			}
			else
			{
				if (eventData.delta.y > 0)
				{
					GameBoardView.TrySwap(x,y,SwipeDirection.Up);
				}
				else
				{
					GameBoardView.TrySwap(x,y,SwipeDirection.Down);
				}
			}
		}

		public void OnDrag(PointerEventData eventData)
		{
		}
	}
}
