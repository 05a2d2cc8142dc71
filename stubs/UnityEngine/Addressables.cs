// Stand-in for Unity's Addressables: keys are looked up in a registry that the game stand-in fills.
// A load completes during the next frame; WaitForCompletion completes it at once; an unknown key
// gives a failed handle.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        private static readonly Dictionary<string, Func<object>> registry = new Dictionary<string, Func<object>>();
        private static readonly Dictionary<string, object> loaded = new Dictionary<string, object>();
        internal static readonly List<Operation> pending = new List<Operation>();

        /// <summary>Stand-in only: the game registers each address with the asset it stands for,
        /// made on first load and shared afterwards.</summary>
        public static void Register(string key, Func<object> create) => registry[key] = create;

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
        {
            var op = new Operation { key = key?.ToString() };
            pending.Add(op);
            return new AsyncOperationHandle<T>(op);
        }

        /// <summary>
        /// Releasing does nothing in this stub, so a loaded asset stays shared for later loads,
        /// unlike Addressables, which lowers the handle's reference count and can unload the asset
        /// when it reaches zero.
        /// </summary>
        public static void Release<T>(AsyncOperationHandle<T> handle)
        {
        }

        internal static void Complete(Operation op)
        {
            if (op.IsDone) return;
            pending.Remove(op);
            if (op.key != null && registry.TryGetValue(op.key, out Func<object> create))
            {
                if (!loaded.TryGetValue(op.key, out object asset)) loaded[op.key] = asset = create();
                op.result = asset;
                op.Status = AsyncOperationStatus.Succeeded;
            }
            else
            {
                op.Status = AsyncOperationStatus.Failed;
                op.exception = new KeyNotFoundException($"No asset at the address '{op.key}'");
            }
            op.completion.TrySetResult(op.result);
            Action<Operation> completed = op.completed;
            op.completed = null;
            completed?.Invoke(op);
        }

        /// <summary>Called by the frame loop: every load started before this frame completes now.</summary>
        internal static void CompletePending()
        {
            foreach (Operation op in pending.ToArray()) Complete(op);
        }
    }

    public class AssetReference
    {
        private AsyncOperationHandle _handle;

        public AssetReference(string guid) => AssetGUID = guid;

        public string AssetGUID { get; }
        public object Asset => _handle.IsValid() && _handle.IsDone ? _handle.Result : null;
        public AsyncOperationHandle OperationHandle => _handle;

        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(AssetGUID);

        public AsyncOperationHandle<T> LoadAssetAsync<T>()
        {
            AsyncOperationHandle<T> handle = Addressables.LoadAssetAsync<T>(AssetGUID);
            _handle = handle;
            return handle;
        }
    }

    public class AssetReferenceGameObject : AssetReference
    {
        public AssetReferenceGameObject(string guid) : base(guid)
        {
        }
    }

    public class AssetReferenceSprite : AssetReference
    {
        public AssetReferenceSprite(string guid) : base(guid)
        {
        }
    }

    public class AssetReferenceT<T> : AssetReference
    {
        public AssetReferenceT(string guid) : base(guid)
        {
        }
    }

    internal sealed class Operation
    {
        internal string key;
        internal object result;
        internal Exception exception;
        internal Action<Operation> completed;
        internal readonly TaskCompletionSource<object> completion = new TaskCompletionSource<object>();
        internal AsyncOperationStatus Status = AsyncOperationStatus.None;
        internal bool IsDone => Status != AsyncOperationStatus.None;
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    using UnityEngine.AddressableAssets;

    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed,
    }

    public struct AsyncOperationHandle
    {
        internal readonly Operation op;

        internal AsyncOperationHandle(Operation op) => this.op = op;

        public bool IsValid() => op != null;
        public bool IsDone => op?.IsDone == true;
        public object Result => op?.result;
        public AsyncOperationHandle<T> Convert<T>() => new AsyncOperationHandle<T>(op);
    }

    public struct AsyncOperationHandle<T>
    {
        internal readonly Operation op;

        internal AsyncOperationHandle(Operation op) => this.op = op;

        public bool IsValid() => op != null;
        public bool IsDone => op?.IsDone == true;
        public AsyncOperationStatus Status => op?.Status ?? AsyncOperationStatus.None;
        public T Result => op?.result is T t ? t : default;
        public Exception OperationException => op?.exception;

        public Task<T> Task
        {
            get
            {
                Operation o = op;
                return o.completion.Task.ContinueWith(t => t.Result is T r ? r : default, TaskContinuationOptions.ExecuteSynchronously);
            }
        }

        /// <summary>Handlers added after completion run at once.</summary>
        public event Action<AsyncOperationHandle<T>> Completed
        {
            add
            {
                AsyncOperationHandle<T> self = this;
                if (op.IsDone) value(self);
                else op.completed += _ => value(self);
            }
            // Removing a handler does nothing in this stub, unlike Addressables, where the handler
            // is taken off and no longer runs on completion.
            remove
            {
            }
        }

        public T WaitForCompletion()
        {
            Addressables.Complete(op);
            return Result;
        }

        public AsyncOperationHandle<TNew> Convert<TNew>() => new AsyncOperationHandle<TNew>(op);

        public static implicit operator AsyncOperationHandle(AsyncOperationHandle<T> handle) => new AsyncOperationHandle(handle.op);
    }
}
