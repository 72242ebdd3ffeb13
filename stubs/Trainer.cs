/*
 * Stand-in for the ML-Agents Python trainer, connected to the Academy by the program. While it is
 * connected the communicator is on. At its first step it may send one string on the helper channel
 * (the helper request). Each decision takes the last helper index that came back on that channel
 * when the mask allows it, else a seeded random allowed action. It prints a line per episode and
 * quits the run when a decision is asked after its maximum. Not connected, with BehaviorType
 * InferenceOnly or Default, the same policy stands in for a model (there is no model file here).
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace Unity.MLAgents
{
	public class Trainer
	{
		private static readonly Guid HelperChannel = new Guid("621f0a70-4f87-11ea-a6bf-784f4387d1f7");

		private readonly int maxDecisions;
		private readonly Random random;
		private string helperRequest;
		private int decisions;
		private int episodes;
		private int helperIndex = -1;

		public Trainer(int maxDecisions, string helperRequest, bool connected, int seed = 0)
		{
			this.maxDecisions = maxDecisions;
			this.helperRequest = helperRequest;
			Connected = connected;
			random = new Random(seed);
		}

		public bool Connected { get; }
		/// <summary>The observations of the last decision, by sensor name.</summary>
		public Dictionary<string, float[]> LastObservations { get; private set; }

		internal IEnumerable<(Guid, byte[])> TakeMessages()
		{
			if (helperRequest != null)
			{
				var text = Encoding.UTF8.GetBytes(helperRequest);
				helperRequest = null;
				yield return (HelperChannel, BitConverter.GetBytes(text.Length).Concat(text).ToArray());
			}
		}

		internal int? Decide(Dictionary<string, float[]> observations, bool[] allowed, List<(Guid, byte[])> messages)
		{
			if (decisions == maxDecisions)
			{
				Application.Quit();
				return null;
			}
			decisions++;
			LastObservations = observations;
			foreach (var (channelId, message) in messages)
			{
				if (Connected && channelId == HelperChannel)
				{
					helperIndex = BitConverter.ToInt32(message);
				}
			}
			if (helperIndex >= 0 && helperIndex < allowed.Length && allowed[helperIndex])
			{
				return helperIndex;
			}
			var choices = Enumerable.Range(0, allowed.Length).Where(i => allowed[i]).ToArray();
			return choices.Length > 0 ? choices[random.Next(choices.Length)] : 0;
		}

		internal void EpisodeEnded(int steps, float reward) =>
			Console.WriteLine($"Episode {++episodes}: {steps} steps, reward {reward.ToString("0.###", CultureInfo.InvariantCulture)}");
	}
}
