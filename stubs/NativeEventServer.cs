// A plain stand-in for the native OPC AE event server (a Windows COM server) and the MFC classes it
// is built on; there is no real server behind it. It holds only what the wrapper calls.
using System.Runtime.InteropServices;
using System.Threading;

public unsafe struct CPtrArray
{
    public void** m_pData;
    public int m_nSize;

    public static unsafe CPtrArray* New()
    {
        return (CPtrArray*)NativeMemory.AllocZeroed((nuint)sizeof(CPtrArray));
    }

    public static unsafe void Delete(CPtrArray* p)
    {
        NativeMemory.Free(p->m_pData);
        NativeMemory.Free(p);
    }

    public unsafe int GetSize()
    {
        return m_nSize;
    }

    /// <summary>
    /// ElementAt returns the element by value in this stub, unlike MFC, which returns a reference
    /// the caller can assign through.
    /// </summary>
    public unsafe void* ElementAt(int i)
    {
        return m_pData[i];
    }

    /// <summary>
    /// Add returns nothing in this stub, unlike MFC's CPtrArray::Add, which returns the index of
    /// the new element.
    /// </summary>
    public unsafe void Add(void* p)
    {
        m_pData = (void**)NativeMemory.Realloc(m_pData, (nuint)((m_nSize + 1) * sizeof(void*)));
        m_pData[m_nSize++] = p;
    }

    /// <summary>
    /// Only the count is reset here and the buffer stays until Delete, unlike MFC's RemoveAll,
    /// which also frees the element storage.
    /// </summary>
    public unsafe void RemoveAll()
    {
        m_nSize = 0;
    }
}

public struct CCriticalSection
{
    public nint m_hLock; // a GCHandle to the object whose monitor is the lock

    /// <summary>
    /// Lock and Unlock return nothing in this stub, unlike MFC's CCriticalSection, whose Lock and
    /// Unlock each return a BOOL.
    /// </summary>
    public static unsafe void Lock(CCriticalSection* p)
    {
        Monitor.Enter(GCHandle.FromIntPtr(p->m_hLock).Target);
    }

    public static unsafe void Unlock(CCriticalSection* p)
    {
        Monitor.Exit(GCHandle.FromIntPtr(p->m_hLock).Target);
    }
}

public struct COpcAlarmEventSource
{
    public bool m_bGoodQuality;
}

public struct COpcCondition
{
    // Callers allocate a condition with Marshal.AllocHGlobal.
    public unsafe void Delete()
    {
        fixed (COpcCondition* p = &this)
        {
            Marshal.FreeHGlobal((nint)p);
        }
    }
}

public unsafe struct CEventServerContainer
{
    public uint m_PrimaryLanguage;
    public uint m_AlternateLanguage;
    public uint m_BufferTime;
    public uint m_MaxSize;
    public ushort m_MajorVersion;
    public ushort m_MinorVersion;
    public ushort m_BuildNumber;
    public int m_ServerState;
    public bool m_bRunning;
    public int m_TraceLevel;
    public int m_ClientQueueSize;
    public bool m_bPerformanceTuning;
    public int m_SentConditions;
    public CPtrArray* m_pEventSources;
    public CPtrArray* m_pProcessAreaSources;
    public CCriticalSection m_SourceListSection;

    public static unsafe CEventServerContainer* New()
    {
        CEventServerContainer* p = (CEventServerContainer*)NativeMemory.AllocZeroed((nuint)sizeof(CEventServerContainer));
        p->m_pEventSources = CPtrArray.New();
        p->m_pProcessAreaSources = CPtrArray.New();
        p->m_SourceListSection.m_hLock = GCHandle.ToIntPtr(GCHandle.Alloc(new object()));
        return p;
    }

    public static unsafe void Delete(CEventServerContainer* p)
    {
        GCHandle.FromIntPtr(p->m_SourceListSection.m_hLock).Free();
        CPtrArray.Delete(p->m_pEventSources);
        CPtrArray.Delete(p->m_pProcessAreaSources);
        NativeMemory.Free(p);
    }

    public static unsafe uint GetPrimaryLanguage(CEventServerContainer* p)
    {
        return p->m_PrimaryLanguage;
    }

    public static unsafe void SetPrimaryLanguage(CEventServerContainer* p, int lcid)
    {
        p->m_PrimaryLanguage = (uint)lcid;
    }

    public static unsafe uint GetAlternateLanguage(CEventServerContainer* p)
    {
        return p->m_AlternateLanguage;
    }

    public static unsafe void SetAlternateLanguage(CEventServerContainer* p, int lcid)
    {
        p->m_AlternateLanguage = (uint)lcid;
    }

    public static unsafe uint GetBufferTime(CEventServerContainer* p)
    {
        return p->m_BufferTime;
    }

    public static unsafe uint GetMaxSize(CEventServerContainer* p)
    {
        return p->m_MaxSize;
    }

    public static unsafe void Shutdown(CEventServerContainer* p)
    {
        p->m_bRunning = false;
    }

    public static unsafe void SetVersion(CEventServerContainer* p, ushort major, ushort minor, ushort build)
    {
        p->m_MajorVersion = major;
        p->m_MinorVersion = minor;
        p->m_BuildNumber = build;
    }

    public static unsafe void SetServerState(CEventServerContainer* p, int state)
    {
        p->m_ServerState = state;
    }

    public static unsafe bool StartServer(CEventServerContainer* p)
    {
        p->m_bRunning = true;
        return true;
    }

    public static unsafe void SetTraceLevel(CEventServerContainer* p, int level)
    {
        p->m_TraceLevel = level;
    }

    public static unsafe void AddEventSource(CEventServerContainer* p, COpcAlarmEventSource* source)
    {
        p->m_pEventSources->Add(source);
        p->m_pProcessAreaSources->Add(source);
    }

    public static unsafe int EventSourceQty(CEventServerContainer* p)
    {
        return p->m_pEventSources->GetSize();
    }

    public static unsafe CCriticalSection* GetSourceListCriticalSection(CEventServerContainer* p)
    {
        return &p->m_SourceListSection;
    }

    public static unsafe void SendEventChangedList(CEventServerContainer* p, CPtrArray* conditions)
    {
        p->m_SentConditions += conditions->GetSize();
    }

    public static unsafe void SetClientQueueSize(CEventServerContainer* p, int size)
    {
        p->m_ClientQueueSize = size;
    }

    public static unsafe void SetPerformanceTuning(CEventServerContainer* p, bool enable)
    {
        p->m_bPerformanceTuning = enable;
    }

    public static unsafe void UpdateAlarmEventSourceQuality(CEventServerContainer* p, bool good)
    {
        for (int i = 0; i < p->m_pEventSources->GetSize(); i++)
        {
            ((COpcAlarmEventSource*)p->m_pEventSources->ElementAt(i))->m_bGoodQuality = good;
        }
    }

    public static unsafe int SourceQty(CEventServerContainer* p)
    {
        return p->m_pProcessAreaSources->GetSize();
    }

    public static unsafe void DeleteProcessAreaNodes(CEventServerContainer* p)
    {
        p->m_pProcessAreaSources->RemoveAll();
    }
}
