/*
 * Shows, for each move the agent picks, the agent's swap and a greedy bot's best swap on the same
 * board as two arrows with their scores, counts how often they agree, and saves one screenshot per
 * move. The agent reaches AgentMove through the listener set in Awake. The task AgentMove returns
 * completes only after CaptureScreen has run at the end of the frame. With RecordAccuracy on, the
 * accuracy is logged and the application quits once RecordCount moves have been seen.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using Logic;
using UnityEngine;
using UnityEngine.UI;

public class AgentGreedyVisualizer : MonoBehaviour, IAgentActionReceiver
{
    [SerializeField]
    private Match3Agent agent;
    [SerializeField]
    private View.GameBoardView gameBoardView;
    [SerializeField]
    private LineRenderer AgentLine;
    [SerializeField]
    private LineRenderer GreedyLine;
    [SerializeField]
    private Text AgentText;
    [SerializeField]
    private Text GreedyText;
    [Space]
    [SerializeField]
    private Mode mode;

    /// <summary>
    /// When true, the run stops after RecordCount moves and logs correct divided by total.
    /// </summary>
    public bool RecordAccuracy = false;
    public int RecordCount = 500;

    /// <summary>
    /// correct counts moves where the greedy choice equals the agent's; total counts every move
    /// seen.
    /// </summary>
    private int correct = 0;
    private int total = 0;
    /// <summary>
    /// Arrowhead proportions, as fractions of the one-unit shaft: how far back from the tip (main)
    /// and how far to each side (secondary) the barbs reach.
    /// </summary>
    const float OffsetMain = 0.4f;
    const float OffsetSecondary = 0.3f;
    private enum Mode
    {
        AdvancedGreedy,
        SimpleGreedy
    }
    private void Awake()
    {
        AgentLine.gameObject.SetActive(true);
        GreedyLine.gameObject.SetActive(true);
        // Each line gets a cloned child with three points, which SetupArrowWithAction later shapes
        // into the arrowhead.
        CreateChildLine(AgentLine);
        CreateChildLine(GreedyLine);
        agent.SetActionListener(this);
    }

    private void Start()
    {
        if (!Directory.Exists("Captures"))
        {
            Directory.CreateDirectory("Captures");
        }
    }

    private void CreateChildLine(LineRenderer line)
    {
        var childObj = Instantiate(line.gameObject, line.transform);
        childObj.transform.localPosition = Vector3.zero;
        var lineComponent = childObj.GetComponent<LineRenderer>();
        lineComponent.positionCount = 3;
    }

    private int counter = 0;

    /// <summary>
    /// Scores the agent's action on a clone so the live board is untouched, then asks the greedy
    /// bot for its pick on the original board. Example: if the board scores 100 before and the
    /// clone 130 after, the agent text shows 30.
    /// </summary>
    public Task<bool> AgentMove(BoardAction agentAction, GameBoard board)
    {
        var acceptTask = new TaskCompletionSource<bool>();
        SetupArrowWithAction(AgentLine, agentAction);
        
        total++;

        var originalBoardScore = board.Score;
        int agentScore = 0;
        var agentGameboard = board.CreateClone();
        if (agentGameboard.TrySwap(agentAction.X, agentAction.Y, agentAction.SwipeDirection))
        {
            if (mode == Mode.AdvancedGreedy)
            {
                // Enumerating Tick to the end lets the whole chain of matches and refills run on
                // the clone; the simple mode below counts only the first pop.
                foreach (var _ in agentGameboard.Tick())
                {

                }

                agentScore = agentGameboard.Score - originalBoardScore;
            }
            else
            {
                agentGameboard.MarkMatchedPieces();
                agentGameboard.PopMatchedOnes();
                agentScore = agentGameboard.Score - originalBoardScore;
            }
        }
        else
        {
            throw new Exception("Invalid Action");
        }

        AgentText.text = $"Agent\n{agentScore}";

        if (mode == Mode.AdvancedGreedy)
        {
            var greedyBot = new AdvancedGreedyBot(board);
            var (maxAction, got) = greedyBot.GetNextActionWithScore();
            SetupArrowWithAction(GreedyLine, maxAction);
            GreedyText.text = $"AGreedy\n{got}";
            correct += maxAction.Equals(agentAction) ? 1 : 0;
        }
        else
        {
            var greedyBot = new SimpleGreedyBot(board);
            var (maxAction, got) = greedyBot.GetNextActionWithScore();
            SetupArrowWithAction(GreedyLine, maxAction);
            GreedyText.text = $"SGreedy\n{got}";
            correct += maxAction.Equals(agentAction) ? 1 : 0;
        }

        StartCoroutine(CaptureScreen(acceptTask));
        return acceptTask.Task;
    }

    private void SetupArrowWithAction(LineRenderer line, BoardAction action)
    {
        var position = gameBoardView.GetGridWorldPosition(action.X, action.Y);
        line.SetPosition(0, position);
        switch (action.SwipeDirection)
        {
            case SwipeDirection.Up:
                line.SetPosition(1, position + Vector3.up);
                break;
            case SwipeDirection.Down:
                line.SetPosition(1, position + Vector3.down);
                break;
            case SwipeDirection.Right:
                line.SetPosition(1, position + Vector3.right);
                break;
            case SwipeDirection.Left:
                line.SetPosition(1, position + Vector3.left);
                break;
        }

        // diff points from the tip back to the start and has length one, since the shaft is one
        // unit; signVec is diff turned a quarter turn about z. For a right swipe, the barbs end
        // 0.4 behind the tip and 0.3 to either side.
        var headPos = line.GetPosition(1);
        var diff = (position - headPos);
        var signVec = Quaternion.AngleAxis(90, Vector3.forward) * diff;
        var childLine = line.transform.GetChild(0).GetComponent<LineRenderer>();
        childLine.SetPosition(0, headPos + signVec * OffsetSecondary + diff * OffsetMain);
        childLine.SetPosition(1, headPos);
        childLine.SetPosition(2, headPos - signVec * OffsetSecondary + diff * OffsetMain);
    }

    private IEnumerator CaptureScreen(TaskCompletionSource<bool> taskSource)
    {
        // Waiting for the end of the frame lets the arrows and texts set this frame render before
        // the capture.
        yield return new WaitForEndOfFrame();

        ScreenCapture.CaptureScreenshot(string.Format("Captures/AgentVsGreedy_{0}.jpeg", counter++));
        if (RecordAccuracy && total >= RecordCount)
        {
            Debug.Log($"Report: Acc:{correct / (float)total} - correct:{correct} - total:{total}");
            Application.Quit();
        }

        // Completing the task ends the wait on the task returned by AgentMove.
        taskSource.TrySetResult(true);
    }
}
