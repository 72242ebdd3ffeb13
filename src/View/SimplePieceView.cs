/*
 * Shows a simple piece with the sprite for its type and shrinks it away on destroy, holding the
 * pending count until the 0.55 s scale-down ends.
 */
using DG.Tweening;
using Logic;
using UnityEngine;

namespace View
{
	public class SimplePieceView : MoveablePieceView
	{
		[SerializeField]
		private Sprite[] sprites;
		[SerializeField]
		private SpriteRenderer spriteRenderer;
		public override void Init(PieceBase piece ,GameBoardView gameBoardView)
		{
			base.Init(piece,gameBoardView);
			var simplePiece = (SimplePiece)piece;
			// sprites must have an entry for every SimpleType value.
			spriteRenderer.sprite = sprites[(int)simplePiece.SimpleType];
		}

		protected override void PlayDestroyAnimation()
		{
			RegisterPendingAnimation();
			spriteRenderer.transform.DOScale(0f, 0.55f).SetEase(Ease.InBack).OnComplete(() =>
			{
				UnRegisterPendingAnimation();
				Destroy(this.gameObject);
			});
		}
	}
}
