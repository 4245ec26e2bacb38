// Stand-in for VarexDetDll.dll, the helper whose DoDetInit opens the first Varex panel through XISL, built on Linux.
// It enumerates the sensors of the xisl stand-in and hands back the first one's acquisition descriptor.
#define VAREX_API extern "C" __attribute__((visibility("default")))

extern "C" int Acquisition_EnumSensors(unsigned* pdwNumSensors, int bEnableIRQ, int bAlwaysOpen);
extern "C" int Acquisition_GetNextSensor(void** pos, void** phAcqDesc);

const int HIS_ERROR_NOCAMERA = 4;

VAREX_API int DoDetInit(void** phAcqDesc)
{
    unsigned sensors = 0;
    int ret = Acquisition_EnumSensors(&sensors, 1, 0);
    if (ret != 0) return ret;
    if (sensors == 0) return HIS_ERROR_NOCAMERA;
    void* pos = nullptr;
    return Acquisition_GetNextSensor(&pos, phAcqDesc);
}
