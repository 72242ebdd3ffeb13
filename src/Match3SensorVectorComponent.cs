/*
 * Flattens the board into one ML-Agents observation vector: for every cell, one 0/1 value per
 * colour for its piece, then a 1 if the cell belongs to any valid swap. The component sizes the
 * vector from the agent's fixed width and height, and Match3VectorSensor writes it row by row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Logic;
using UnityEngine;
using Unity.MLAgents;
using Unity.MLAgents.Sensors;
public class Match3SensorVectorComponent : SensorComponent
{
	private Match3Agent m_Agent;

	public override ISensor CreateSensor()
	{
		Debug.Log("CreateSensor");
		m_Agent = GetComponent<Match3Agent>();
		return new Match3VectorSensor(GetObservationShape(), m_Agent);
	}

	public override int[] GetObservationShape()
	{
		var sColorsCount = SimplePiece.GetColorsCount();
	
		// Example: an 8×8 board with 6 colours gives 8·8·7 = 448 values.
		return new int[] {Match3Agent.WIDTH * Match3Agent.HEIGHT * (sColorsCount+1)};
	}

	public class Match3VectorSensor : ISensor
	{
		private int[] _shape;
		private Match3Agent agent;

		public Match3VectorSensor(int[] shape, Match3Agent agent)
		{
			_shape = shape;
			this.agent = agent;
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
			return "Match3_Vector_Tensor";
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
		/// Returns the count written, which matches the shape only when the board's Width and
		/// Height equal Match3Agent.WIDTH and HEIGHT.
		/// </summary>
		public int Write(ObservationWriter writer)
		{
			Debug.Log("Write Sensor", agent.gameObject);
			var offset = 0;
			var board = agent.GameBoard;
			var validMoves = board.GetValidMoves();
			var movablesMask = GetMoveablePiecesMask(validMoves);

			var sColorsCount = SimplePiece.GetColorsCount();
			// Row-major order: cell (x=j, y=i) starts at offset (i·Width + j)·(colours+1). With 8
			// columns and 6 colours, cell (2,1) starts at (8+2)·7 = 70.
			for (var i = 0; i < board.Height; i++)
			{
				for (var j = 0; j < board.Width; j++)
				{
					for (var k = 0; k < (sColorsCount + 1); k++)
					{
						if (k < sColorsCount)
						{
							if (board.GetPieceAt(j,i) is SimplePiece simple)
							{
								writer[offset] = (int)simple.SimpleType == k ? 1 : 0;
							}
							else
							{
								writer[offset] = 0;
							}

							offset++;
						}
						else
						{
							var indexLeft = (k - sColorsCount);
							if (indexLeft == 0) //moveable pieces
							{
								if (movablesMask.Contains(new Vector2Point(j,i)))
								{
									writer[offset] = 1;
								}
								else
								{
									writer[offset] = 0;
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

			Debug.Log("Write Sensor End");
			return offset;
		}

		/// <summary>
		/// Same mask as the grid sensor's: each valid swap marks its own cell and the neighbour it
		/// swaps with.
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
