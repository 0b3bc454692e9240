// Stand-in for the engine's resource-manager operation handles: the operations here read local files when they are
// made, so a handle is created with its status, result or exception; a load reports done from the next frame on.
using System;
using System.Collections;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        Succeeded,
        Failed
    }

    /// <summary>A coroutine waits on a handle as on any IEnumerator: MoveNext is true while the operation runs.</summary>
    public class AsyncOperationHandle : IEnumerator
    {
        internal AsyncOperationHandle(Exception failure)
        {
            Status = failure == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            OperationException = failure;
            IsDone = true;
        }

        public AsyncOperationStatus Status { get; }

        public Exception OperationException { get; }

        public bool IsDone { get; private set; }

        /// <summary>Reports done only from the next frame on, as an asynchronous load does.</summary>
        internal T DoneNextFrame<T>() where T : AsyncOperationHandle
        {
            IsDone = false;
            Player.Post(() => IsDone = true);
            return (T)this;
        }

        object IEnumerator.Current
        {
            get { return null; }
        }

        bool IEnumerator.MoveNext()
        {
            return !IsDone;
        }

        void IEnumerator.Reset()
        {
            throw new NotSupportedException();
        }
    }

    public class AsyncOperationHandle<T> : AsyncOperationHandle
    {
        internal AsyncOperationHandle(T result, Exception failure) : base(failure)
        {
            Result = result;
        }

        public T Result { get; }
    }
}
