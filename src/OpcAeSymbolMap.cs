/*
 * Holds one unmanaged pointer; the example and tests fill it with event-source memory.
 */
using System;

namespace QuataTro.Alarms.Common
{
    public class OpcAeSymbolMap
    {
        public IntPtr UnmanagedPtr { get; set; }
    }
}
