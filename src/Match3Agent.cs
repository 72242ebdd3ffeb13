/*
 * Plays the 8 by 8 board as an ML-Agents agent, with a budget of 15 moves per episode.
 * OnEpisodeBegin builds and fills a fresh board, optionally binds the view, and requests a
 * decision. OnActionReceived checks the move index, plays the move, scores it by RewardMode, then
 * either requests the next decision or ends the episode. WriteDiscreteActionMask masks every index
 * that is not currently a valid move.
 */
using Logic;
using System;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Policies;
using Unity.MLAgents.SideChannels;
using Unity.MLAgents.Sensors;
using UnityEngine;
using Random = System.Random;
public class Match3Agent : Agent, IBoardController
{
    /// <summary>
    /// Immediate counts only the swap's own pops, Cascade adds later gains at 0.2 weight, and Total
    /// blends the no-refill gain with the refill gain at 0.4.
    /// </summary>
    public enum RewardMode { Immediate, Cascade, Total };
    [SerializeField] public RewardMode rewardMode = RewardMode.Total;
    [Space]
    [SerializeField] bool HasView;
    [SerializeField] View.GameBoardView boardView;
    [Space]
    [SerializeField] bool UseDeterministicSeed;
    [SerializeField] bool IgnoreFirstMove;
    [Space]
    [SerializeField] bool UseActionSideChannel;

    /// <summary>
    /// Seeded with 0, so with UseDeterministicSeed every run produces the same sequence of board
    /// seeds.
    /// </summary>
    Random random = new Random(0);
    GameBoard gameBoard;
    int remainingMoves = 15;

    #region Props

    public GameBoard GameBoard => gameBoard;
    public int Score => gameBoard.Score;
    public int RemainingMoves => remainingMoves;

    public event Action<int> OnMovesCountChanged;
    public event Action OnSimulationEnded;
    public event Action<int> OnEpisodeEnded;
    #endregion

    private void Awake()
    {
        // This board only logs the size of the move index space; episodes use the board built in
        // OnEpisodeBegin.
        var board = new GameBoard(WIDTH, HEIGHT, Environment.TickCount);
        Debug.Log($"Number Of Potential Moves: {board.NumPotentialMoves}");
        if (UseActionSideChannel)
        {
            actionSideChannel = new ActionSideChannel(this);
            SideChannelManager.RegisterSideChannel(actionSideChannel);
        }

        // Batch mode draws nothing, so all waits on the view are turned off.
        if (Application.isBatchMode)
        {
            HasView = false;
        }
    }

    bool IsInferencing;
    private void Start()
    {
        IsInferencing = GetComponent<BehaviorParameters>().BehaviorType != BehaviorType.Default || !Academy.Instance.IsCommunicatorOn;
    }
    public const int WIDTH = 8;
    public const int HEIGHT = 8;

    void OnDestroy()
    {
        if (Academy.IsInitialized && actionSideChannel != null)
        {
            SideChannelManager.UnregisterSideChannel(actionSideChannel);
        }
    }

    public override void OnEpisodeBegin()
    {
        Debug.Log("OnEpisodeBegin");
        base.OnEpisodeBegin();
        // The seed comes from the fixed random sequence when UseDeterministicSeed is set, and from
        // the clock otherwise.
        gameBoard = new GameBoard(WIDTH, HEIGHT, UseDeterministicSeed ? random.Next() : Environment.TickCount);
        if (HasView)
        {
            boardView.Reset();
            boardView.Init(this, gameBoard);
        }
        gameBoard.PopulateRandom();
        remainingMoves = 15;
        // With IgnoreFirstMove, the first action of each episode is dropped with zero reward.
        ignoredRemaining = IgnoreFirstMove ? 1 : 0;
        // The helper move is sent before the first decision request, so Python has it when it
        // picks that action.
        actionSideChannel?.SendActionToPython();
        StartCoroutine(RequestDecCr());
    }

    private IAgentActionReceiver actionReceiver;
    public void SetActionListener(IAgentActionReceiver actionReceiver)
    {
        this.actionReceiver = actionReceiver;
    }

    public override void CollectObservations(VectorSensor sensor)
    {
        base.CollectObservations(sensor);
    }
    IEnumerator RequestDecCr()
    {
        // During training, the first decision waits until the trainer connection is on; inference,
        // heuristic and a run without a trainer go without waiting for it.
        if (!IsInferencing)
        {
            while (!Academy.Instance.IsCommunicatorOn) yield return null;
        }
        RequestDecision();

    }
    int ignoredRemaining = 0;
    ActionSideChannel actionSideChannel;


    /// <summary>
    /// As async void, this returns to ML-Agents at the first await, but the next RequestDecision
    /// comes only after the move has fully resolved, so decisions stay one at a time.
    /// </summary>
    public override async void OnActionReceived(ActionBuffers actions)
    {
        var action = actions.DiscreteActions[0];
        Debug.Log($"Action Recieved:{action}");
        if (ignoredRemaining > 0)
        {
            Debug.Log("ignoring first move");
            ignoredRemaining--;
            SetReward(0.0f);
            RequestDecision();
            return;
        }
        // A move not in the valid list leaves the board unchanged, costs 0.05 reward and asks for
        // another decision.
        if (!gameBoard.GetValidMoves().Select(p => p.ToMoveIndex(gameBoard.Width, gameBoard.Height)).Contains(action))
        {
            Debug.LogError($"Invalid Move: {action}");
            SetReward(-0.05f);
            RequestDecision();
            return;
        }

        var move = BoardAction.FromMoveIndex(action, WIDTH, HEIGHT);

        if(actionReceiver!=null)
        {
            // The receiver is awaited before the board changes, so it sees the position the move
            // is played from.
            await actionReceiver.AgentMove(move, gameBoard);
        }

        float totalReward;
        switch (rewardMode)
        {
                case RewardMode.Total:
                    totalReward = await GetTotalGain(gameBoard, HasView, move);
                break;
                case RewardMode.Cascade:
                    totalReward = await GetCascadeGain(gameBoard, HasView, move);
                break;
                case RewardMode.Immediate:
                    totalReward = await GetSimpleGain(gameBoard, HasView, move);
                break;
                default:
                    throw new NotImplementedException($"Unknown Reward Type:{rewardMode}");
        }
        // Gains are scaled by 0.01, so a total gain of 150 gives a reward of 1.5.
        SetReward(0.01f * totalReward);
        OnSimulationEnded?.Invoke();
        remainingMoves -= 1;
        OnMovesCountChanged?.Invoke(remainingMoves);

        // A spent move budget ends the episode as interrupted, while a board with no valid moves
        // ends it as terminal; both report the final score.
        if (remainingMoves <= 0)
        {
            OnEpisodeEnded?.Invoke(gameBoard.Score);
            EpisodeInterrupted();
            return;
        }
        if (gameBoard.GetValidMoves()?.Count > 0)
        {
            actionSideChannel?.SendActionToPython();
            RequestDecision();
        }
        else
        {
            OnEpisodeEnded?.Invoke(gameBoard.Score);
            EndEpisode();
        }
    }

    public override void WriteDiscreteActionMask(IDiscreteActionMask actionMask)
    {
        // For every index from 0 up to NumPotentialMoves, the index is masked unless it matches a
        // valid move's encoding.
        var impossibleActions =
            Enumerable.Range(0, gameBoard.NumPotentialMoves).
            Where(x => !gameBoard.GetValidMoves().Select(p => p.ToMoveIndex(gameBoard.Width, gameBoard.Height)).Contains(x)).ToArray();
        actionMask.WriteMask(0, impossibleActions);

    }

    async Task ConductMove(GameBoard board, bool hasView, BoardAction move, bool CanSpawnNewPiece = true)
    {
        if (!board.TrySwap(move.X, move.Y, move.SwipeDirection))
        {
            throw new InvalidOperationException("Invalid Move feeded to Board!");
        }
        // Walks the tick sequence by hand, so it can await the view on Move ticks only when a view
        // is in use.
        var CoRoutine = board.Tick(CanSpawnNewPiece).GetEnumerator();
        while (CoRoutine.MoveNext())
        {
            var val = CoRoutine.Current;
            if (hasView && val == TickType.Move)
            {
                await new WaitUntil(() => boardView.ReadyForNextTick);
            }
        }
    }

    /// <summary>
    /// Does nothing, so input through IBoardController never changes this agent's board; moves
    /// arrive only through OnActionReceived.
    /// </summary>
    public void TrySwap(int x, int y, SwipeDirection swipeDirection)
    {
    }

    /// <summary>
    /// Plays the move on the agent's board with refills and on a clone without new pieces. For
    /// example, with a score of 100 before, 130 on the clone and 180 on the board, the result is 30
    /// + 50 × 0.4 = 50.
    /// </summary>
    private async Task<float> GetTotalGain(GameBoard board, bool hasView, BoardAction move)
    {
        int beforeScore = gameBoard.Score;
        GameBoard clonedBoard = gameBoard.CreateClone();
        await ConductMove(gameBoard, HasView, move, true);
        await ConductMove(clonedBoard, false, move, false);
        int immediateGain = clonedBoard.Score - beforeScore;
        int finalGain = gameBoard.Score - beforeScore;
        return immediateGain + (finalGain - immediateGain) * 0.4f;
    }
    /// <summary>
    /// The score is read after the swap's first mark and pop, so both gains are measured from that
    /// point. The clone resolves without spawning and the board with spawning. For example, with
    /// 200 before, 220 on the clone and 260 on the board, the result is 20 + 20 × 0.2 = 24.
    /// </summary>
    private async Task<float> GetCascadeGain(GameBoard board, bool hasView, BoardAction move)
    {
        if (!board.TrySwap(move.X, move.Y, move.SwipeDirection))
        {
            throw new InvalidOperationException("Invalid Move feeded to Board!");
        }
        board.MarkMatchedPieces();
        board.PopMatchedOnes();
        int beforeScore = board.Score;
        GameBoard clonedBoard = board.CreateClone();
        foreach (var tick in clonedBoard.Tick(false))
        {
            //Just Resolve what has to happen without screen render
        }
        var CoRoutine = board.Tick(true).GetEnumerator();
        while (CoRoutine.MoveNext())
        {
            var val = CoRoutine.Current;
            if (hasView && val == TickType.Move)
            {
                await new WaitUntil(() => boardView.ReadyForNextTick);
            }
        }
        int immediateGain = clonedBoard.Score - beforeScore;
        int futureGain = (board.Score - beforeScore) - immediateGain;
        return immediateGain + (futureGain * 0.2f);
    }
    /// <summary>
    /// Returns only the score change from the swap's own mark and pop. The following Tick settles
    /// the board, but its score is not counted; for example, 100 before and 130 after the pop gives
    /// 30.
    /// </summary>
    private async Task<float> GetSimpleGain(GameBoard board, bool hasView, BoardAction move)
    {
        var previousScore = board.Score;
        if (!board.TrySwap(move.X, move.Y, move.SwipeDirection))
        {
            throw new InvalidOperationException("Invalid Move feeded to Board!");
        }
        board.MarkMatchedPieces();
        board.PopMatchedOnes();
        var newScore = board.Score;
        var CoRoutine = board.Tick().GetEnumerator();
        while (CoRoutine.MoveNext())
        {
            var val = CoRoutine.Current;
            if (hasView && val == TickType.Move)
            {
                await new WaitUntil(() => boardView.ReadyForNextTick);
            }
        }
        return newScore - previousScore;
    }

}
