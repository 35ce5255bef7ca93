/*
 * Wraps a native event-server container reached through an unmanaged pointer that the constructor
 * creates, passing calls for language, buffering, version, state, tracing, sources and quality
 * straight through to it. Changed conditions build up in one native pointer array and retired
 * conditions in another. SendEventChangedList hands the changed array to the container, then
 * deletes each retired condition and empties both arrays. Shutdown and Dispose free the container
 * and the arrays and set their pointers to null.
 */
using System;

namespace QuataTro
{
    public partial class OpcAeManagedWrapper
    {
        private Guid m_ServerClsid;
        private byte[] m_ClsidBytes;
        private string m_ServerCLSIDStr;
        private string m_ServerName;
        private string m_ServerDescription;
        private string m_ServerPath;
        private bool m_TraceVariableEnabled;
        private string m_TraceVariable;
        /// <summary>
        /// Set to null by Shutdown. Only some methods check it first; the plain pass-through
        /// methods hand it on unchecked, so call them only before Shutdown.
        /// </summary>
        private unsafe CEventServerContainer* m_pEventServerContainer;
        private bool m_IsRegistered;
        /// <summary>
        /// Fetched on the first lock and cached. Shutdown does not clear it.
        /// </summary>
        private unsafe CCriticalSection* m_pCriticalSectionAlarmEventServerSource;
        /// <summary>
        /// Conditions queued by AddChangedCondition. SendEventChangedList empties it but never
        /// deletes the conditions it holds.
        /// </summary>
        private unsafe CPtrArray* m_pArrayCon;
        /// <summary>
        /// Conditions queued by RetireCondition. SendEventChangedList deletes each one after the
        /// send.
        /// </summary>
        private unsafe CPtrArray* m_pArrayConToBeDeleted;
        private static string m_OpcAeCatid;

        // Constructor
        public unsafe OpcAeManagedWrapper()
        {
            // All three native objects are created together here, which lets
            // ReleaseNativeResources test one array pointer for both arrays.
            m_pEventServerContainer = CEventServerContainer.New();
            m_pArrayCon = CPtrArray.New();
            m_pArrayConToBeDeleted = CPtrArray.New();
        }

        public unsafe uint GetPrimaryLanguage()
        {
            return CEventServerContainer.GetPrimaryLanguage(m_pEventServerContainer);
        }

        public unsafe void SetPrimaryLanguage(int lcid)
        {
            CEventServerContainer.SetPrimaryLanguage(m_pEventServerContainer, lcid);
        }

        public unsafe uint GetAlternateLanguage()
        {
            return CEventServerContainer.GetAlternateLanguage(m_pEventServerContainer);
        }

        public unsafe void SetAlternateLanguage(int lcid)
        {
            CEventServerContainer.SetAlternateLanguage(m_pEventServerContainer, lcid);
        }

        public unsafe int GetBufferTime()
        {
            return (int)CEventServerContainer.GetBufferTime(m_pEventServerContainer);
        }

        public unsafe int GetMaxSize()
        {
            return (int)CEventServerContainer.GetMaxSize(m_pEventServerContainer);
        }

        public unsafe void Shutdown()
        {
            if (m_pEventServerContainer != null)
            {
                CEventServerContainer.Shutdown(m_pEventServerContainer);
                CEventServerContainer.Delete(m_pEventServerContainer);
                m_pEventServerContainer = null;

            }
        }

        public unsafe void SetVersion(int major, int minor, int build)
        {

            if (m_pEventServerContainer != null)
            {
                // In the default unchecked context each int is cut to its low 16 bits. For
                // example, 65537 becomes 1.
                CEventServerContainer.SetVersion(m_pEventServerContainer, (ushort)major, (ushort)minor, (ushort)build);
            }
        }

        public unsafe void SetServerState(int state)
        {
            if (m_pEventServerContainer != null)
            {
                CEventServerContainer.SetServerState(m_pEventServerContainer, state);
            }
        }

        public unsafe bool StartServer()
        {
            return CEventServerContainer.StartServer(m_pEventServerContainer);
        }

        public unsafe void SetTraceLevel(int level)
        {
            CEventServerContainer.SetTraceLevel(m_pEventServerContainer, level); 
        }

        public unsafe int EventSourceQty()
        {
            return CEventServerContainer.EventSourceQty(m_pEventServerContainer);
        }

        /// <summary>
        /// Returns false without locking once the container is gone. Callers should unlock only
        /// after a true result.
        /// </summary>
        public unsafe bool LockAlarmEventServerSource()
        {
            if (m_pEventServerContainer == null) return false;
            // The section is fetched from the container once and reused on later calls.
            if (m_pCriticalSectionAlarmEventServerSource == null)
            {
                m_pCriticalSectionAlarmEventServerSource = CEventServerContainer.GetSourceListCriticalSection(m_pEventServerContainer);
            }
            CCriticalSection.Lock(m_pCriticalSectionAlarmEventServerSource);
            return true;
        }

        public unsafe void UnlockAlarmEventServerSource()
        {
            if (m_pEventServerContainer == null) return;
            // Uses the cached section from the lock, so every unlock must follow a successful
            // LockAlarmEventServerSource.
            CCriticalSection.Unlock(m_pCriticalSectionAlarmEventServerSource);
        }

        public unsafe void AddEventSourceToOpcAeSymbolMap(QuataTro.Alarms.Common.OpcAeSymbolMap aesym)
        {
            // The map's UnmanagedPtr is taken to point at a native alarm/event source and is
            // passed to the container as is.
            COpcAlarmEventSource* pOpcAlarmEventSource = (COpcAlarmEventSource*)aesym.UnmanagedPtr;
            CEventServerContainer.AddEventSource(m_pEventServerContainer, pOpcAlarmEventSource);
        }

        public unsafe void SendEventChangedList()
        {
            // The send comes before the deletions, so a condition that is both changed and retired
            // in the same batch is still valid while it is sent.
            CEventServerContainer.SendEventChangedList(m_pEventServerContainer, m_pArrayCon);

            for (int i = 0; i < m_pArrayConToBeDeleted->GetSize(); i++)
            {
                COpcCondition* pCondition = (COpcCondition*)m_pArrayConToBeDeleted->ElementAt(i);
                // Null entries in the retired array are skipped.
                if (pCondition != null)
                {
                    pCondition->Delete();
                }
            }

            // Clearing the array removes the dangling pointers, so the next send cannot delete the
            // same conditions again.
            m_pArrayConToBeDeleted->RemoveAll();

            m_pArrayCon->RemoveAll();
        }

        public unsafe void AddChangedCondition(IntPtr condition)
        {
            // Only the pointer is stored. The condition is deleted only if it is also passed to
            // RetireCondition.
            m_pArrayCon->Add((void*)condition);
        }

        public unsafe void RetireCondition(IntPtr condition)
        {
            m_pArrayConToBeDeleted->Add((void*)condition);
        }

        public unsafe void SetClientQueueSize(int size)
        {
            CEventServerContainer.SetClientQueueSize(m_pEventServerContainer, size);
        }

        public unsafe void SetPerformanceTuning(bool enable)
        {
            CEventServerContainer.SetPerformanceTuning(m_pEventServerContainer, enable);
        }

        public unsafe void UpdateAlarmEventSourceQuality(bool good)
        {
            CEventServerContainer.UpdateAlarmEventSourceQuality(m_pEventServerContainer, good);
        }

        public unsafe int SourceQty()
        {
            return CEventServerContainer.SourceQty(m_pEventServerContainer);
        }

        public unsafe void DeleteProcessAreaNodes()
        {
            CEventServerContainer.DeleteProcessAreaNodes(m_pEventServerContainer);
        }

        public void Dispose()
        {
            // Suppresses finalization before the native release.
            GC.SuppressFinalize(this);
            ReleaseNativeResources();
        }

        private unsafe void ReleaseNativeResources()
        {
            // Shutdown does nothing if the container is already null, so repeated Dispose calls
            // are harmless.
            Shutdown();
            if (m_pArrayCon != null)
            {
                CPtrArray.Delete(m_pArrayCon);
                CPtrArray.Delete(m_pArrayConToBeDeleted);
                m_pArrayCon = null;
                m_pArrayConToBeDeleted = null;
            }
        }
    }
}
