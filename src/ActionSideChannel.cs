/*
 * Lets the external Python trainer ask for a helper move. A string message picks the helper:
 * advanced greedy, simple greedy or cascade. The choice holds until the next message, and any
 * unknown string turns helping off. When Match3Agent calls SendActionToPython, a new helper is
 * built on the agent's current board and remaining moves, and its move goes back as one integer
 * index.
 */
using Logic;
using Unity.MLAgents.SideChannels;
using UnityEngine;

public class ActionSideChannel : SideChannel
{
    private readonly Match3Agent match3Agent;
    private Mode provideMode;

    public ActionSideChannel(Match3Agent match3Agent)
    {
        // The channel id must equal the one the Python side registers, or messages are not routed
        // between them.
        ChannelId = new System.Guid("621f0a70-4f87-11ea-a6bf-784f4387d1f7");
        this.match3Agent = match3Agent;
    }

    protected override void OnMessageReceived(IncomingMessage msg)
    {
        string msgData = msg.ReadString();
        Debug.Log($"From Python : {msgData}");
        switch (msgData)
        {
            case "get_actions":
                provideMode = Mode.AdvancedGreedy;
                break;
            case "get_actions_simple":
                provideMode = Mode.SimpleGreedy;
                break;
            case "get_actions_cascade":
                provideMode = Mode.CascadeAgent;
                break;
            default:
                provideMode = Mode.None;
                break;
        }
        
    }

    public void SendActionToPython()
    {
        // Nothing is sent while the mode is None, so Python gets a helper move only after it has
        // asked for one.
        if (provideMode != Mode.None)
        {
            var gameBoard = match3Agent.GameBoard;
            int actionIndex;

            if(provideMode == Mode.AdvancedGreedy)
            {
                var action = new AdvancedGreedyBot(gameBoard, match3Agent.RemainingMoves).GetNextAction();
                // ToMoveIndex with the board's width and height gives the same index encoding the
                // agent checks in OnActionReceived.
                actionIndex = action.ToMoveIndex(gameBoard.Width, gameBoard.Height);
            }
            else if(provideMode == Mode.CascadeAgent)
            {
                var action = new CascadeAgent(gameBoard, match3Agent.RemainingMoves).GetNextAction();
                actionIndex = action.ToMoveIndex(gameBoard.Width, gameBoard.Height);
            }
            else
            {
                var action = new SimpleGreedyBot(gameBoard, match3Agent.RemainingMoves).GetNextAction();
                actionIndex = action.ToMoveIndex(gameBoard.Width, gameBoard.Height);
            }

            

            using (var message = new OutgoingMessage())
            {
                message.WriteInt32(actionIndex);
                // The message is queued, not sent at once; ML-Agents delivers it with its next
                // exchange with the trainer.
                QueueMessageToSend(message);
            }
        }
    }

    private enum Mode
    {
        None,
        AdvancedGreedy,
        SimpleGreedy,
        CascadeAgent
    }
}
