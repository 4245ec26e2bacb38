// Stand-in for Varex XISL (xisl.dll): a plain simulated flat panel, built on Linux so that VarexDetector runs without the device.
// Only the functions the callers use (XISLApi as VarexDetector calls it, and DoDetInit of the VarexDetDll stand-in).
// The sensor has 1024 x 1024 pixels, divided by the binning mode. Frames are synthetic 16-bit images (dark level with a fixed
// pattern, pixel response, a few hot and dead pixels, a moving disk as object), paced by the internal timer (SetTimerSync, in us),
// corrected with the offset / gain / pixel maps handed in, and delivered through the end-of-frame and end-of-acquisition
// callbacks from an acquisition thread, as the real library does. Return codes are those XISLApi.HIS_RETURN declares.
#include <algorithm>
#include <atomic>
#include <chrono>
#include <condition_variable>
#include <cstdint>
#include <memory>
#include <mutex>
#include <thread>
#include <vector>

#define XISL_API extern "C" __attribute__((visibility("default")))

typedef void* HACQDESC;
typedef void (*EndCallback)(HACQDESC);

enum { HIS_ALL_OK = 0, HIS_ERROR_MEMORY = 1, HIS_ERROR_NOCAMERA = 4, HIS_ERROR_INVALIDPARAM = 6 };
const unsigned HIS_SEQ_CONTINUOUS = 0x100;
const unsigned SENSOR_SIZE = 1024;
const unsigned MIN_CYCLE_US = 10000;

enum Kind { KIND_IMAGE, KIND_OFFSET, KIND_GAIN };

struct Sensor {
    std::mutex mutex;
    std::condition_variable wake;
    std::thread worker;
    std::atomic<bool> abort{false};
    std::atomic<bool> running{false};
    bool open = false;
    unsigned binning = 1, gainCode = 0, cycleUs = 66667, syncMode = 2;
    uint16_t* dest = nullptr;
    unsigned destFrames = 0;
    EndCallback endFrame = nullptr, endAcq = nullptr;
    std::atomic<unsigned> actFrame{0}, secFrame{0};
    uint32_t noiseSeed = 12345;
};
static Sensor g;

static unsigned Rows() { return SENSOR_SIZE / g.binning; }
static unsigned Cols() { return SENSOR_SIZE / g.binning; }
static bool Valid(HACQDESC h) { return h == &g && g.open; }

// One frame as the panel sees it: dark level + response x dose x transmission + noise.
static void MakeFrame(Kind kind, unsigned frame, std::vector<uint16_t>& out)
{
    unsigned rows = Rows(), cols = Cols();
    double dose = kind == KIND_OFFSET ? 0.0 : 8000.0 * (1.0 + 0.5 * g.gainCode);
    double cx = (frame * 8) % cols, cy = rows / 2.0, radius = cols / 6.0;
    out.resize((size_t)rows * cols);
    for (unsigned r = 0; r < rows; r++)
        for (unsigned c = 0; c < cols; c++) {
            size_t i = (size_t)r * cols + c;
            double dark = i % 10009 == 7 ? 60000.0 : 1000.0 + (r * 31 + c * 17) % 97;
            double response = i % 10007 == 5 ? 0.0 : 0.9 + 0.2 * ((r * 13 + c * 7) % 50) / 50.0;
            double dx = c - cx, dy = r - cy;
            double transmission = kind == KIND_IMAGE && dx * dx + dy * dy < radius * radius ? 0.3 : 1.0;
            g.noiseSeed = g.noiseSeed * 1664525u + 1013904223u;
            double v = dark + response * dose * transmission + (g.noiseSeed >> 29);
            out[i] = v > 65535.0 ? 65535 : (uint16_t)v;
        }
}

// Offset subtraction, gain map (16.16 fixed point) and pixel list (index, n, n neighbours ... , -1).
static void Correct(std::vector<uint16_t>& f, const uint16_t* offset, const uint32_t* gain, const int* corr)
{
    for (size_t i = 0; i < f.size(); i++) {
        uint32_t v = f[i];
        if (offset) v = v > offset[i] ? v - offset[i] : 0;
        if (gain) v = (uint32_t)(((uint64_t)v * gain[i]) >> 16);
        f[i] = v > 65535 ? 65535 : (uint16_t)v;
    }
    for (const int* p = corr; p && *p >= 0; p += 2 + p[1]) {
        uint32_t sum = 0;
        for (int k = 0; k < p[1]; k++) sum += f[p[2 + k]];
        if (p[1] > 0) f[p[0]] = (uint16_t)(sum / p[1]);
    }
}

// Waits one timer cycle; false when aborted.
static bool WaitCycle()
{
    std::unique_lock<std::mutex> lock(g.mutex);
    auto until = std::chrono::steady_clock::now() + std::chrono::microseconds(g.cycleUs);
    return !g.wake.wait_until(lock, until, [] { return g.abort.load(); });
}

static void StopWorker()
{
    if (!g.worker.joinable()) return;
    g.abort = true;
    g.wake.notify_all();
    g.worker.join();
}

// Runs an acquisition on the worker thread. 'done' receives the frames of an offset / gain sequence at its end.
template <typename FrameFn, typename DoneFn>
static int Start(unsigned frames, unsigned skip, bool continuous, Kind kind, FrameFn onFrame, DoneFn done)
{
    if (g.running) return HIS_ERROR_INVALIDPARAM;
    if (g.worker.joinable()) g.worker.join();
    g.abort = false;
    g.running = true;
    g.actFrame = g.secFrame = 0;
    g.worker = std::thread([=]() mutable {
        std::vector<uint16_t> f;
        unsigned n = 0;
        for (unsigned k = 0; k < skip && WaitCycle(); k++) {}
        while (!g.abort && (continuous || n < frames) && WaitCycle()) {
            MakeFrame(kind, g.secFrame, f);
            onFrame(n++, f);
            if (g.endFrame) g.endFrame(&g);
        }
        if (!g.abort) done(n);
        g.running = false;
        if (g.endAcq) g.endAcq(&g);
    });
    return HIS_ALL_OK;
}

XISL_API int Acquisition_EnumSensors(unsigned* pdwNumSensors, int, int)
{
    *pdwNumSensors = 1;
    return HIS_ALL_OK;
}

XISL_API int Acquisition_GetNextSensor(void** pos, HACQDESC* phAcqDesc)
{
    if (*pos != nullptr) return HIS_ERROR_NOCAMERA;
    *pos = &g;
    g.open = true;
    *phAcqDesc = &g;
    return HIS_ALL_OK;
}

XISL_API int Acquisition_GetConfiguration(HACQDESC h, unsigned* frames, unsigned* rows, unsigned* cols, unsigned* dataType,
    unsigned* sortFlags, int* irq, unsigned* acqType, unsigned* systemId, unsigned* syncMode, unsigned* hwAccess)
{
    if (!Valid(h)) return HIS_ERROR_INVALIDPARAM;
    *frames = g.destFrames; *rows = Rows(); *cols = Cols(); *dataType = 4; *sortFlags = 0; *irq = 1;
    *acqType = 0; *systemId = 1313; *syncMode = g.syncMode; *hwAccess = 0;
    return HIS_ALL_OK;
}

XISL_API int Acquisition_DefineDestBuffers(HACQDESC h, uint16_t* buffer, int frames, unsigned rows, unsigned cols)
{
    if (!Valid(h) || g.running || !buffer || frames <= 0 || rows != Rows() || cols != Cols()) return HIS_ERROR_INVALIDPARAM;
    g.dest = buffer;
    g.destFrames = frames;
    return HIS_ALL_OK;
}

XISL_API int Acquisition_SetCallbacksAndMessages(HACQDESC h, void*, unsigned, unsigned, EndCallback endFrame, EndCallback endAcq)
{
    if (!Valid(h)) return HIS_ERROR_INVALIDPARAM;
    g.endFrame = endFrame;
    g.endAcq = endAcq;
    return HIS_ALL_OK;
}

XISL_API int Acquisition_SetCameraBinningMode(HACQDESC h, unsigned mode)
{
    unsigned factor = mode == 1 ? 1 : mode == 2 ? 2 : mode == 3 ? 4 : 0;
    if (!Valid(h) || g.running || factor == 0) return HIS_ERROR_INVALIDPARAM;
    if (factor != g.binning) { g.binning = factor; g.dest = nullptr; g.destFrames = 0; }
    return HIS_ALL_OK;
}

XISL_API int Acquisition_SetCameraGain(HACQDESC h, unsigned mode)
{
    if (!Valid(h) || mode > 7) return HIS_ERROR_INVALIDPARAM;
    g.gainCode = mode;
    return HIS_ALL_OK;
}

XISL_API int Acquisition_SetFrameSyncMode(HACQDESC h, unsigned mode)
{
    if (!Valid(h)) return HIS_ERROR_INVALIDPARAM;
    g.syncMode = mode;
    return HIS_ALL_OK;
}

XISL_API int Acquisition_SetTimerSync(HACQDESC h, unsigned* cycleUs)
{
    if (!Valid(h) || !cycleUs) return HIS_ERROR_INVALIDPARAM;
    if (*cycleUs < MIN_CYCLE_US) *cycleUs = MIN_CYCLE_US;
    std::lock_guard<std::mutex> lock(g.mutex);
    g.cycleUs = *cycleUs;
    return HIS_ALL_OK;
}

XISL_API int Acquisition_Acquire_Image(HACQDESC h, unsigned frames, unsigned skip, unsigned opt,
    const uint16_t* offset, const uint32_t* gain, const int* corr)
{
    if (!Valid(h) || !g.dest || frames == 0 || frames > g.destFrames) return HIS_ERROR_INVALIDPARAM;
    size_t size = (size_t)Rows() * Cols();
    unsigned bufferFrames = frames;
    return Start(frames, skip, (opt & HIS_SEQ_CONTINUOUS) != 0, KIND_IMAGE,
        [=](unsigned n, std::vector<uint16_t>& f) {
            Correct(f, offset, gain, corr);
            unsigned slot = n % bufferFrames;
            std::copy(f.begin(), f.end(), g.dest + slot * size);
            g.actFrame = slot + 1;
            g.secFrame = n + 1;
        },
        [](unsigned) {});
}

XISL_API int Acquisition_Acquire_OffsetImage(HACQDESC h, uint16_t* offset, unsigned rows, unsigned cols, unsigned frames)
{
    if (!Valid(h) || !offset || rows != Rows() || cols != Cols() || frames == 0) return HIS_ERROR_INVALIDPARAM;
    auto sum = std::make_shared<std::vector<uint32_t>>((size_t)rows * cols);
    return Start(frames, 0, false, KIND_OFFSET,
        [=](unsigned n, std::vector<uint16_t>& f) {
            for (size_t i = 0; i < f.size(); i++) (*sum)[i] += f[i];
            g.secFrame = n + 1;
        },
        [=](unsigned n) { for (size_t i = 0; i < sum->size(); i++) offset[i] = (uint16_t)((*sum)[i] / n); });
}

XISL_API int Acquisition_Acquire_GainImage(HACQDESC h, const uint16_t* offset, uint32_t* gain, unsigned rows, unsigned cols, unsigned frames)
{
    if (!Valid(h) || !offset || !gain || rows != Rows() || cols != Cols() || frames == 0) return HIS_ERROR_INVALIDPARAM;
    auto sum = std::make_shared<std::vector<uint32_t>>((size_t)rows * cols);
    return Start(frames, 0, false, KIND_GAIN,
        [=](unsigned n, std::vector<uint16_t>& f) {
            for (size_t i = 0; i < f.size(); i++) (*sum)[i] += f[i] > offset[i] ? f[i] - offset[i] : 0;
            g.secFrame = n + 1;
        },
        [=](unsigned n) {
            double mean = 0;
            for (uint32_t s : *sum) mean += (double)s / n;
            mean /= sum->size();
            for (size_t i = 0; i < sum->size(); i++) {
                double avg = (double)(*sum)[i] / n;
                double factor = avg > 0 ? mean / avg * 65536.0 : 0.0;
                gain[i] = factor > 4294967295.0 ? 4294967295u : (uint32_t)factor;
            }
        });
}

// Pixels marked non-zero in pData become list entries (index, neighbour count, good neighbours ...), closed by -1.
// With pCorrList null only the size in bytes is returned.
XISL_API int Acquisition_CreatePixelMap(const uint16_t* pData, int rows, int cols, int* pCorrList, int* nCorrListSize)
{
    if (!pData || rows <= 0 || cols <= 0 || !nCorrListSize) return HIS_ERROR_INVALIDPARAM;
    std::vector<int> list;
    for (int r = 0; r < rows; r++)
        for (int c = 0; c < cols; c++) {
            if (!pData[r * cols + c]) continue;
            std::vector<int> good;
            const int dr[] = {-1, 1, 0, 0}, dc[] = {0, 0, -1, 1};
            for (int k = 0; k < 4; k++) {
                int rr = r + dr[k], cc = c + dc[k];
                if (rr >= 0 && rr < rows && cc >= 0 && cc < cols && !pData[rr * cols + cc]) good.push_back(rr * cols + cc);
            }
            list.push_back(r * cols + c);
            list.push_back((int)good.size());
            list.insert(list.end(), good.begin(), good.end());
        }
    list.push_back(-1);
    int bytes = (int)(list.size() * sizeof(int));
    if (!pCorrList) { *nCorrListSize = bytes; return HIS_ALL_OK; }
    if (*nCorrListSize < bytes) return HIS_ERROR_MEMORY;
    std::copy(list.begin(), list.end(), pCorrList);
    return HIS_ALL_OK;
}

XISL_API int Acquisition_GetActFrame(HACQDESC h, unsigned* actFrame, unsigned* secFrame)
{
    if (!Valid(h)) return HIS_ERROR_INVALIDPARAM;
    *actFrame = g.actFrame;
    *secFrame = g.secFrame;
    return HIS_ALL_OK;
}

XISL_API int Acquisition_Abort(HACQDESC h)
{
    if (!Valid(h)) return HIS_ERROR_INVALIDPARAM;
    StopWorker();
    return HIS_ALL_OK;
}

XISL_API int Acquisition_CloseAll()
{
    StopWorker();
    g.open = false;
    g.dest = nullptr;
    g.destFrames = 0;
    g.endFrame = g.endAcq = nullptr;
    g.binning = 1;
    return HIS_ALL_OK;
}
