// Stands in for the Unity engine: coroutines and their yield instructions (null, WaitForSeconds,
// WaitForEndOfFrame, another Coroutine, a nested IEnumerator, a WWW), stepped by EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class YieldInstruction
	{
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float Seconds;

		public WaitForSeconds(float seconds)
		{
			Seconds = seconds;
		}
	}

	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour Owner;
		internal readonly string MethodName;
		private readonly Stack<IEnumerator> mStack = new Stack<IEnumerator>();
		private object mWait;
		private int mWaitFrame;
		private float mResumeTime;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
		{
			Owner = owner;
			MethodName = methodName;
			mStack.Push(routine);
		}

		internal bool Done { get; private set; }

		internal void Stop() { Done = true; mStack.Clear(); }

		/// <summary>Runs the routine (and the IEnumerators it yields) up to its next yield instruction.</summary>
		internal void Step()
		{
			while (!Done)
			{
				if (mStack.Count == 0)
				{
					Done = true;
					return;
				}
				IEnumerator top = mStack.Peek();
				bool moved;
				try
				{
					moved = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					Stop();
					return;
				}
				if (Done) return;
				if (!moved)
				{
					mStack.Pop();
					continue;
				}
				object current = top.Current;
				IEnumerator nested = current as IEnumerator;
				if (nested != null)
				{
					mStack.Push(nested);
					continue;
				}
				mWait = current;
				mWaitFrame = Time.frameCount;
				WaitForSeconds seconds = current as WaitForSeconds;
				if (seconds != null) mResumeTime = Time.time + seconds.Seconds;
				if (current is WaitForEndOfFrame && EngineLoop.InEndOfFrame) mWaitFrame = Time.frameCount + 1;
				return;
			}
		}

		/// <summary>Whether the routine may go on in the phase after Update (or, atEndOfFrame, after LateUpdate).</summary>
		internal bool CanResume(bool atEndOfFrame)
		{
			if (Done) return false;
			if (mWait is WaitForEndOfFrame) return atEndOfFrame && Time.frameCount >= mWaitFrame;
			if (atEndOfFrame) return false;
			Coroutine other = mWait as Coroutine;
			if (other != null) return other.Done;
			WWW www = mWait as WWW;
			if (www != null) return www.isDone;
			WaitForSeconds seconds = mWait as WaitForSeconds;
			if (seconds != null) return Time.frameCount > mWaitFrame && Time.time >= mResumeTime;
			return Time.frameCount > mWaitFrame;
		}
	}
}
