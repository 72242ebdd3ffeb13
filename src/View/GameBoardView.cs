/*
 * Places board pieces in world space and tracks the animations that are running. Init subscribes
 * to the model's spawns, centres the grid on the view's transform and wires the UI. Each spawned
 * simple piece gets a view that counts its animations here, so ReadyForNextTick reports when none
 * are playing. Swap requests from input are passed on to the controller.
 */
using Logic;
using System;
using UnityEngine;

namespace View
{
    public class GameBoardView : MonoBehaviour
    {
        [SerializeField]
        private GameUI m_GameUI;

        public event Action OnRestarted;

        public AnimationCurve FailSwapAnimCurve;

        [SerializeField]
        private SimplePieceView SimplePieceView;

        private GameBoard gameBoard;

        private IBoardController gameController;
        private Vector3 WorldOriginPos;

        private const float CellSize = 1f;

        public bool ReadyForNextTick => pendingAnimationsCounter == 0;

        private int pendingAnimationsCounter;

        public void Init(IBoardController controller, GameBoard gameBoard)
        {
            this.gameController = controller;
            this.gameBoard = gameBoard;
            // Unsubscribing first keeps a single spawn handler if Init is called again.
            gameBoard.OnPieceSpawned -= OnPieceSpawned;
            gameBoard.OnPieceSpawned += OnPieceSpawned;
            SetupBounds();
            if (m_GameUI != null)
            {
                m_GameUI.Init(controller, this);
            }


        }

        /// <summary>
        /// x grows right and y grows down from the top-left cell. Example: on a board 8 wide the
        /// origin x is −3.5, so x=0 sits at −3.5 and x=7 at 3.5 relative to the transform.
        /// </summary>
        public Vector3 GetGridWorldPosition(int x, int y)
        {
            return WorldOriginPos + Vector3.right * x * CellSize + Vector3.down * y * CellSize;
        }

        public void IncPendingAnimation()
        {
            pendingAnimationsCounter++;
        }

        public void DecreasePendingAnimation()
        {
            pendingAnimationsCounter--;
        }

        public void TrySwap(int x, int y, SwipeDirection swipeDirection)
        {
            gameController.TrySwap(x, y, swipeDirection);
        }

        public void Reset()
        {
            OnRestarted?.Invoke();
        }

        private void OnPieceSpawned(PieceBase piece)
        {
            var type = piece.PieceType;
            // Only simple pieces get a view; other types spawn with nothing drawn.
            switch (type)
            {
                case PieceType.Simple:
                {
                    var view = Instantiate(SimplePieceView, GetGridWorldPosition(piece.X, piece.Y), Quaternion.identity);
                    view.Init(piece, this);
                    break;
                }
            }
        }

        private void SetupBounds()
        {
            var origin = transform.position;
            origin += Vector3.left * (gameBoard.Width / 2f - 0.5f);
            origin += Vector3.up * (gameBoard.Height / 2f - 0.5f);
            WorldOriginPos = origin;
        }
    }
}
