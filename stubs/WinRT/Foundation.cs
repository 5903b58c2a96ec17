// Stand-in for Windows' Bluetooth LE API (WinRT) and the mouse behind it, for machines without
// Windows: the async operation, event handler and buffer types that BleTransport uses.
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        void Cancel();
    }

    /// <summary>An operation that runs on a worker thread.</summary>
    internal sealed class AsyncOperation<TResult> : IAsyncOperation<TResult>
    {
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        internal readonly Task<TResult> Task;

        internal AsyncOperation(System.Func<TResult> work)
        {
            Task = System.Threading.Tasks.Task.Run(work, cancel.Token);
        }

        public void Cancel()
        {
            cancel.Cancel();
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this IAsyncOperation<TResult> operation)
        {
            // Only operations made by this stub can be converted. Any other IAsyncOperation throws
            // InvalidCastException here, unlike WinRT.
            return ((AsyncOperation<TResult>)operation).Task;
        }
    }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class Buffer : IBuffer
    {
        internal readonly byte[] Data;

        internal Buffer(byte[] data)
        {
            Data = data;
        }

        public uint Length { get { return (uint)Data.Length; } }
    }

    public sealed class DataWriter
    {
        readonly System.IO.MemoryStream bytes = new System.IO.MemoryStream();

        public void WriteBytes(byte[] value)
        {
            bytes.Write(value, 0, value.Length);
        }

        public IBuffer DetachBuffer()
        {
            var buffer = new Buffer(bytes.ToArray());
            bytes.SetLength(0);
            return buffer;
        }
    }

    public sealed class DataReader
    {
        readonly byte[] data;
        int position;

        DataReader(byte[] data)
        {
            this.data = data;
        }

        public static DataReader FromBuffer(IBuffer buffer)
        {
            return new DataReader(((Buffer)buffer).Data);
        }

        public void ReadBytes(byte[] value)
        {
            System.Array.Copy(data, position, value, 0, value.Length);
            position += value.Length;
        }
    }
}
