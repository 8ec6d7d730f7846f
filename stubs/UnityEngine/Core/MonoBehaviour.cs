// Stands in for the Unity engine: UnityEngine.MonoBehaviour. The engine calls Awake, OnEnable, Start,
// Update, LateUpdate, OnDisable, OnDestroy and OnApplicationQuit by reflection (private methods too)
// and runs coroutines, all from EngineLoop.RunFrame.
using System;
using System.Collections;
using System.Reflection;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		private Messages mMessages;
		private bool mAwoken;
		private bool mOnEnableCalled;
		private bool mStarted;
		private bool mDestroyCalled;
		private Action mUpdate;
		private Action mLateUpdate;

		public MonoBehaviour()
		{
		}

		internal bool IsStarted { get { return mStarted; } }
		internal Action UpdateAction { get { return mUpdate; } }
		internal Action LateUpdateAction { get { return mLateUpdate; } }

		/// <summary>True while the behaviour is awake, enabled, on an active object and not destroyed.</summary>
		internal bool IsRunning { get { return mOnEnableCalled && !mDestroyCalled && !IsDestroyed; } }

		// Life cycle, driven by GameObject activation, Behaviour.enabled and EngineLoop

		internal void EngineActivate()
		{
			if (mDestroyCalled) return;
			if (!mAwoken)
			{
				mAwoken = true;
				mMessages = Messages.For(GetType());
				if (mMessages.Update != null) mUpdate = (Action)mMessages.Update.CreateDelegate(typeof(Action), this);
				if (mMessages.LateUpdate != null) mLateUpdate = (Action)mMessages.LateUpdate.CreateDelegate(typeof(Action), this);
				EngineLoop.Register(this);
				Call(mMessages.Awake);
				if (mDestroyCalled || gameObject == null || !gameObject.activeInHierarchy) return;
			}
			if (enabled) EngineEnable();
		}

		internal void EngineEnable()
		{
			if (!mAwoken || mOnEnableCalled || mDestroyCalled) return;
			mOnEnableCalled = true;
			Call(mMessages.OnEnable);
			if (!mStarted && mOnEnableCalled) EngineLoop.QueueStart(this);
		}

		internal void EngineDisable()
		{
			if (!mOnEnableCalled) return;
			mOnEnableCalled = false;
			Call(mMessages.OnDisable);
		}

		/// <summary>The GameObject went inactive: OnDisable, and its coroutines stop.</summary>
		internal void EngineDeactivate()
		{
			EngineDisable();
			StopAllCoroutines();
		}

		internal void EngineDestroy()
		{
			if (mDestroyCalled) return;
			EngineDisable();
			StopAllCoroutines();
			mDestroyCalled = true;
			if (mAwoken) Call(mMessages.OnDestroy);
		}

		internal void EngineStart()
		{
			if (mStarted || !IsRunning) return;
			mStarted = true;
			object result = Call(mMessages.Start);
			IEnumerator routine = result as IEnumerator;
			if (routine != null) StartCoroutine(routine);
		}

		internal void EngineQuit()
		{
			if (mAwoken && !mDestroyCalled) Call(mMessages.OnApplicationQuit);
		}

		private object Call(MethodInfo method)
		{
			if (method == null) return null;
			try
			{
				return method.Invoke(this, null);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
				return null;
			}
		}

		// Coroutines

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			return StartCoroutine(routine, null);
		}

		/// <summary>Starts the named method (any visibility, returning IEnumerator) as a coroutine.</summary>
		public Coroutine StartCoroutine(string methodName)
		{
			MethodInfo method = Messages.FindMethod(GetType(), methodName, null);
			if (method == null || !typeof(IEnumerator).IsAssignableFrom(method.ReturnType))
			{
				Debug.LogError("Coroutine '" + methodName + "' couldn't be started!");
				return null;
			}
			IEnumerator routine;
			try
			{
				routine = (IEnumerator)method.Invoke(this, null);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
				return null;
			}
			return StartCoroutine(routine, methodName);
		}

		private Coroutine StartCoroutine(IEnumerator routine, string methodName)
		{
			if (routine == null) throw new NullReferenceException("routine is null");
			if (IsDestroyed || mDestroyCalled || gameObject == null || !gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
				return null;
			}
			Coroutine coroutine = new Coroutine(this, routine, methodName);
			EngineLoop.AddCoroutine(coroutine);
			coroutine.Step();
			return coroutine;
		}

		public void StopCoroutine(string methodName)
		{
			EngineLoop.StopCoroutines(this, c => c.MethodName == methodName);
		}

		public void StopAllCoroutines()
		{
			EngineLoop.StopCoroutines(this, c => true);
		}
	}
}
