/* Stand-in for the USB3102 device, its driver USB3102.DLL and the few Windows calls the program imports
 * (Kernel32.dll events, msvcrt.dll keys). There is no hardware: a plain model of the device, computed from
 * what the caller hands in and from the USB3102_STUB_* environment settings that README.md lists.
 * Each export takes the signature of its C# declaration: BOOL is a 32-bit int, a handle a pointer. */
#include <math.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t U32;
#define INVALID ((void *)(intptr_t)-1)
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_TIMEOUT 1460
#define ERROR_DEVICE_NOT_CONNECTED 1167
#define ERROR_NO_READABLE_SEGMENTS 0xE000E001u
#define ERROR_SAMPLE_TASK_FAIL 0xE000E002u
#define ERROR_RATE_OVER_RANGE 0xE000E003u
#define MAX_DEVICES 16
#define AI_CHANNELS 16
#define AI_BUF_SAMPS 65536 /* continuous AI buffer, samples per channel */
#define AI_MIN_RATE 0.001  /* kHz */
#define AI_MAX_RATE 500.0
enum { ONE_DEMAND = 0, ONE_HWTIMED = 1, FINITE = 2, CONTINUOUS = 3 };

/* ---- errors, time, settings ---- */
static char last_error[256];
static BOOL fail_(const char *call, U32 code, const char *what)
{
    snprintf(last_error, sizeof last_error, "%s: %s (error 0x%X)", call, what, code);
    return 0;
}
#define FAIL(code, what) fail_(__func__, code, what)

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void sleep_s(double s)
{
    struct timespec t = { (time_t)s, (long)((s - (time_t)s) * 1e9) };
    if (s > 0) nanosleep(&t, NULL);
}

/* The i-th comma-separated number of a setting, 0 where there is none. */
static double setting(const char *name, U32 i)
{
    const char *s = getenv(name);
    for (; s && i > 0; i--)
        if ((s = strchr(s, ','))) s++;
    return s ? strtod(s, NULL) : 0;
}

/* ---- Kernel32.dll: events; a task binds its event, which is then set while the task is ready ---- */
#define EVENT_MAGIC 0x45564E54u
typedef struct {
    U32 magic;
    BOOL manual, set;
    BOOL (*ready)(void *);
    void *task;
} Event;

void *CreateEvent(const char *attributes, BOOL bManualReset, BOOL bInitialState, const char *name)
{
    Event *e = calloc(1, sizeof *e);
    e->magic = EVENT_MAGIC;
    e->manual = bManualReset;
    e->set = bInitialState;
    return e;
}

int WaitForSingleObject(void *h, int ms)
{
    Event *e = h;
    double end = now() + ms / 1000.0;
    if (!e || h == INVALID || e->magic != EVENT_MAGIC) return -1; /* WAIT_FAILED */
    for (;;) {
        if (e->set || (e->ready && e->ready(e->task))) {
            if (!e->manual) e->set = 0;
            return 0; /* WAIT_OBJECT_0 */
        }
        if (ms != -1 && now() >= end) return 0x102; /* WAIT_TIMEOUT */
        sleep_s(0.001);
    }
}

static void bind_event(void *h, BOOL (*ready)(void *), void *task)
{
    Event *e = h;
    if (e && h != INVALID && e->magic == EVENT_MAGIC) e->ready = ready, e->task = task;
}

/* ---- msvcrt.dll: keys from standard input; a terminal is read without waiting for Enter ---- */
static struct termios saved_tty;
static void restore_tty(void) { tcsetattr(0, TCSANOW, &saved_tty); }

int _kbhit(void)
{
    static int raw;
    struct pollfd p = { 0, POLLIN, 0 };
    if (!raw && tcgetattr(0, &saved_tty) == 0) {
        struct termios t = saved_tty;
        t.c_lflag &= ~(ICANON | ECHO);
        tcsetattr(0, TCSANOW, &t);
        atexit(restore_tty);
    }
    raw = 1;
    return poll(&p, 1, 0) > 0; /* a key, or the end of input */
}

int _getch(void)
{
    unsigned char c;
    return read(0, &c, 1) == 1 ? c : -1;
}

/* ---- the driver's structs, laid out as the C# ones ---- */
typedef struct { U32 nChannel, nSampleRange, nRefGround, nReserved[3]; } AI_CH_PARAM;
typedef struct {
    U32 nSampChanCount;
    AI_CH_PARAM CHParam[AI_CHANNELS];
    U32 nSampleSignal, nReserved0, nReserved1, nSampleMode, nSampsPerChan;
    double fSampleRate;
    U32 nClockSource, bClockOutput, nReserved2, nReserved3, bDTriggerEn, nDTriggerDir, bATriggerEn, nATriggerDir,
        nATrigChannel;
    float fTriggerLevel;
    U32 nTriggerSens, nDelaySamps, nReserved4[6];
} AI_PARAM;
typedef struct {
    U32 nSampleRange, nReserved0;
    double fMaxVolt, fMinVolt, fAmplitude, fHalfOfAmp, fCodeWidth, fOffsetVolt, fOffsetCode;
    char strDesc[16];
    U32 nPolarity, nCodeCount;
    int32_t nMaxCode, nMinCode;
    U32 nReserved1[4];
} VOLT_RANGE_INFO; /* the AI and AO range infos share this layout */
typedef struct { double fMaxRate, fMinRate, fTimerBase; U32 nDivideMode, nRateType, nReserved[2]; } SAMP_RATE_INFO;
typedef struct {
    U32 bTaskDone, bTriggered, nTaskState, nAvailSampsPerChan, nMaxAvailSampsPerChan, nBufSampsPerChan;
    uint64_t nSampsPerChanAcquired;
    U32 nOverflowCnt[2], nInitTaskCnt, nReleaseTaskCnt, nStartTaskCnt, nStopTaskCnt, nTransRate, nReserved[5];
} TASK_STATUS; /* AI and AO status; AO counts underflows where AI counts overflows */

/* ---- the device ---- */
typedef struct {
    BOOL inited, started;
    AI_PARAM p;
    double t0, tend;   /* trigger time (< 0: none yet) and stop time */
    uint64_t read;     /* samples per channel already read */
    U32 overflows, maxAvail;
} AITask;
typedef struct {
    U32 phys, userPID, power5V, aiCaled, aoCaled;
    U32 aiCnt[4]; /* AI tasks inited, released, started, stopped */
    AI_PARAM aiSaved;
    AITask ai;
} Device;
static Device devs[MAX_DEVICES];
static int ndevs = -1;

static void ai_defaults(AI_PARAM *p)
{
    memset(p, 0, sizeof *p);
    p->nSampChanCount = 1;
    for (U32 i = 0; i < AI_CHANNELS; i++) p->CHParam[i].nChannel = i;
    p->nSampleMode = CONTINUOUS;
    p->nSampsPerChan = 1024;
    p->fSampleRate = 10;
}

static int device_count(void)
{
    if (ndevs < 0) {
        const char *s = getenv("USB3102_STUB_DEVICES");
        ndevs = s ? atoi(s) : 1;
        if (ndevs < 0) ndevs = 0;
        if (ndevs > MAX_DEVICES) ndevs = MAX_DEVICES;
        for (int i = 0; i < ndevs; i++) {
            devs[i].phys = i;
            devs[i].power5V = 1;
            ai_defaults(&devs[i].aiSaved);
        }
    }
    return ndevs;
}

static Device *device(const char *call, void *h)
{
    for (int i = 0; i < device_count(); i++)
        if (h == &devs[i]) return &devs[i];
    fail_(call, ERROR_INVALID_HANDLE, "not a device handle");
    return NULL;
}
#define DEVICE(h) Device *d = device(__func__, h); if (!d) return 0

U32 USB3102_DEV_GetCount(void) { return device_count(); }

BOOL USB3102_DEV_Find(BOOL *bLgcIdxList, BOOL *bPhysIdxList, BOOL *bUsedList, U32 nDemandCnt, U32 *pFoundCnt)
{
    *pFoundCnt = (U32)device_count() < nDemandCnt ? (U32)device_count() : nDemandCnt;
    return 1;
}

void *USB3102_DEV_Create(U32 nDeviceIdx, BOOL bUsePhysIdx)
{
    for (int i = 0; i < device_count(); i++)
        if ((bUsePhysIdx ? devs[i].phys : (U32)i) == nDeviceIdx) return &devs[i];
    FAIL(ERROR_DEVICE_NOT_CONNECTED, "no device at that index");
    return INVALID;
}

BOOL USB3102_DEV_ConfigDialog(U32 nDeviceIdx)
{
    return nDeviceIdx < (U32)device_count() ? 1 : FAIL(ERROR_DEVICE_NOT_CONNECTED, "no device at that index");
}

BOOL USB3102_DEV_Release(void *h)
{
    DEVICE(h);
    return 1;
}

BOOL USB3102_DEV_GetCurrentIdx(void *h, U32 *pLgcIdx, U32 *pPhysIdx)
{
    DEVICE(h);
    *pLgcIdx = (U32)(d - devs);
    *pPhysIdx = d->phys;
    return 1;
}

/* The stand-in's own identity: a high-speed (480 Mbit/s) bus-powered device, versions 1.0.0. */
BOOL USB3102_DEV_GetSpeed(void *h, U32 *pSpeed) { DEVICE(h); *pSpeed = 480; return 1; }
BOOL USB3102_DEV_GetPowerMode(void *h, U32 *pPowerMode) { DEVICE(h); *pPowerMode = 0; return 1; }
BOOL USB3102_DEV_GetSerialNum(void *h, U32 *pSerialNum) { DEVICE(h); *pSerialNum = 0x31020001u + (U32)(d - devs); return 1; }
BOOL USB3102_DEV_GetVersion(void *h, U32 *pDllVer, U32 *pDriverVer, U32 *pFirmwareVer)
{
    DEVICE(h);
    *pDllVer = *pDriverVer = *pFirmwareVer = 0x01000000u;
    return 1;
}
BOOL USB3102_DEV_GetPhysIdx(void *h, U32 *pPhysIdx) { DEVICE(h); *pPhysIdx = d->phys; return 1; }
BOOL USB3102_DEV_SetPhysIdx(void *h, U32 nPhysIdx) { DEVICE(h); d->phys = nPhysIdx; return 1; }
BOOL USB3102_DEV_GetUserPID(void *h, U32 *pUserPID) { DEVICE(h); *pUserPID = d->userPID; return 1; }
BOOL USB3102_DEV_SetUserPID(void *h, U32 nUserPID) { DEVICE(h); d->userPID = nUserPID; return 1; }
BOOL USB3102_DEV_SetPower5VState(void *h, BOOL bEnable) { DEVICE(h); d->power5V = !!bEnable; return 1; }
BOOL USB3102_DEV_GetPower5VState(void *h, BOOL *pEnable, BOOL *pOverload)
{
    DEVICE(h);
    *pEnable = d->power5V;
    *pOverload = 0;
    return 1;
}

/* ---- what each subsystem reports of itself ---- */
static void main_info(U32 *info, U32 nChannels, U32 nRanges, U32 nDepth)
{
    U32 values[14] = { nChannels, nRanges, 1, 1, 1, nDepth, 16, 65536, 16, 65536 };
    memcpy(info, values, sizeof values);
}

static void rate_info(SAMP_RATE_INFO *r, double fMax, double fMin)
{
    memset(r, 0, sizeof *r);
    r->fMaxRate = fMax;
    r->fMinRate = fMin;
    r->fTimerBase = 100000; /* kHz */
}

/* ---- volt ranges and codes: 16 bits over +/- the range ---- */
static const double ai_ranges[] = { 10, 5, 2, 1 };

static void range_info(VOLT_RANGE_INFO *r, U32 range, double full)
{
    memset(r, 0, sizeof *r);
    r->nSampleRange = range;
    r->fMaxVolt = r->fHalfOfAmp = full;
    r->fMinVolt = -full;
    r->fAmplitude = 2 * full;
    r->fCodeWidth = 2 * full / 65536;
    snprintf(r->strDesc, sizeof r->strDesc, "+/-%dV", (int)full);
    r->nCodeCount = 65536;
    r->nMaxCode = 32767;
    r->nMinCode = -32768;
}

static int16_t to_code(const VOLT_RANGE_INFO *r, double v)
{
    double c = floor((v - r->fMinVolt) / r->fCodeWidth + 0.5) + r->nMinCode;
    return c > r->nMaxCode ? r->nMaxCode : c < r->nMinCode ? r->nMinCode : (int16_t)c;
}

static double to_volt(const VOLT_RANGE_INFO *r, int16_t c) { return r->fMinVolt + (c - r->nMinCode) * r->fCodeWidth; }

static BOOL bin_to_volt(VOLT_RANGE_INFO *r, double *volt, const int16_t *bin, U32 n, U32 *done)
{
    for (U32 i = 0; i < n; i++) volt[i] = to_volt(r, bin[i]);
    *done = n;
    return 1;
}

static BOOL volt_to_bin(VOLT_RANGE_INFO *r, int16_t *bin, const double *volt, U32 n, U32 *done)
{
    for (U32 i = 0; i < n; i++) bin[i] = to_code(r, volt[i]);
    *done = n;
    return 1;
}

/* ---- analog input ---- */
static BOOL ai_verify(const char *call, const AI_PARAM *p)
{
    if (p->nSampChanCount < 1 || p->nSampChanCount > AI_CHANNELS)
        return fail_(call, ERROR_INVALID_PARAMETER, "nSampChanCount out of range");
    for (U32 i = 0; i < p->nSampChanCount; i++)
        if (p->CHParam[i].nChannel >= AI_CHANNELS || p->CHParam[i].nSampleRange > 3 || p->CHParam[i].nRefGround > 2)
            return fail_(call, ERROR_INVALID_PARAMETER, "a channel parameter out of range");
    if (p->nSampleSignal > 7 || p->nSampleMode == ONE_HWTIMED || p->nSampleMode > CONTINUOUS ||
        (p->nSampleMode == FINITE && p->nSampsPerChan == 0) || p->nClockSource > 1 || p->nDTriggerDir > 2 ||
        p->nATriggerDir > 2 || (p->bATriggerEn && p->nATrigChannel >= p->nSampChanCount))
        return fail_(call, ERROR_INVALID_PARAMETER, "a parameter out of range");
    if (!(p->fSampleRate >= AI_MIN_RATE && p->fSampleRate <= AI_MAX_RATE))
        return fail_(call, ERROR_RATE_OVER_RANGE, "fSampleRate outside the rate info");
    return 1;
}

/* Samples per channel taken since the trigger, up to the time tm. */
static uint64_t ai_acquired(const AITask *t, double tm)
{
    uint64_t n;
    if (!t->started || t->t0 < 0) return 0;
    if (tm > t->tend) tm = t->tend;
    n = (uint64_t)((tm - t->t0) * t->p.fSampleRate * 1000);
    return t->p.nSampleMode == FINITE && n > t->p.nSampsPerChan ? t->p.nSampsPerChan : n;
}

static uint64_t ai_avail(AITask *t)
{
    uint64_t n = ai_acquired(t, now());
    if (t->p.nSampleMode == CONTINUOUS && n - t->read > AI_BUF_SAMPS) {
        t->read = n - AI_BUF_SAMPS;
        t->overflows++;
    }
    if (n - t->read > t->maxAvail) t->maxAvail = (U32)(n - t->read);
    return n - t->read;
}

static BOOL ai_done(const AITask *t) { return t->p.nSampleMode == FINITE && ai_acquired(t, now()) == t->p.nSampsPerChan; }

static BOOL ai_ready(void *t) { return ai_avail(t) > 0; }

static double ai_signal(Device *d, U32 nChannel)
{
    switch (d->ai.p.nSampleSignal) {
    case 0: return setting("USB3102_STUB_AI_VOLTS", nChannel);
    case 2: return 4.096;
    case 3: return -4.096;
    default: return 0;
    }
}

/* Reads channel blocks: the first n values are the first scanned channel's, the next n the second's. */
static BOOL ai_read(const char *call, void *h, int16_t *bin, double *volt, U32 n, U32 *pRead, U32 *pAvail,
                    double fTimeout)
{
    Device *d = device(call, h);
    AITask *t = d ? &d->ai : NULL;
    double end = now() + fTimeout;
    U32 got = n;
    if (!d) return 0;
    if (!t->inited) return fail_(call, ERROR_SAMPLE_TASK_FAIL, "no AI task");
    if (t->p.nSampleMode != ONE_DEMAND) {
        while (ai_avail(t) < n && now() < end && !ai_done(t)) sleep_s(0.001);
        if (ai_avail(t) < n) got = (U32)ai_avail(t);
    }
    for (U32 c = 0; c < t->p.nSampChanCount; c++) {
        VOLT_RANGE_INFO r;
        range_info(&r, t->p.CHParam[c].nSampleRange, ai_ranges[t->p.CHParam[c].nSampleRange]);
        for (U32 k = 0; k < got; k++) {
            int16_t code = to_code(&r, ai_signal(d, t->p.CHParam[c].nChannel));
            if (bin) bin[c * got + k] = code;
            if (volt) volt[c * got + k] = to_volt(&r, code);
        }
    }
    if (t->p.nSampleMode != ONE_DEMAND) t->read += got;
    *pRead = got;
    *pAvail = t->p.nSampleMode != ONE_DEMAND ? (U32)ai_avail(t) : 0;
    return got == n ? 1 : fail_(call, ERROR_NO_READABLE_SEGMENTS, "fewer samples came in time than asked");
}

BOOL USB3102_AI_VerifyParam(void *h, AI_PARAM *p)
{
    DEVICE(h);
    return ai_verify(__func__, p);
}

BOOL USB3102_AI_ResetParam(void *h, AI_PARAM *p) { DEVICE(h); ai_defaults(p); return 1; }
BOOL USB3102_AI_SaveParam(void *h, AI_PARAM *p) { DEVICE(h); d->aiSaved = *p; return 1; }
BOOL USB3102_AI_LoadParam(void *h, AI_PARAM *p) { DEVICE(h); *p = d->aiSaved; return 1; }
BOOL USB3102_AI_GetMainInfo(void *h, U32 *pInfo) { DEVICE(h); main_info(pInfo, AI_CHANNELS, 4, AI_BUF_SAMPS); return 1; }
BOOL USB3102_AI_GetRateInfo(void *h, SAMP_RATE_INFO *r) { DEVICE(h); rate_info(r, AI_MAX_RATE, AI_MIN_RATE); return 1; }
BOOL USB3102_AI_IsCaled(void *h, BOOL *pCaled) { DEVICE(h); *pCaled = d->aiCaled; return 1; }
BOOL USB3102_AI_SelfCal(void *h) { DEVICE(h); d->aiCaled = 1; return 1; }

BOOL USB3102_AI_GetVoltRangeInfo(void *h, U32 nChannel, U32 nSampleRange, VOLT_RANGE_INFO *r)
{
    DEVICE(h);
    if (nChannel >= AI_CHANNELS || nSampleRange > 3) return FAIL(ERROR_INVALID_PARAMETER, "no such channel or range");
    range_info(r, nSampleRange, ai_ranges[nSampleRange]);
    return 1;
}

BOOL USB3102_AI_InitTask(void *h, AI_PARAM *p, void *hEvent)
{
    DEVICE(h);
    if (!ai_verify(__func__, p)) return 0;
    memset(&d->ai, 0, sizeof d->ai);
    d->aiCnt[0]++;
    d->ai.inited = 1;
    d->ai.p = *p;
    bind_event(hEvent, ai_ready, &d->ai);
    return 1;
}

BOOL USB3102_AI_StartTask(void *h)
{
    DEVICE(h);
    AITask *t = &d->ai;
    if (!t->inited) return FAIL(ERROR_SAMPLE_TASK_FAIL, "no AI task");
    d->aiCnt[2]++;
    t->started = 1;
    t->read = 0;
    t->tend = INFINITY;
    /* samples come from the start, or from the soft trigger when a trigger is enabled; CLKIN brings no clock */
    t->t0 = t->p.nClockSource == 0 && !t->p.bDTriggerEn && !t->p.bATriggerEn ? now() : -1;
    return 1;
}

BOOL USB3102_AI_SendSoftTrig(void *h)
{
    DEVICE(h);
    AITask *t = &d->ai;
    if (!t->started) return FAIL(ERROR_SAMPLE_TASK_FAIL, "the AI task is not started");
    if (t->t0 < 0 && t->p.nClockSource == 0) t->t0 = now();
    return 1;
}

BOOL USB3102_AI_GetStatus(void *h, TASK_STATUS *s)
{
    DEVICE(h);
    AITask *t = &d->ai;
    memset(s, 0, sizeof *s);
    s->nAvailSampsPerChan = (U32)ai_avail(t);
    s->bTaskDone = ai_done(t);
    s->bTriggered = t->started && t->t0 >= 0;
    s->nTaskState = t->started && t->tend == INFINITY;
    s->nMaxAvailSampsPerChan = t->maxAvail;
    s->nBufSampsPerChan = t->p.nSampleMode == FINITE ? t->p.nSampsPerChan : AI_BUF_SAMPS;
    s->nSampsPerChanAcquired = ai_acquired(t, now());
    s->nOverflowCnt[1] = t->overflows;
    memcpy(&s->nInitTaskCnt, d->aiCnt, sizeof d->aiCnt);
    return 1;
}

BOOL USB3102_AI_WaitUntilTaskDone(void *h, double fTimeout)
{
    DEVICE(h);
    double end = now() + fTimeout;
    while (!ai_done(&d->ai) && now() < end) sleep_s(0.001);
    return ai_done(&d->ai) ? 1 : FAIL(ERROR_TIMEOUT, "the AI task is not done");
}

BOOL USB3102_AI_ReadAnalog(void *h, double *volt, U32 n, U32 *pRead, U32 *pAvail, double fTimeout)
{
    return ai_read(__func__, h, NULL, volt, n, pRead, pAvail, fTimeout);
}

BOOL USB3102_AI_ReadBinary(void *h, int16_t *bin, U32 n, U32 *pRead, U32 *pAvail, double fTimeout)
{
    return ai_read(__func__, h, bin, NULL, n, pRead, pAvail, fTimeout);
}

BOOL USB3102_AI_StopTask(void *h)
{
    DEVICE(h);
    if (!d->ai.started) return FAIL(ERROR_SAMPLE_TASK_FAIL, "the AI task is not started");
    d->aiCnt[3]++;
    d->ai.tend = now();
    return 1;
}

BOOL USB3102_AI_ReleaseTask(void *h)
{
    DEVICE(h);
    if (!d->ai.inited) return FAIL(ERROR_SAMPLE_TASK_FAIL, "no AI task");
    d->aiCnt[1]++;
    memset(&d->ai, 0, sizeof d->ai);
    return 1;
}

BOOL USB3102_AI_ScaleBinToVolt(VOLT_RANGE_INFO *r, void *pGainInfo, double *volt, int16_t *bin, U32 n, U32 *done)
{
    return bin_to_volt(r, volt, bin, n, done);
}

BOOL USB3102_AI_ScaleVoltToBin(VOLT_RANGE_INFO *r, void *pGainInfo, int16_t *bin, double *volt, U32 n, U32 *done)
{
    return volt_to_bin(r, bin, volt, n, done);
}
