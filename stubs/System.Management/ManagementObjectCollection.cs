// Stand-in for WMI (System.Management): the result of a query.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
    /// <summary>
    /// The objects a <see cref="ManagementObjectSearcher"/> found.
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
