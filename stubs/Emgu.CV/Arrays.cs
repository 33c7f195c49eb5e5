// Stands in for Emgu.CV's array interfaces (IInputArray & co.) and Emgu.Util's disposable base.
using System;
using System.Drawing;

namespace Emgu.Util
{
    public abstract class DisposableObject : IDisposable
    {
        bool _disposed;
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            DisposeObject();
            GC.SuppressFinalize(this);
        }
        protected virtual void DisposeObject() { }
    }

    public abstract class UnmanagedObject : DisposableObject
    {
        protected IntPtr _ptr;
        public IntPtr Ptr => _ptr;
    }
}

namespace Emgu.CV
{
    public interface IInputArray { InputArray GetInputArray(); }
    public interface IOutputArray : IInputArray { OutputArray GetOutputArray(); }
    public interface IInputArrayOfArrays : IInputArray { }
    public interface IOutputArrayOfArrays : IOutputArray { }

    /// <summary>A view of an array's pixels as an OpenCV Mat; a write view hands a re-allocated result back on Dispose.</summary>
    public class InputArray : IDisposable
    {
        internal readonly OpenCvSharp.Mat M;
        readonly bool _owned;
        readonly Action<OpenCvSharp.Mat> _commit;
        readonly IntPtr _data;
        readonly object _keep; // the pinned pixels a view points at
        internal InputArray(OpenCvSharp.Mat m, bool owned, Action<OpenCvSharp.Mat> commit = null, object keep = null) { M = m; _owned = owned; _commit = commit; _data = m.Data; _keep = keep; }
        public Size GetSize(int idx = -1) => new Size(M.Cols, M.Rows);
        public void Dispose()
        {
            if (_commit != null && M.Data != _data) _commit(M);
            if (_owned) M.Dispose();
            GC.KeepAlive(_keep);
        }
    }

    public class OutputArray : InputArray
    {
        internal OutputArray(OpenCvSharp.Mat m, bool owned, Action<OpenCvSharp.Mat> commit = null, object keep = null) : base(m, owned, commit, keep) { }
    }
}
