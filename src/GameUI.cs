/*
 * Keeps the moves and score texts in step with a board controller: Init subscribes to its
 * move-count and simulation-ended events, the moves label follows every change, and the score is
 * read only when a simulation ends.
 */
using Logic;
using TMPro;
using UnityEngine;

public class GameUI : MonoBehaviour
{
    [SerializeField]
    private TMP_Text m_ScoreText;

    [SerializeField]
    private TMP_Text m_MovesText;

    private IBoardController gameController;

    private View.GameBoardView gameBoardView;

    private void Awake()
    {
        m_MovesText.text = "Moves:0";
    }

    public void Init(IBoardController gameController, View.GameBoardView gameBoardView)
    {
        this.gameController = gameController;
        this.gameBoardView = gameBoardView;
        // Removing before adding keeps a single handler if Init runs again.
        gameController.OnSimulationEnded -= SimulationEnded;
        gameController.OnSimulationEnded += SimulationEnded;

        gameController.OnMovesCountChanged -= OnMoveCountChanged;
        gameController.OnMovesCountChanged += OnMoveCountChanged;
    }

    private void OnMoveCountChanged(int moves)
    {
        m_MovesText.text = $"Moves:{moves}";
    }

    private void SimulationEnded()
    {
        m_ScoreText.text = $"Score: {gameController.Score}";
    }
}
