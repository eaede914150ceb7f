// Stand-in for Unity's UnityEvent: persistent listeners (set up in a prefab, each with an on/off state) and runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    /// <summary>
    /// Persistent calls run first, in order, skipping those switched Off, then runtime listeners
    /// run. Both lists are copied before the calls, so a listener that changes them during Invoke
    /// does not disturb that call.
    /// </summary>
    public delegate void UnityAction();

    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    public abstract class UnityEventBase
    {
        internal sealed class PersistentCall
        {
            public Delegate Call;
            public UnityEventCallState State = UnityEventCallState.RuntimeOnly;
        }

        internal List<PersistentCall> m_persistentCalls = new List<PersistentCall>();

        public int GetPersistentEventCount() => m_persistentCalls.Count;

        public string GetPersistentMethodName(int index) => m_persistentCalls[index].Call.Method.Name;

        public void SetPersistentListenerState(int index, UnityEventCallState state) => m_persistentCalls[index].State = state;

        // A copy for Instantiate: persistent listeners are copied (retargeted to the copy's objects), runtime ones are not.
        internal UnityEventBase CloneForInstantiate(Func<object, object> remap)
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.m_persistentCalls = new List<PersistentCall>();
            foreach (PersistentCall p in m_persistentCalls)
            {
                Delegate call = p.Call;
                object target = remap(call.Target);
                if (call.Target != null && !ReferenceEquals(target, call.Target))
                    call = Delegate.CreateDelegate(call.GetType(), target, call.Method);
                copy.m_persistentCalls.Add(new PersistentCall { Call = call, State = p.State });
            }
            copy.ResetRuntimeListeners();
            return copy;
        }

        internal abstract void ResetRuntimeListeners();
    }

    public class UnityEvent : UnityEventBase
    {
        private List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_listeners.Add(call);

        public void RemoveListener(UnityAction call) => m_listeners.Remove(call);

        public void RemoveAllListeners() => m_listeners.Clear();

        public void Invoke()
        {
            foreach (PersistentCall p in m_persistentCalls.ToArray())
                if (p.State != UnityEventCallState.Off)
                    ((UnityAction)p.Call)();
            foreach (UnityAction listener in m_listeners.ToArray())
                listener();
        }

        internal override void ResetRuntimeListeners() => m_listeners = new List<UnityAction>();
    }

    // Stands in for the editor's way of adding a persistent listener to a prefab's event.
    public static class UnityEventTools
    {
        public static void AddPersistentListener(UnityEvent unityEvent, UnityAction call) =>
            unityEvent.m_persistentCalls.Add(new UnityEventBase.PersistentCall { Call = call });
    }
}
