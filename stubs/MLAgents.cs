/*
 * Stand-in for ML-Agents (Unity.MLAgents and its Actuators, Policies, Sensors and SideChannels).
 * The Academy steps each FixedUpdate: it hands the trainer's side-channel messages to the
 * registered channels, begins an episode for each agent without one, and for each agent that
 * requested a decision writes its sensors' observations, gets its action mask, takes the decision
 * and hands the action back. Decisions come from the Trainer stand-in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Unity.MLAgents.Actuators;
using Unity.MLAgents.Policies;
using Unity.MLAgents.Sensors;
using Unity.MLAgents.SideChannels;
using UnityEngine;

namespace Unity.MLAgents
{
	public class Academy
	{
		private static Academy instance;
		internal readonly List<Agent> agents = new List<Agent>();

		private Academy()
		{
			new GameObject("Academy").AddComponent<Stepper>();
		}

		public static bool IsInitialized => instance != null;
		public static Academy Instance => instance ??= new Academy();
		public bool IsCommunicatorOn => Trainer?.Connected == true;
		/// <summary>Not ML-Agents': the trainer the program connects, or the stand-in for a model.</summary>
		public Trainer Trainer { get; set; }

		private void Step()
		{
			if (IsCommunicatorOn)
			{
				foreach (var (channelId, message) in Trainer.TakeMessages())
				{
					SideChannelManager.Route(channelId, message);
				}
			}
			foreach (var agent in agents.ToArray())
			{
				if (!agent.inEpisode)
				{
					agent.BeginEpisode();
				}
			}
			foreach (var agent in agents.ToArray())
			{
				if (agent.decisionRequested && (IsCommunicatorOn || Trainer != null && agent.GetComponent<BehaviorParameters>().BehaviorType != BehaviorType.HeuristicOnly))
				{
					agent.Decide(Trainer);
				}
			}
		}

		private sealed class Stepper : MonoBehaviour
		{
			private void FixedUpdate() => instance?.Step();

			private void OnDestroy()
			{
				instance = null;
				SideChannelManager.Clear();
			}
		}
	}

	public abstract class Agent : MonoBehaviour
	{
		internal bool inEpisode;
		internal bool decisionRequested;
		private List<ISensor> sensors;
		private float reward;
		private float cumulativeReward;
		private int steps;

		private void OnEnable() => Academy.Instance.agents.Add(this);

		public virtual void OnEpisodeBegin()
		{
		}

		public virtual void CollectObservations(VectorSensor sensor)
		{
		}

		public virtual void OnActionReceived(ActionBuffers actions)
		{
		}

		public virtual void WriteDiscreteActionMask(IDiscreteActionMask actionMask)
		{
		}

		public void RequestDecision() => decisionRequested = true;

		/// <summary>The reward of the current step.</summary>
		public void SetReward(float value)
		{
			cumulativeReward += value - reward;
			reward = value;
		}

		public void EndEpisode() => EpisodeInterrupted();

		/// <summary>Reports the episode to the trainer and begins the next.</summary>
		public void EpisodeInterrupted()
		{
			Academy.Instance.Trainer?.EpisodeEnded(steps, cumulativeReward);
			BeginEpisode();
		}

		internal void BeginEpisode()
		{
			inEpisode = true;
			decisionRequested = false;
			steps = 0;
			reward = cumulativeReward = 0;
			OnEpisodeBegin();
		}

		internal void Decide(Trainer trainer)
		{
			decisionRequested = false;
			sensors ??= GetComponents<SensorComponent>().Select(component => component.CreateSensor()).ToList();
			CollectObservations(new VectorSensor());
			var observations = new Dictionary<string, float[]>();
			foreach (var sensor in sensors)
			{
				var shape = sensor.GetObservationShape();
				var buffer = new float[shape.Aggregate(1, (size, length) => size * length)];
				sensor.Write(new ObservationWriter(buffer, shape));
				observations[sensor.GetName()] = buffer;
			}
			var mask = new DiscreteActionMask(GetComponent<BehaviorParameters>().BranchSize);
			WriteDiscreteActionMask(mask);
			var action = trainer.Decide(observations, mask.allowed, SideChannelManager.TakeOutgoing());
			if (action != null)
			{
				steps++;
				reward = 0;
				OnActionReceived(new ActionBuffers(new[] { action.Value }));
			}
		}

		private sealed class DiscreteActionMask : IDiscreteActionMask
		{
			internal readonly bool[] allowed;

			public DiscreteActionMask(int size)
			{
				allowed = Enumerable.Repeat(true, size).ToArray();
			}

			public void WriteMask(int branch, IEnumerable<int> actionIndices)
			{
				foreach (var index in actionIndices)
				{
					allowed[index] = false;
				}
			}
		}
	}
}

namespace Unity.MLAgents.Policies
{
	public enum BehaviorType { Default, HeuristicOnly, InferenceOnly }

	public class BehaviorParameters : MonoBehaviour
	{
		public BehaviorType BehaviorType;
		/// <summary>The number of actions of the one discrete branch.</summary>
		public int BranchSize;
	}
}

namespace Unity.MLAgents.Actuators
{
	public readonly struct ActionBuffers
	{
		public ActionBuffers(int[] discreteActions)
		{
			DiscreteActions = discreteActions;
		}

		public int[] DiscreteActions { get; }
	}

	public interface IDiscreteActionMask
	{
		void WriteMask(int branch, IEnumerable<int> actionIndices);
	}
}

namespace Unity.MLAgents.Sensors
{
	public enum SensorCompressionType { None }

	public interface ISensor
	{
		int[] GetObservationShape();
		int Write(ObservationWriter writer);
		string GetName();
	}

	public abstract class SensorComponent : MonoBehaviour
	{
		public abstract ISensor CreateSensor();
		public abstract int[] GetObservationShape();
	}

	/// <summary>Writes into a buffer of the sensor's shape: [index], or [h, w, channel].</summary>
	public class ObservationWriter
	{
		private readonly float[] buffer;
		private readonly int[] shape;

		internal ObservationWriter(float[] buffer, int[] shape)
		{
			this.buffer = buffer;
			this.shape = shape;
		}

		public float this[int index]
		{
			set => buffer[index] = value;
		}

		public float this[int h, int w, int channel]
		{
			set => buffer[(h * shape[1] + w) * shape[2] + channel] = value;
		}
	}

	public class VectorSensor
	{
	}
}

namespace Unity.MLAgents.SideChannels
{
	public abstract class SideChannel
	{
		public Guid ChannelId { get; protected set; }

		protected abstract void OnMessageReceived(IncomingMessage msg);

		internal void Receive(byte[] message) => OnMessageReceived(new IncomingMessage(message));

		protected void QueueMessageToSend(OutgoingMessage msg) => SideChannelManager.outgoing.Add((ChannelId, msg.ToArray()));
	}

	/// <summary>Routes byte messages to and from the channels by ChannelId.</summary>
	public static class SideChannelManager
	{
		private static readonly Dictionary<Guid, SideChannel> channels = new Dictionary<Guid, SideChannel>();
		internal static readonly List<(Guid, byte[])> outgoing = new List<(Guid, byte[])>();

		public static void RegisterSideChannel(SideChannel sideChannel) => channels.Add(sideChannel.ChannelId, sideChannel);

		public static void UnregisterSideChannel(SideChannel sideChannel) => channels.Remove(sideChannel.ChannelId);

		internal static void Route(Guid channelId, byte[] message)
		{
			if (channels.TryGetValue(channelId, out var channel))
			{
				channel.Receive(message);
			}
		}

		internal static List<(Guid, byte[])> TakeOutgoing()
		{
			var messages = outgoing.ToList();
			outgoing.Clear();
			return messages;
		}

		internal static void Clear()
		{
			channels.Clear();
			outgoing.Clear();
		}
	}

	/// <summary>A string is its UTF-8 length as a 32-bit integer, then its bytes.</summary>
	public class IncomingMessage
	{
		private readonly BinaryReader reader;

		internal IncomingMessage(byte[] message)
		{
			reader = new BinaryReader(new MemoryStream(message));
		}

		public string ReadString() => Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()));
	}

	public class OutgoingMessage : IDisposable
	{
		private readonly MemoryStream stream = new MemoryStream();

		public void WriteInt32(int i) => stream.Write(BitConverter.GetBytes(i));

		internal byte[] ToArray() => stream.ToArray();

		public void Dispose() => stream.Dispose();
	}
}
