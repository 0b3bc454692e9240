// Stand-in for the engine's resource-manager operation handles: the operations here finish when they are made
// (they read local files), so a handle is created done, with its status, result or exception.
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

        public bool IsDone { get; }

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
