/*
 * Lets a bot play a GameController one move at a time. Init stores the bot and controller and
 * starts a coroutine. The coroutine waits until the controller accepts input, then passes the
 * bot's next action to TrySwap. It waits again for the board to settle before the next action, and
 * stops once the bot reports no remaining moves.
 */
using Logic;
using System.Collections;
using UnityEngine;

public class BotRunnerUnity : MonoBehaviour
{
    #region Props

    public BotBase Bot { get; private set; }
    public GameController GameController { get; private set; }
    public int Moves { get; private set; }

    #endregion

    public void Init(BotBase Bot, GameController controller, int moves)
    {
        this.Bot = Bot;
        this.GameController = controller;
        Moves = moves;
        StartCoroutine(RunBotCr());
    }
    private IEnumerator RunBotCr()
    {
        yield return new WaitUntil(() => GameController.AcceptInput);
        while (Bot.RemainingMoves > 0)
        {
            BoardAction action = Bot.GetNextAction();
            GameController.TrySwap(action.X, action.Y, action.SwipeDirection);
            yield return new WaitUntil(() => GameController.AcceptInput);
            // Adds a fixed 1.5 second gap after each settled move, so the bot plays at most one
            // move per gap.
            yield return new WaitForSeconds(1.5f);
        }
        Debug.Log("Bot Finished");
    }

 
}
