// Stand-in for the four kernel32.dll event functions that XISLApi imports (CreateEvent, SetEvent, WaitForSingleObject,
// CloseHandle), built on Linux: Win32 events (manual or auto reset) over a mutex and a condition variable.
#include <chrono>
#include <condition_variable>
#include <mutex>

#define WIN_API extern "C" __attribute__((visibility("default")))

const unsigned WAIT_OBJECT_0 = 0, WAIT_TIMEOUT = 0x102, WAIT_FAILED = 0xFFFFFFFF, INFINITE = 0xFFFFFFFF;

struct Event {
    std::mutex mutex;
    std::condition_variable signal;
    bool manualReset;
    bool signaled;
};

WIN_API void* CreateEvent(void*, int bManualReset, int bInitialState, const char*)
{
    return new Event{{}, {}, bManualReset != 0, bInitialState != 0};
}

WIN_API int SetEvent(void* hEvent)
{
    if (!hEvent) return 0;
    auto* e = static_cast<Event*>(hEvent);
    std::lock_guard<std::mutex> lock(e->mutex);
    e->signaled = true;
    if (e->manualReset) e->signal.notify_all(); else e->signal.notify_one();
    return 1;
}

WIN_API unsigned WaitForSingleObject(void* hHandle, unsigned dwMilliseconds)
{
    if (!hHandle) return WAIT_FAILED;
    auto* e = static_cast<Event*>(hHandle);
    std::unique_lock<std::mutex> lock(e->mutex);
    auto isSet = [e] { return e->signaled; };
    if (dwMilliseconds == INFINITE) e->signal.wait(lock, isSet);
    else if (!e->signal.wait_for(lock, std::chrono::milliseconds(dwMilliseconds), isSet)) return WAIT_TIMEOUT;
    if (!e->manualReset) e->signaled = false;
    return WAIT_OBJECT_0;
}

WIN_API int CloseHandle(void* hObject)
{
    if (!hObject) return 0;
    delete static_cast<Event*>(hObject);
    return 1;
}
