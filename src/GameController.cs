/*
 * Runs a playable 8 by 8 board in the scene. Start seeds it from the clock, binds the view, fills
 * it and runs one settling pass. Swaps come through TrySwap, which refuses them while AcceptInput
 * is false, so no move can start while a swap or cascade is still being shown. After every
 * settling pass it logs the valid moves and raises OnSimulationEnded. After the first pass only,
 * it also attaches the bot chosen by BotType.
 */
using Logic;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public enum BotType { Player, Simple, Advanced }
public class GameController : MonoBehaviour, IBoardController
{
    public BotType BotType;
    [SerializeField] View.GameBoardView gameBoardView;
    GameBoard gameBoard;
    #region Props
    public int Moves
    {
        get; private set;
    }
    public int Score => gameBoard.Score;
    #endregion

    #region Events

    public event Action<int> OnMovesCountChanged;
    public event Action OnSimulationEnded;
    #endregion
    private void Start()
    {
        gameBoard = new GameBoard(8, 8, Environment.TickCount);
        gameBoardView.Init(this, gameBoard);
        gameBoard.PopulateRandom();
        StartCoroutine(SimulateGame());
    }

    public void TrySwap(int x, int y, SwipeDirection swipeDirection)
    {
        if (!AcceptInput) return;
        StartCoroutine(TrySwapCr(x, y, swipeDirection));
    }
    IEnumerator TrySwapCr(int x, int y, SwipeDirection swipeDirection)
    {
        AcceptInput = false;
        bool success = gameBoard.TrySwap(x, y, swipeDirection);
        // Even a rejected swap waits for the view, but only a successful one counts a move and
        // resolves the board.
        yield return new WaitUntil(() => gameBoardView.ReadyForNextTick);
        if (success) {
            Moves++;
            OnMovesCountChanged?.Invoke(Moves);
            // Running SimulateGame inside this coroutine means input reopens only after the whole
            // cascade has resolved.
            yield return SimulateGame();
        }
        AcceptInput = true;
    }
    public bool AcceptInput { get; private set; } = true;
    IEnumerator SimulateGame()
    {
        AcceptInput = false;
        foreach (var tick in gameBoard.Tick())
        {
            // Only Move ticks wait for the view; other tick kinds are processed without pausing.
            if (tick == TickType.Move)
            {
                yield return new WaitUntil(() => gameBoardView.ReadyForNextTick);
            }
        }
        AcceptInput = true;
        SimulationEnded();
    }
    private bool firstTime = true;
    private void SimulationEnded()
    {
        foreach(var p in gameBoard.GetValidMoves())
        {
            Debug.Log($"Valid Move, X:{p.X} , Y:{p.Y} , Direction:{p.SwipeDirection}");
        }
        OnSimulationEnded?.Invoke();
        // The bot is attached once, after the settling pass started by Start, so it begins on a
        // stable board; the Player type matches no case and gets no bot.
        if (firstTime)
        {
            switch (BotType)
            {
                case BotType.Simple:
                    GetComponent<BotRunnerUnity>().Init(new SimpleGreedyBot(gameBoard, 30), this, 30);
                    break;
                case BotType.Advanced:
                    GetComponent<BotRunnerUnity>().Init(new AdvancedGreedyBot(gameBoard, 30), this, 30);
                    break;
            }
            firstTime = false;
        }
    }

}
