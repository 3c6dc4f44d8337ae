namespace GUIWorker.Utils
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Collects COM references so they are released together, in reverse order, when the
    /// helper is disposed.
    /// </summary>
    public class COMHelper : IDisposable
    {
        private readonly List<object> _objects = new List<object>();

        public void Add(object comObject)
        {
            if (comObject != null)
            {
                _objects.Add(comObject);
            }
        }

        public void Release()
        {
            for (int i = _objects.Count - 1; i >= 0; i--)
            {
                // Only real COM objects are released; anything else has no reference count.
                if (Marshal.IsComObject(_objects[i]))
                {
                    Marshal.ReleaseComObject(_objects[i]);
                }
            }
            _objects.Clear();
        }

        public void Dispose()
        {
            this.Release();
        }
    }
}
