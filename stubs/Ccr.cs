// Stand-in for Microsoft.Ccr.Core (the Concurrency and Coordination Runtime): tasks run on the
// caller's thread.
using System;
using System.Threading.Tasks;

namespace Microsoft.Ccr.Core
{
    public interface ITask
    {
        void Execute();
    }

    public class DispatcherQueue
    {
    }

    public class EmptyValue
    {
        public static readonly EmptyValue SharedInstance = new EmptyValue();
    }

    public delegate void Handler<T>(T value);

    /// <summary>Holds the first item posted to either side.</summary>
    public class PortSet<T0, T1>
    {
        internal readonly TaskCompletionSource<object> Item = new TaskCompletionSource<object>();

        public void Post(T0 item) { Item.TrySetResult(item); }

        public void Post(T1 item) { Item.TrySetResult(item); }
    }

    public static class Arbiter
    {
        /// <summary>A task that waits for the port's item and calls the handler that fits it.</summary>
        public static ITask Choice<T0, T1>(PortSet<T0, T1> port, Handler<T0> handler0, Handler<T1> handler1)
        {
            return new ActionTask(delegate
            {
                object item = port.Item.Task.Result;
                if (item is T0)
                    handler0((T0)item);
                else
                    handler1((T1)item);
            });
        }

        private class ActionTask : ITask
        {
            private readonly Action m_action;

            public ActionTask(Action action) { m_action = action; }

            public void Execute() { m_action(); }
        }
    }
}
