/*
 * Turns the agent's board into a width×height grid of channels for ML-Agents observations. The
 * component fixes the shape from the sensor type and hands it, with the agent, to Match3Sensor,
 * whose Write fills it cell by cell. NaiveCNN mode writes one channel per colour plus a mask of
 * cells taking part in any valid swap. Advanced mode writes colour channels ranked by
 * GetSimpleCount, that mask, and the remaining move count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Logic;
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Sensors;

public class Match3SensorComponent:SensorComponent
{
	public Match3SensorType SensorType;
	private Match3Agent m_Agent;

	public override ISensor CreateSensor()
	{
		m_Agent = GetComponent<Match3Agent>();
		return new Match3Sensor(GetObservationShape(), m_Agent, SensorType);
	}

	/// <summary>
	/// NaiveCNN needs the colour channels plus one mask channel; Advanced adds a further channel
	/// for remaining moves. Any other type throws.
	/// </summary>
	public override int[] GetObservationShape()
	{
		var sColorsCount = SimplePiece.GetColorsCount();
		if (SensorType == Match3SensorType.NaiveCNN)
		{
			return new int[]{Match3Agent.WIDTH, Match3Agent.HEIGHT, sColorsCount + 1};
		}
		if (SensorType == Match3SensorType.Advanced)
		{
			return new int[]{Match3Agent.WIDTH, Match3Agent.HEIGHT, sColorsCount + 2};
		}
		throw new NotImplementedException();
	}

	public class Match3Sensor : ISensor
	{
		private int[] _shape;
		private Match3Agent agent;
		private Match3SensorType sensorType;

		public Match3Sensor(int[] shape, Match3Agent agent, Match3SensorType sensorType)
		{
			_shape = shape;
			this.agent = agent;
			this.sensorType = sensorType;
		}
		public byte[] GetCompressedObservation()
		{
			Debug.Log("Compress");
			return null;
		}

		public SensorCompressionType GetCompressionType()
		{
			return SensorCompressionType.None;
		}

		public string GetName()
		{
			if (sensorType == Match3SensorType.NaiveCNN)
			{
				return "Match3_Tensor";
			}

			return "Match3_Tensor_Advanced";
		}

		public int[] GetObservationShape()
		{
			return _shape;
		}

		public void Reset()
		{
		}

		public void Update()
		{
		}

		/// <summary>
		/// Writes each cell's channels in order and returns the number of values written; a full
		/// NaiveCNN write gives width×height×(colours+1).
		/// </summary>
		public int Write(ObservationWriter writer)
		{
			Debug.Log("Write Sensor");
			var offset = 0;
			var board = agent.GameBoard;
			var validMoves = board.GetValidMoves();
			var movablesMask = GetMoveablePiecesMask(validMoves);
			if (sensorType == Match3SensorType.NaiveCNN)
			{
				var sColorsCount = SimplePiece.GetColorsCount();
				for (var i = 0; i < _shape[0]; i++)
				{
					for (var j = 0; j < _shape[1]; j++)
					{
						for (var k = 0; k < _shape[2]; k++)
						{
							if (k < sColorsCount)
							{
								if (board.GetPieceAt(i, j) is SimplePiece simple)
								{
									// One-hot: the channel whose index equals the piece's
									// SimpleType value is 1, and cells holding any other kind of
									// piece get zeros in every colour channel.
									writer[i, j, k] = (int)simple.SimpleType == k ? 1 : 0;
								}
								else
								{
									writer[i, j, k] = 0;
								}

								offset++;
							}
							else
							{
								var indexLeft = (k - sColorsCount);
								if (indexLeft == 0) //moveable pieces
								{
									if (movablesMask.Contains(new Vector2Point(i, j)))
									{
										writer[i, j, k] = 1;
									}
									else
									{
										writer[i, j, k] = 0;
									}

									offset++;
								}
								else
								{
									throw new NotImplementedException();
								}
							}
						}
					}
				}
			}
			else if (sensorType == Match3SensorType.Advanced)
			{
				WriteAdvanced(ref offset, board,writer, movablesMask);

			}
			else
			{
				throw new NotImplementedException();
			}
			Debug.Log("Write Sensor End");
			return offset;
		}

		private void WriteAdvanced(ref int offset, GameBoard board, ObservationWriter writer, HashSet<Vector2Point> movablesMask)
		{
			// Entries are ordered by their second item, highest first, so channel 0 marks
			// whichever type ranks first on this board rather than one fixed colour.
			var count = board.GetSimpleCount();
			count = count.OrderByDescending(p => p.Item2).ToList();
			for (var i = 0; i < _shape[0]; i++)
			{
				for (var j = 0; j < _shape[1]; j++)
				{
					for (var k = 0; k < _shape[2]; k++)
					{
						if (k < count.Count)
						{
							if (board.GetPieceAt(i, j) is SimplePiece simple)
							{
								writer[i, j, k] = count[k].Item1 == simple.SimpleType ? 1 : 0;
							}
							else
							{
								writer[i, j, k] = 0;
							}

							offset++;
						}
						else
						{
							// Assumes count has as many entries as there are colours; with fewer,
							// indexLeft passes 1 and the default case throws.
							var indexLeft = (k - count.Count);
							switch (indexLeft)
							{
								//moveable
								case 0:
								{
									if (movablesMask.Contains(new Vector2Point(i, j)))
									{
										writer[i, j, k] = 1;
									}
									else
									{
										writer[i, j, k] = 0;
									}

									offset++;
									break;
								}
								case 1:
								{
									// Unlike the other channels, this one holds the raw move
									// count, the same number in every cell.
									writer[i, j, k] = agent.RemainingMoves;
									offset++;
									break;
								}
								default:
									throw new NotImplementedException();
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Marks both cells of each valid swap; Down is y+1 and Up is y−1 because rows grow
		/// downward. Example: (2,3) Up adds (2,3) and (2,2), and cells shared by several swaps are
		/// stored once by the set.
		/// </summary>
		private HashSet<Vector2Point> GetMoveablePiecesMask(IEnumerable<BoardAction> boardActions)
		{
			var result = new HashSet<Vector2Point>();
			foreach (var action in boardActions)
			{
				result.Add(new Vector2Point(action.X, action.Y));
				switch (action.SwipeDirection)
				{
					case SwipeDirection.Down:
						result.Add(new Vector2Point(action.X, action.Y + 1));
						break;
					case SwipeDirection.Up:
						result.Add(new Vector2Point(action.X, action.Y - 1));
						break;
					case SwipeDirection.Right:
						result.Add(new Vector2Point(action.X + 1, action.Y));
						break;
					case SwipeDirection.Left:
						result.Add(new Vector2Point(action.X - 1, action.Y));
						break;
				}
			}
			return result;
		}
	}
}
