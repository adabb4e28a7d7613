// Stand-in for the Windows Runtime namespaces Windows.Foundation, Windows.Foundation.Metadata
// and Windows.Foundation.Collections: asynchronous operation types, event and deferral types,
// geometry structs, the metadata attributes of Windows Runtime components, and property sets.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    /// <summary>An asynchronous action. Await it or call AsTask().</summary>
    public interface IAsyncAction
    {
    }

    /// <summary>An asynchronous operation with a result. Await it or call AsTask().</summary>
    public interface IAsyncOperation<TResult>
    {
    }

    /// <summary>An asynchronous operation with a result and progress reports.</summary>
    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public delegate void DeferralCompletedHandler();

    /// <summary>Lets an event handler finish its work later; Complete() calls the handler given at creation.</summary>
    public sealed class Deferral : IDisposable
    {
        private DeferralCompletedHandler _handler;

        public Deferral(DeferralCompletedHandler handler)
        {
            _handler = handler;
        }

        public void Complete()
        {
            Interlocked.Exchange(ref _handler, null)?.Invoke();
        }

        public void Dispose()
        {
            _handler = null;
        }
    }

    public struct Point
    {
        public Point(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Size
    {
        /// <summary>
        /// Unlike Windows.Foundation.Size in .NET, whose constructor throws ArgumentException for a
        /// negative width or height, this stub stores any value.
        /// </summary>
        public Size(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Rect
    {
        /// <summary>
        /// Unlike Windows.Foundation.Rect in .NET, whose constructor throws ArgumentException for a
        /// negative width or height, this stub stores any value.
        /// </summary>
        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    // The operations handed out by this stand-in: each wraps a .NET task.

    internal sealed class TaskAsyncAction : IAsyncAction
    {
        public TaskAsyncAction(Task task) => Task = task;
        public Task Task { get; }
    }

    internal sealed class TaskAsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        public TaskAsyncOperation(Task<TResult> task) => Task = task;
        public Task<TResult> Task { get; }
    }

    internal sealed class TaskAsyncOperationWithProgress<TResult, TProgress> : IAsyncOperationWithProgress<TResult, TProgress>, IProgress<TProgress>
    {
        private readonly CancellationTokenSource _cancellation = new CancellationTokenSource();
        private IProgress<TProgress> _progress;

        public TaskAsyncOperationWithProgress(Func<CancellationToken, IProgress<TProgress>, Task<TResult>> taskProvider)
        {
            Task = taskProvider(_cancellation.Token, this);
        }

        public Task<TResult> Task { get; }

        public Task<TResult> AsTask(CancellationToken cancellationToken, IProgress<TProgress> progress)
        {
            _progress = progress;
            if (cancellationToken.CanBeCanceled)
                cancellationToken.Register(() => _cancellation.Cancel());
            return Task;
        }

        void IProgress<TProgress>.Report(TProgress value) => _progress?.Report(value);
    }
}

namespace Windows.Foundation.Metadata
{
    public enum MarshalingType
    {
        None = 1,
        Agile = 2,
        Standard = 3,
        InvalidMarshaling = 0,
    }

    public enum ThreadingModel
    {
        STA = 1,
        MTA = 2,
        Both = 3,
        InvalidThreading = 0,
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class MarshalingBehaviorAttribute : Attribute
    {
        public MarshalingBehaviorAttribute(MarshalingType behavior) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ThreadingAttribute : Attribute
    {
        public ThreadingAttribute(ThreadingModel model) { }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed class VersionAttribute : Attribute
    {
        public VersionAttribute(uint version) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ActivatableAttribute : Attribute
    {
        public ActivatableAttribute(uint version) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class StaticAttribute : Attribute
    {
        public StaticAttribute(Type type, uint version) { }
    }

    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Delegate)]
    public sealed class GuidAttribute : Attribute
    {
        public GuidAttribute(uint a, ushort b, ushort c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k) { }
    }

    public static class ApiInformation
    {
        /// <summary>Whether the named type is part of the platform, here: of this stand-in assembly.</summary>
        public static bool IsTypePresent(string typeName)
        {
            // The platform looks the type up in the installed Windows metadata, but this stub only
            // searches its own assembly, so a type name that it does not declare gives false.
            return typeof(ApiInformation).Assembly.GetType(typeName, false) != null;
        }
    }
}

namespace Windows.Foundation.Collections
{
    public interface IPropertySet : IDictionary<string, object>
    {
    }
}
