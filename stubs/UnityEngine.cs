/*
 * Stand-in for the Unity engine's scene (UnityEngine): objects, components, transforms, the
 * messages (Awake, OnEnable, Start, FixedUpdate, Update, OnDestroy, found by name as Unity does),
 * coroutines and the frame loop, with simulated time. No renderer, no physics, no editor. A prefab
 * stands here as an inactive object, as an asset stays out of the scene; what Instantiate makes of
 * it is active. EngineLoop is not Unity's: it is the player loop, for the program that plays the
 * engine's part.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

namespace UnityEngine
{
	public class Object
	{
		public string name { get; set; }

		public static T Instantiate<T>(T original, Transform parent) where T : Object => EngineLoop.Copy(original, parent, null);

		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => EngineLoop.Copy(original, null, position);

		/// <summary>The object leaves the scene at the end of the frame.</summary>
		public static void Destroy(Object obj) => EngineLoop.toDestroy.Add((GameObject)obj);

		public static T[] FindObjectsOfType<T>(bool includeInactive = false) => EngineLoop.objects
			.Where(o => includeInactive || o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().ToArray();
	}

	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool destroyed;

		public GameObject(string name = "GameObject")
		{
			this.name = name;
			transform = new Transform { gameObject = this, awake = true };
			components.Add(transform);
			EngineLoop.objects.Add(this);
		}

		public Transform transform { get; }
		public bool activeSelf { get; internal set; } = true;
		public bool activeInHierarchy => activeSelf && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

		public void SetActive(bool value)
		{
			activeSelf = value;
			EngineLoop.Awaken(this);
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type type)
		{
			var component = (Component)Activator.CreateInstance(type);
			component.gameObject = this;
			components.Add(component);
			EngineLoop.Awaken(this);
			return component;
		}

		public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

		public T[] GetComponents<T>() => components.OfType<T>().ToArray();
	}

	public class Component : Object
	{
		internal bool awake;

		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;

		public T GetComponent<T>() => gameObject.GetComponent<T>();

		public T[] GetComponents<T>() => gameObject.GetComponents<T>();
	}

	/// <summary>Position and scale; a child's position is its parent's plus its own.</summary>
	public class Transform : Component
	{
		internal readonly List<Transform> children = new List<Transform>();
		private Transform parentTransform;
		public Vector3 localPosition;
		public Vector3 localScale = new Vector3(1, 1, 1);

		public Transform parent
		{
			get => parentTransform;
			set
			{
				parentTransform?.children.Remove(this);
				parentTransform = value;
				value?.children.Add(this);
			}
		}

		public Vector3 position
		{
			get => parent == null ? localPosition : parent.position + localPosition;
			set => localPosition = parent == null ? value : value - parent.position;
		}

		public Transform GetChild(int index) => children[index];
	}

	public class MonoBehaviour : Component
	{
		public void StartCoroutine(IEnumerator routine) => EngineLoop.StartRoutine(this, routine);
	}

	public abstract class YieldInstruction
	{
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float seconds;

		public WaitForSeconds(float seconds)
		{
			this.seconds = seconds;
		}
	}

	public sealed class WaitUntil : YieldInstruction
	{
		internal readonly Func<bool> predicate;

		public WaitUntil(Func<bool> predicate)
		{
			this.predicate = predicate;
		}
	}

	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	/// <summary>Lets async code await a yield instruction; it resumes on the frame loop.</summary>
	public static class YieldInstructionExtensions
	{
		public static YieldAwaiter GetAwaiter(this YieldInstruction instruction) => new YieldAwaiter(instruction);
	}

	public sealed class YieldAwaiter : INotifyCompletion
	{
		private readonly YieldInstruction instruction;

		internal YieldAwaiter(YieldInstruction instruction)
		{
			this.instruction = instruction;
		}

		public bool IsCompleted => false;

		public void OnCompleted(Action continuation) => EngineLoop.StartRoutine(null, Then(continuation));

		public void GetResult()
		{
		}

		private IEnumerator Then(Action continuation)
		{
			yield return instruction;
			continuation();
		}
	}

	public static class Time
	{
		public static float deltaTime => 0.02f;
		public static float time { get; internal set; }
	}

	/// <summary>The player loop: one call, one frame.</summary>
	public static class EngineLoop
	{
		internal static readonly List<GameObject> objects = new List<GameObject>();
		internal static readonly List<GameObject> toDestroy = new List<GameObject>();
		private static readonly List<Component> toStart = new List<Component>();
		private static readonly List<Routine> routines = new List<Routine>();
		private static readonly Queue<(SendOrPostCallback, object)> posted = new Queue<(SendOrPostCallback, object)>();
		private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
		private static readonly LoopContext context = new LoopContext();
		private static int frame;

		/// <summary>
		/// Start for the new components, FixedUpdate, Update, the coroutines and async code that
		/// waited, the end of the frame, then the objects destroyed during it leave the scene.
		/// </summary>
		public static void RunFrame()
		{
			var previous = SynchronizationContext.Current;
			SynchronizationContext.SetSynchronizationContext(context);
			frame++;
			Time.time += Time.deltaTime;
			foreach (var component in toStart.ToArray())
			{
				toStart.Remove(component);
				Send(component, "Start");
			}
			Broadcast("FixedUpdate");
			Broadcast("Update");
			Resume(false);
			while (posted.TryDequeue(out var post))
			{
				Guard(() => post.Item1(post.Item2));
			}
			Resume(true);
			foreach (var gameObject in toDestroy.ToArray())
			{
				Remove(gameObject);
			}
			toDestroy.Clear();
			SynchronizationContext.SetSynchronizationContext(previous);
		}

		/// <summary>Unloads the scene: every object is destroyed and the clock starts again.</summary>
		public static void Reset()
		{
			foreach (var gameObject in objects.ToArray())
			{
				Remove(gameObject);
			}
			toDestroy.Clear();
			toStart.Clear();
			routines.Clear();
			posted.Clear();
			Time.time = 0;
			Application.quitRequested = false;
		}

		internal static void Awaken(GameObject gameObject)
		{
			if (!gameObject.activeInHierarchy)
			{
				return;
			}
			foreach (var component in gameObject.components.ToArray())
			{
				if (!component.awake)
				{
					component.awake = true;
					Send(component, "Awake");
					Send(component, "OnEnable");
					toStart.Add(component);
				}
			}
			foreach (var child in gameObject.transform.children.ToArray())
			{
				Awaken(child.gameObject);
			}
		}

		internal static void StartRoutine(MonoBehaviour owner, IEnumerator routine)
		{
			var started = new Routine { owner = owner };
			started.stack.Push(routine);
			routines.Add(started);
			Step(started);
		}

		/// <summary>
		/// Copies the object with its components and children. Serialized fields are copied, as
		/// Unity does; those that point into the copied hierarchy point at the copies.
		/// </summary>
		internal static T Copy<T>(T original, Transform parent, Vector3? position) where T : Object
		{
			var map = new Dictionary<Object, Object>();
			var root = original as GameObject ?? ((Component)(Object)original).gameObject;
			var copy = Clone(root, map);
			foreach (var (from, to) in map)
			{
				if (from is Component)
				{
					for (var type = from.GetType(); type != typeof(MonoBehaviour) && type != typeof(Component); type = type.BaseType)
					{
						foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
						{
							if ((field.IsPublic || field.IsDefined(typeof(SerializeField))) && !field.IsInitOnly && !field.IsNotSerialized)
							{
								field.SetValue(to, MapValue(field.GetValue(from), map));
							}
						}
					}
				}
			}
			copy.transform.parent = parent;
			if (position != null)
			{
				copy.transform.position = position.Value;
			}
			copy.SetActive(true);
			return (T)map[original];
		}

		private static GameObject Clone(GameObject original, Dictionary<Object, Object> map)
		{
			var copy = new GameObject(original.name + "(Clone)");
			copy.activeSelf = false;
			map[original] = copy;
			map[original.transform] = copy.transform;
			foreach (var component in original.components.Skip(1))
			{
				map[component] = copy.AddComponent(component.GetType());
			}
			foreach (var child in original.transform.children)
			{
				var childCopy = Clone(child.gameObject, map);
				childCopy.transform.parent = copy.transform;
				childCopy.activeSelf = child.gameObject.activeSelf;
			}
			return copy;
		}

		private static object MapValue(object value, Dictionary<Object, Object> map)
		{
			if (value is Object unityObject)
			{
				return map.TryGetValue(unityObject, out var copy) ? copy : unityObject;
			}
			if (value is Array array)
			{
				var copy = (Array)array.Clone();
				for (var i = 0; i < array.Length; i++)
				{
					copy.SetValue(MapValue(array.GetValue(i), map), i);
				}
				return copy;
			}
			return value;
		}

		private static void Remove(GameObject gameObject)
		{
			if (gameObject.destroyed)
			{
				return;
			}
			foreach (var child in gameObject.transform.children.ToArray())
			{
				Remove(child.gameObject);
			}
			gameObject.destroyed = true;
			foreach (var component in gameObject.components.Where(c => c.awake))
			{
				Send(component, "OnDestroy");
			}
			gameObject.transform.parent = null;
			objects.Remove(gameObject);
		}

		private static void Broadcast(string message)
		{
			foreach (var gameObject in objects.ToArray())
			{
				foreach (var component in gameObject.components.ToArray())
				{
					if (component.awake && gameObject.activeInHierarchy)
					{
						Send(component, message);
					}
				}
			}
		}

		/// <summary>Calls the message of that name, private or inherited; one that throws is logged.</summary>
		private static void Send(Component component, string message)
		{
			var type = component.GetType();
			if (!messages.TryGetValue((type, message), out var method))
			{
				for (var t = type; method == null && t != null; t = t.BaseType)
				{
					method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
				}
				messages[(type, message)] = method;
			}
			if (method != null)
			{
				Guard(() => method.Invoke(component, null));
			}
		}

		private static void Guard(Action action)
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				Debug.LogException(e is TargetInvocationException ? e.InnerException : e);
			}
		}

		/// <summary>Resumes the coroutines whose wait is over: at the end of the frame, or before it.</summary>
		private static void Resume(bool endOfFrame)
		{
			foreach (var routine in routines.ToArray())
			{
				if (routine.owner != null && routine.owner.gameObject.destroyed)
				{
					routines.Remove(routine);
				}
				else if (routine.wait is WaitForEndOfFrame ? endOfFrame : !endOfFrame && routine.frame < frame && routine.wait switch
				{
					WaitForSeconds wait => Time.time >= routine.until,
					WaitUntil wait => wait.predicate(),
					_ => true
				})
				{
					Step(routine);
				}
			}
		}

		/// <summary>Runs the coroutine to its next wait; a yielded IEnumerator runs nested.</summary>
		private static void Step(Routine routine)
		{
			while (routine.stack.Count > 0)
			{
				var top = routine.stack.Peek();
				bool more;
				try
				{
					more = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					break;
				}
				if (!more)
				{
					routine.stack.Pop();
				}
				else if (top.Current is IEnumerator nested)
				{
					routine.stack.Push(nested);
				}
				else
				{
					routine.wait = top.Current;
					routine.frame = frame;
					if (routine.wait is WaitForSeconds seconds)
					{
						routine.until = Time.time + seconds.seconds;
					}
					return;
				}
			}
			routines.Remove(routine);
		}

		private sealed class Routine
		{
			public readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
			public MonoBehaviour owner;
			public object wait;
			public int frame;
			public float until;
		}

		/// <summary>Async code resumes on the frame loop, and async void failures are logged.</summary>
		private sealed class LoopContext : SynchronizationContext
		{
			public override void Post(SendOrPostCallback callback, object state) => posted.Enqueue((callback, state));
		}
	}
}
