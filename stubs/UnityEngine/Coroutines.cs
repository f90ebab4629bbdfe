// The engine's stand-in (UnityEngine): yield instructions that the frame loop's coroutines wait on.
using System;
using System.Collections;

namespace UnityEngine
{
    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private float m_until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting { get { if (m_until < 0f) m_until = Time.unscaledTime + waitTime; if (Time.unscaledTime < m_until) return true; m_until = -1f; return false; } }
    }
    public sealed class WaitUntil : CustomYieldInstruction { private readonly Func<bool> m_p; public WaitUntil(Func<bool> predicate) { m_p = predicate; } public override bool keepWaiting => !m_p(); }
    public sealed class WaitWhile : CustomYieldInstruction { private readonly Func<bool> m_p; public WaitWhile(Func<bool> predicate) { m_p = predicate; } public override bool keepWaiting => m_p(); }
}
