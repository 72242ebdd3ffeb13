/*
 * Stand-in for DOTween (DG.Tweening): tweens that move or scale a transform over their duration on
 * the frame loop, sequences that run their parts in turn, and callbacks when they are done. Easing
 * is linear here. Tweens play as they are made; those of a destroyed object are dropped.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
	public delegate void TweenCallback();

	public enum Ease { Linear, InSine, InBack }

	public abstract class Tween
	{
		internal Transform target;
		internal TweenCallback onComplete;

		internal virtual bool Dead => target != null && target.gameObject.destroyed;

		/// <summary>Advances the tween by elapsed seconds; true when it has completed.</summary>
		internal abstract bool Advance(float elapsed);

		internal bool Complete()
		{
			onComplete?.Invoke();
			return true;
		}
	}

	public sealed class Tweener : Tween
	{
		private readonly float duration;
		private readonly System.Func<Vector3> get;
		private readonly System.Action<Vector3> set;
		private readonly Vector3 end;
		private Vector3 start;
		private float time = -1;

		internal Tweener(Transform target, float duration, System.Func<Vector3> get, System.Action<Vector3> set, Vector3 end)
		{
			this.target = target;
			this.duration = duration;
			this.get = get;
			this.set = set;
			this.end = end;
		}

		internal override bool Advance(float elapsed)
		{
			if (time < 0)
			{
				start = get();
				time = 0;
			}
			time += elapsed;
			if (time < duration)
			{
				set(start + (end - start) * (time / duration));
				return false;
			}
			set(end);
			return Complete();
		}
	}

	public sealed class Sequence : Tween
	{
		private readonly List<Tween> parts = new List<Tween>();

		internal override bool Dead => parts.Exists(part => part.Dead);

		internal override bool Advance(float elapsed)
		{
			while (parts.Count > 0)
			{
				if (!parts[0].Advance(elapsed))
				{
					return false;
				}
				parts.RemoveAt(0);
				elapsed = 0;
			}
			return Complete();
		}

		public Sequence Append(Tween tween)
		{
			DOTween.playing.Remove(tween);
			parts.Add(tween);
			return this;
		}

		public Sequence AppendCallback(TweenCallback callback) => Append(new Call(callback));

		private sealed class Call : Tween
		{
			private readonly TweenCallback callback;

			public Call(TweenCallback callback)
			{
				this.callback = callback;
			}

			internal override bool Advance(float elapsed)
			{
				callback();
				return true;
			}
		}
	}

	public static class DOTween
	{
		internal static readonly List<Tween> playing = new List<Tween>();
		private static Runner runner;

		public static Sequence Sequence() => Play(new Sequence());

		internal static T Play<T>(T tween) where T : Tween
		{
			if (runner == null)
			{
				runner = new GameObject("[DOTween]").AddComponent<Runner>();
			}
			playing.Add(tween);
			return tween;
		}

		/// <summary>Steps the tweens each frame; one whose callback throws is logged and dropped.</summary>
		private sealed class Runner : MonoBehaviour
		{
			private void Update()
			{
				foreach (var tween in playing.ToArray())
				{
					try
					{
						if (tween.Dead || tween.Advance(Time.deltaTime))
						{
							playing.Remove(tween);
						}
					}
					catch (System.Exception e)
					{
						playing.Remove(tween);
						Debug.LogException(e);
					}
				}
			}

			private void OnDestroy()
			{
				playing.Clear();
				runner = null;
			}
		}
	}

	public static class TweenExtensions
	{
		public static Tweener DOMove(this Transform transform, Vector3 endValue, float duration) =>
			DOTween.Play(new Tweener(transform, duration, () => transform.position, value => transform.position = value, endValue));

		public static Tweener DOScale(this Transform transform, float endValue, float duration) =>
			DOTween.Play(new Tweener(transform, duration, () => transform.localScale, value => transform.localScale = value, new Vector3(endValue, endValue, endValue)));

		/// <summary>Easing is linear in this stand-in.</summary>
		public static T SetEase<T>(this T tween, Ease ease) where T : Tween => tween;

		public static T SetEase<T>(this T tween, AnimationCurve curve) where T : Tween => tween;

		public static T OnComplete<T>(this T tween, TweenCallback action) where T : Tween
		{
			tween.onComplete = action;
			return tween;
		}

		public static T Play<T>(this T tween) where T : Tween => tween;
	}
}
