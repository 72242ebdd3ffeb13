/*
 * Stand-in for the rest of the Unity engine that the scripts call (UnityEngine): vectors and
 * rotations, the console, the application, JSON, attributes, and the renderers' data. Nothing is
 * drawn: a sprite is a blank placeholder with a name, and a screenshot is an empty file.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x;
		public float y;

		public Vector2(float x, float y)
		{
			this.x = x;
			this.y = y;
		}
	}

	public struct Vector3
	{
		public float x;
		public float y;
		public float z;

		public Vector3(float x, float y, float z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}

		public static Vector3 zero => new Vector3(0, 0, 0);
		public static Vector3 right => new Vector3(1, 0, 0);
		public static Vector3 left => new Vector3(-1, 0, 0);
		public static Vector3 up => new Vector3(0, 1, 0);
		public static Vector3 down => new Vector3(0, -1, 0);
		public static Vector3 forward => new Vector3(0, 0, 1);

		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
		public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

		internal static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
	}

	public struct Quaternion
	{
		public float x;
		public float y;
		public float z;
		public float w;

		public static Quaternion identity => new Quaternion { w = 1 };

		/// <summary>A rotation of angle degrees about axis.</summary>
		public static Quaternion AngleAxis(float angle, Vector3 axis)
		{
			var half = angle * MathF.PI / 360f;
			var v = axis * (MathF.Sin(half) / MathF.Sqrt(axis.x * axis.x + axis.y * axis.y + axis.z * axis.z));
			return new Quaternion { x = v.x, y = v.y, z = v.z, w = MathF.Cos(half) };
		}

		public static Vector3 operator *(Quaternion rotation, Vector3 point)
		{
			var u = new Vector3(rotation.x, rotation.y, rotation.z);
			var t = Vector3.Cross(u, point) * 2;
			return point + t * rotation.w + Vector3.Cross(u, t);
		}
	}

	public static class Mathf
	{
		public static float Abs(float f) => Math.Abs(f);
	}

	/// <summary>The console.</summary>
	public static class Debug
	{
		public static void Log(object message) => Console.WriteLine(message);

		public static void Log(object message, Object context) => Console.WriteLine(message);

		public static void LogError(object message) => Console.WriteLine($"Error: {message}");

		public static void LogException(Exception exception) => Console.WriteLine($"Exception: {exception.GetType().Name}: {exception.Message}");
	}

	public static class Application
	{
		/// <summary>As in the editor, the project's Assets folder under the current directory.</summary>
		public static string dataPath => Path.Combine(Directory.GetCurrentDirectory(), "Assets");
		public static bool isBatchMode => Environment.GetCommandLineArgs().Contains("-batchmode");
		/// <summary>Not Unity's: set by Quit, read by the program that runs the frame loop.</summary>
		public static bool quitRequested { get; internal set; }

		public static void Quit() => quitRequested = true;
	}

	public static class JsonUtility
	{
		public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, new JsonSerializerOptions { IncludeFields = true });
	}

	public static class ScreenCapture
	{
		/// <summary>No renderer here: writes an empty placeholder file at the path.</summary>
		public static void CaptureScreenshot(string filename) => File.WriteAllBytes(filename, Array.Empty<byte>());
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SerializeField : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Field)]
	public sealed class SpaceAttribute : Attribute
	{
	}

	[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
	public sealed class RequireComponent : Attribute
	{
		public RequireComponent(Type type)
		{
		}
	}

	public class AnimationCurve
	{
	}

	public class Sprite : Object
	{
	}

	public class SpriteRenderer : Component
	{
		public Sprite sprite;
	}

	public class LineRenderer : Component
	{
		[SerializeField]
		private Vector3[] positions = new Vector3[2];

		public int positionCount
		{
			get => positions.Length;
			set => Array.Resize(ref positions, value);
		}

		public void SetPosition(int index, Vector3 position) => positions[index] = position;

		public Vector3 GetPosition(int index) => positions[index];
	}
}
