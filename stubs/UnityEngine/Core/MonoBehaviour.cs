// Stand-in for Unity's MonoBehaviour, coroutines and yield instructions: run by the frame loop in Engine.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal int Sequence;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            Coroutines.Add(coroutine);
            coroutine.Step(Coroutine.Phase.Update);
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in Coroutines) c.Finished = true;
            Coroutines.Clear();
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Phase { Update, EndOfFrame }

        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitingOn;
        float resumeAt;
        int resumeFrame;
        internal bool Finished;
        bool begun;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        bool Ready(Phase phase)
        {
            switch (waitingOn)
            {
                case null: return phase == Phase.Update && Time.frameCount > resumeFrame;
                case WaitForEndOfFrame _: return phase == Phase.EndOfFrame;
                case WaitForSeconds _: return phase == Phase.Update && Time.time >= resumeAt;
                case Coroutine c: return phase == Phase.Update && c.Finished;
                case AsyncOperation op: return phase == Phase.Update && op.isDone;
                default: return phase == Phase.Update && Time.frameCount > resumeFrame;
            }
        }

        internal void Step(Phase phase)
        {
            if (Finished) return;
            if (begun && !Ready(phase)) return;
            begun = true;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    Finish();
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    continue;
                }
                object current = top.Current;
                if (current is IEnumerator nested && !(current is CustomYieldInstruction))
                {
                    stack.Push(nested);
                    continue;
                }
                if (current is CustomYieldInstruction custom)
                {
                    stack.Push(custom);
                    waitingOn = null;
                    resumeFrame = Time.frameCount;
                    return;
                }
                waitingOn = current;
                resumeFrame = Time.frameCount;
                if (current is WaitForSeconds w) resumeAt = Time.time + w.Seconds;
                return;
            }
            Finish();
        }

        void Finish()
        {
            Finished = true;
            owner.Coroutines.Remove(this);
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) { Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
        public WaitForEndOfFrame() { }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool Internal_Done;
        public bool isDone => Internal_Done;
        /// <summary>
        /// Handlers run only from Internal_Complete, so a handler added after the operation is done
        /// never runs here. In Unity, a handler added after completion is called at once.
        /// </summary>
        public event Action<AsyncOperation> completed;

        internal void Internal_Complete()
        {
            Internal_Done = true;
            completed?.Invoke(this);
        }
    }

    public class ResourceRequest : AsyncOperation
    {
        internal Object Asset;
        public Object asset => Asset;
    }
}
