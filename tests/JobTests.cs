/*
 * One test a job, through the example's scenes as a user runs them, in a folder of their own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Logic;
using Unity.MLAgents;
using Unity.MLAgents.Actuators;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the Match3 program end to end through Program.Main, once or twice per test, each test in a
/// fresh temporary folder that is the current directory. It asserts on the console text the program
/// prints, the files it writes and the objects left in the scene afterwards. The constructor writes
/// config.json with reward mode 2 and captures the console into output, so each Run appends to the
/// same text unless a test clears it. Regex helpers pull board prints, received actions and episode
/// rewards out of that text. The tests share the current directory, the console and the engine's
/// static scene, and the assembly turns off parallel test runs.
/// </summary>
public class JobTests : IDisposable
{
	private readonly string folder = Directory.CreateTempSubdirectory().FullName;
	private readonly StringWriter output = new StringWriter();

	public JobTests()
	{
		// The program reads config.json and writes its BotReport and Captures folders relative to
		// the current directory, so each test's files land in its own folder and are deleted with
		// it.
		Directory.SetCurrentDirectory(folder);
		File.WriteAllText("config.json", "{\"RewardMode\": 2}");
		Console.SetOut(output);
	}

	public void Dispose()
	{
		// Moves out of the folder first, since it is still the current directory when it is
		// deleted.
		Directory.SetCurrentDirectory(Path.GetTempPath());
		Directory.Delete(folder, true);
	}

	/// <summary>
	/// The returned text holds every earlier run of the same test unless output was cleared, and a
	/// nonzero exit code fails the test.
	/// </summary>
	private string Run(params string[] args)
	{
		Assert.Equal(0, Program.Main(args));
		return output.ToString();
	}

	/// <summary>
	/// Only active agents are found; Single fails if the last run left none or more than one.
	/// </summary>
	private static Match3Agent Agent => Object.FindObjectsOfType<Match3Agent>().Single();

	/// <summary>Each print: the score and moves texts, the texts after them, and the board rows.</summary>
	private static List<(int Score, int Moves, string Board)> Prints(string text) => Regex
		.Matches(text, @"Score: (\d+)\nMoves:(\d+)\n(?:.*\n)*?((?:[RGBYP.]{8}\n){8})")
		.Select(m => (int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), m.Groups[3].Value.Replace("\n", ""))).ToList();

	private static List<string> Actions(string text) => Regex.Matches(text, @"Action Recieved:(\d+)").Select(m => m.Groups[1].Value).ToList();

	/// <summary>
	/// The trainer prints the reward with at most three decimals in the invariant culture, so it is
	/// parsed back the same way.
	/// </summary>
	private static float EpisodeReward(string text, int episode, int steps) =>
		float.Parse(Regex.Match(text, $@"Episode {episode}: {steps} steps, reward (\S+)").Groups[1].Value, CultureInfo.InvariantCulture);

	/// <summary>A player who reads the valid moves the game logs, as a user would.</summary>
	private sealed class Player : TextReader
	{
		private readonly StringWriter output;
		/// <summary>
		/// The first read returns a fixed swipe from (0, 0) by (-1, 0). The null entry makes the
		/// second read build a swipe from the last "Valid Move" logged, with Right as "1 0" and any
		/// other direction as "0 -1". After both, a null ends the input.
		/// </summary>
		private readonly Queue<string> swipes = new Queue<string>(new[] { "0 0 -1 0", null });

		public Player(StringWriter output)
		{
			this.output = output;
		}

		public override string ReadLine()
		{
			if (swipes.Count == 0)
			{
				return null;
			}
			// The match runs before the dequeue, so even the first read needs one logged valid
			// move.
			var move = Regex.Matches(output.ToString(), @"Valid Move, X:(\d+) , Y:(\d+) , Direction:(\w+)").Last().Groups;
			return swipes.Dequeue() ?? $"{move[1]} {move[2]} " + (move[3].Value == "Right" ? "1 0" : "0 -1");
		}
	}

	[Fact]
	public void PlayerSwipesAndOnlyAcceptedSwapsCount()
	{
		Console.SetIn(new Player(output));
		var prints = Prints(Run("game", "Player"));
		// The expected prints are the start, one after the fixed swipe that is identical to it,
		// and one after the logged move: one move, at least 30 points and no '.' cell.
		Assert.Equal(3, prints.Count);
		Assert.Equal((0, 0), (prints[0].Score, prints[0].Moves));
		Assert.Equal(prints[0], prints[1]);
		Assert.Equal(1, prints[2].Moves);
		Assert.True(prints[2].Score >= 30);
		Assert.NotEqual(prints[1].Board, prints[2].Board);
		Assert.DoesNotContain('.', prints[2].Board);
	}

	[Theory]
	[InlineData("Simple")]
	[InlineData("Advanced")]
	public void GreedyBotPlaysItsThirtyMoves(string bot)
	{
		var last = Prints(Run("game", bot)).Last();
		Assert.Equal(30, last.Moves);
		// Thirty moves at 30 points or more each gives at least 900.
		Assert.True(last.Score >= 30 * 30);
		Assert.DoesNotContain('.', last.Board);
	}

	/// <summary>
	/// The agent follows the simple greedy helper on the first seeded board; the episode's reward is
	/// what the config's reward mode gives for those moves. Without config.json, Total.
	/// </summary>
	[Theory]
	[InlineData(0)]
	[InlineData(1)]
	[InlineData(2)]
	[InlineData(-1)]
	public void TrainingRewardsByTheConfiguredMode(int mode)
	{
		File.Delete("config.json");
		if (mode >= 0)
		{
			File.WriteAllText("config.json", $"{{\"RewardMode\": {mode}}}");
		}
		var text = Run("agent", "--decisions", "15", "--helper", "get_actions_simple", "Match3Agent.UseDeterministicSeed=true");
		// With mode -1 the file is absent: a FileNotFoundException is logged and the rewards
		// follow mode 2.
		Assert.Equal(mode < 0, text.Contains("FileNotFoundException"));
		mode = mode < 0 ? 2 : mode;
		// The board is rebuilt from the first value of a Random seeded with 0 and replayed with
		// the simple greedy bot for moves 15 down to 1.
		var board = ModelTests.Board(new System.Random(0).Next());
		var expected = 0f;
		for (var moves = 15; moves > 0; moves--)
		{
			var move = new SimpleGreedyBot(board, moves).GetNextAction();
			var before = board.Score;
			var clone = board.CreateClone();
			board.TrySwap(move.X, move.Y, move.SwipeDirection);
			// Modes 0 and 1 pop the swap's first match before the cascade. Mode 0 keeps before at
			// the pre-swap score, so popped is that first pop. Mode 1 moves before past it, so
			// popped is 0 and the first pop counts in neither term.
			if (mode < 2)
			{
				board.MarkMatchedPieces();
				board.PopMatchedOnes();
				before = mode == 0 ? before : board.Score;
				clone = board.CreateClone();
			}
			else
			{
				clone.TrySwap(move.X, move.Y, move.SwipeDirection);
			}
			var popped = board.Score - before;
			board.Tick().Count();
			clone.Tick(false).Count();
			var immediate = clone.Score - before;
			// Worked case: mode 2 with an immediate gain of 30 and a total gain of 50 gives 0.01 ×
			// (30 + 20 × 0.4) = 0.38. Mode 1 weights the rest by 0.2, and mode 0 counts only
			// popped.
			expected += 0.01f * (mode == 0 ? popped : immediate + (board.Score - before - immediate) * (mode == 1 ? 0.2f : 0.4f));
		}
		Assert.Equal(expected, EpisodeReward(text, 1, 15), 2);
	}

	[Fact]
	public void TrainingMasksIgnoresTheFirstMoveAndChargesInvalidActions()
	{
		// Thirty-two decisions make two 16-step episodes with one "ignoring first move" line each;
		// the mask keeps the policy to allowed actions, so no move is invalid.
		var text = Run("agent", "--decisions", "32", "Match3Agent.IgnoreFirstMove=true");
		Assert.Contains("Episode 1: 16 steps", text);
		Assert.Contains("Episode 2: 16 steps", text);
		Assert.Equal(2, Regex.Matches(text, "ignoring first move").Count);
		Assert.DoesNotContain("Invalid Move", text);

		// With 0 decisions the trainer quits at its first decision, which leaves the agent for the
		// direct calls below.
		Run("agent", "--decisions", "0");
		var board = Agent.GameBoard;
		var cells = ModelTests.Cells(board);
		var valid = board.GetValidMoves().Select(move => move.ToMoveIndex(8, 8));
		var invalid = Enumerable.Range(0, board.NumPotentialMoves).First(i => !valid.Contains(i));
		// A direct call skips the mask, so the first index that is not a valid move reaches the
		// agent. The board and its 15 remaining moves stay as they were.
		Agent.OnActionReceived(new ActionBuffers(new[] { invalid }));
		Assert.Equal((cells, 15), (ModelTests.Cells(board), Agent.RemainingMoves));
		Agent.EndEpisode();
		Assert.Contains($"Invalid Move: {invalid}", output.ToString());
		// The earlier "Episode 1: 16 steps" line is still in output; matching 0 steps selects this
		// episode, whose only reward is -0.05.
		Assert.Equal(-0.05f, EpisodeReward(output.ToString(), 1, 0), 3);
	}

	[Fact]
	public void SensorsObserveTheBoard()
	{
		Run("agent", "--decisions", "1", "Match3Agent.IgnoreFirstMove=true");
		var board = Agent.GameBoard;
		var observations = Academy.Instance.Trainer.LastObservations;
		// Both cells of each valid move count as movable: (x, y) with (x + 1, y) for Right, and
		// with (x, y + 1) otherwise.
		var movable = board.GetValidMoves().SelectMany(m => new[] { (m.X, m.Y), m.SwipeDirection == SwipeDirection.Right ? (m.X + 1, m.Y) : (m.X, m.Y + 1) }).ToHashSet();
		// OrderByDescending is stable, so equal counts keep GetSimpleCount's order.
		var byCount = board.GetSimpleCount().OrderByDescending(count => count.Item2).Select(count => count.Item1).ToList();
		for (var x = 0; x < 8; x++)
		{
			for (var y = 0; y < 8; y++)
			{
				var type = ((SimplePiece)board.GetPieceAt(x, y)).SimpleType;
				var expected = Enumerable.Range(0, 5).Select(k => k == (int)type ? 1f : 0f).Append(movable.Contains((x, y)) ? 1 : 0);
				// For example, cell (2, 3) starts at (2·8+3)·6 = 114 in Match3_Tensor and at
				// (3·8+2)·6 = 156 in Match3_Vector_Tensor: same six values, other cell order.
				Assert.Equal(expected, observations["Match3_Tensor"].Skip((x * 8 + y) * 6).Take(6));
				Assert.Equal(expected, observations["Match3_Vector_Tensor"].Skip((y * 8 + x) * 6).Take(6));
				var advanced = observations["Match3_Tensor_Advanced"].Skip((x * 8 + y) * 7).Take(7).ToArray();
				// Seven values per cell: a one at the type's rank by count, and 15 in the last
				// slot.
				Assert.Equal((1f, 15f), (advanced[byCount.IndexOf(type)], advanced[6]));
			}
		}
	}

	[Theory]
	[InlineData("get_actions")]
	[InlineData("get_actions_simple")]
	[InlineData("get_actions_cascade")]
	[InlineData("stop")]
	public void HelperMovesComeBackOverTheSideChannel(string request)
	{
		var action = Actions(Run("agent", "--decisions", "1", "--helper", request, "Match3Agent.IgnoreFirstMove=true", "Match3Agent.UseDeterministicSeed=true")).Single();
		var board = Agent.GameBoard;
		// "stop" maps to no bot, so its action must equal the seeded random choice of a run
		// without a helper.
		BotBase bot = request switch
		{
			"get_actions" => new AdvancedGreedyBot(board, 15),
			"get_actions_simple" => new SimpleGreedyBot(board, 15),
			"get_actions_cascade" => new CascadeAgent(board, 15),
			_ => null
		};
		// Cleared so that the second run's single action is read alone.
		output.GetStringBuilder().Clear();
		var unhelped = Actions(Run("agent", "--decisions", "1", "Match3Agent.IgnoreFirstMove=true", "Match3Agent.UseDeterministicSeed=true")).Single();
		Assert.Equal(bot?.GetNextAction().ToMoveIndex(8, 8).ToString() ?? unhelped, action);
	}

	[Fact]
	public void StatsWriterReportsTheScores()
	{
		var text = Run("agent", "--decisions", "45", "AgentStatsWriter.TotalCount=3");
		var report = File.ReadAllLines(Directory.GetFiles("BotReport").Single());
		var scores = report.SkipWhile(line => line != "Scores:").Skip(1).TakeWhile(line => line != "------").Select(int.Parse).ToArray();
		Assert.Equal(Regex.Matches(text, @"With Score: (\d+)").Select(m => int.Parse(m.Groups[1].Value)), scores);
		var mean = scores.Average();
		Assert.Equal(mean, double.Parse(report[2]["Mean: ".Length..]), 3);
		// Population deviation, dividing by the count, compared to two decimals.
		Assert.Equal(Math.Sqrt(scores.Average(s => (s - mean) * (s - mean))), double.Parse(report[3]["Standard Deviation: ".Length..]), 2);
	}

	[Fact]
	public void AgentAgainstGreedyDrawsArrowsCapturesAndReportsAccuracy()
	{
		var text = Run("agent", "--view", "--helper", "get_actions", "--decisions", "20", "AgentGreedyVisualizer.RecordAccuracy=true", "AgentGreedyVisualizer.RecordCount=3");
		// With RecordCount 3 there are three actions, three captures and full accuracy, since the
		// agent follows the advanced greedy helper.
		Assert.Equal(3, Actions(text).Count);
		Assert.Contains("Report: Acc:1 - correct:3 - total:3", text);
		Assert.Equal(3, Directory.GetFiles("Captures", "AgentVsGreedy_*.jpeg").Length);
		var texts = Object.FindObjectsOfType<UnityEngine.UI.Text>().Select(t => t.text.Split('\n')).ToArray();
		Assert.Equal(("Agent", "AGreedy", texts[0][1]), (texts[0][0], texts[1][0], texts[1][1]));
		// The two top-level line renderers are the arrows, in creation order; both run between the
		// same two points.
		var arrows = Object.FindObjectsOfType<LineRenderer>().Where(line => line.transform.parent == null).ToArray();
		Assert.Equal(arrows[0].GetPosition(0), arrows[1].GetPosition(0));
		Assert.Equal(arrows[0].GetPosition(1), arrows[1].GetPosition(1));
		Assert.Equal(3, arrows[1].transform.GetChild(0).GetComponent<LineRenderer>().positionCount);
	}

	[Fact]
	public void BoardViewShowsTheAgentsGame()
	{
		var last = Prints(Run("agent", "--view", "--decisions", "4")).Single();
		// After 4 decisions the moves text reads 11 (15 − 4).
		Assert.Equal((Agent.Score, 11, ModelTests.Cells(Agent.GameBoard)), last);
		Assert.True(last.Score >= 4 * 30);
	}

	[Fact]
	public void InferenceRunsWithoutTrainer()
	{
		var text = Run("agent", "--inference", "--helper", "get_actions", "--decisions", "15");
		Assert.False(Academy.Instance.IsCommunicatorOn);
		Assert.DoesNotContain("From Python", text);
		Assert.Contains("Episode 1: 15 steps", text);

		// A Default agent without a trainer plays too; it does not wait for a connection.
		output.GetStringBuilder().Clear();
		var run = Task.Run(() => Program.Main(new[] { "agent", "--inference", "--decisions", "15", "BehaviorParameters.BehaviorType=Default" }));
		// If the Default agent hung, Quit after 60 seconds ends the frame loop and the assertion
		// below fails instead of the test hanging.
		if (!run.Wait(TimeSpan.FromSeconds(60)))
		{
			Application.Quit();
		}
		run.Wait();
		Assert.Contains("Episode 1: 15 steps", output.ToString());
	}
}
