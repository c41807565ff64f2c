// Stand-in for the Windows Runtime (Windows.Foundation and the AsTask extension): only the members
// that DalneTro calls.
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Foundation
{
    public struct Rect
    {
        public Rect(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
    }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static Task<TResult> AsTask<TResult>(this Task<TResult> operation, CancellationToken cancellationToken)
        {
            // Cancelling the token here only stops the wait; the Windows Runtime AsTask also
            // cancels the operation itself.
            return operation.WaitAsync(cancellationToken);
        }
    }
}
