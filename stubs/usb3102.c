/* Stand-in for the USB3102 device, its driver USB3102.DLL and the few Windows calls the program imports
 * (Kernel32.dll events, msvcrt.dll keys). There is no hardware: a plain model of the device, computed from
 * what the caller hands in and from the USB3102_STUB_* environment settings that README.md lists.
 * Each export takes the signature of its C# declaration: BOOL is a 32-bit int, a handle a pointer. */
#include <errno.h>
#include <fcntl.h>
#include <math.h>
#include <poll.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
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
#define MIN_RATE 0.001 /* kHz, AI and AO */
#define MAX_RATE 500.0
#define AO_CHANNELS 2
#define AO_BUF_SAMPS 16384 /* AO buffer, samples per channel */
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
typedef struct { U32 bChannelEn, nSampleRange, nReserved[4]; } AO_CH_PARAM;
typedef struct {
    AO_CH_PARAM CHParam[AO_CHANNELS];
    U32 nSampleMode, nSampsPerChan;
    double fSampleRate;
    U32 nClockSource, bClockOutput, bRegenModeEn, nReserved0, bDTriggerEn, nDTriggerDir, nTriggerSens, nDelaySamps,
        nReserved[6];
} AO_PARAM;
typedef struct { U32 nPulseDir, bInitReset, bFullReset, nReserved[3]; } CTR_PARAM;
typedef struct { uint8_t bOutputEn[8]; U32 nReserved[3]; } DIO_PARAM;
typedef struct { double fMaxRate, fMinRate, fTimerBase; U32 nDivideMode, nRateType, nReserved[2]; } SAMP_RATE_INFO;
typedef struct {
    U32 bTaskDone, bTriggered, nTaskState, nAvailSampsPerChan, nMaxAvailSampsPerChan, nBufSampsPerChan;
    uint64_t nSampsPerChanAcquired;
    U32 nOverflowCnt[2], nInitTaskCnt, nReleaseTaskCnt, nStartTaskCnt, nStopTaskCnt, nTransRate, nReserved[5];
} TASK_STATUS; /* AI and AO status; AO counts underflows where AI counts overflows */

/* ---- the device ---- */
typedef struct {
    BOOL inited, started, waitTrig, noClock;
    U32 mode, cnt[4];      /* cnt: tasks inited, released, started, stopped, kept across tasks */
    double rate, t0, tend; /* kHz; trigger time (< 0: none yet); stop time */
} Task;
typedef struct {
    Task k;
    AI_PARAM p;
    uint64_t read; /* samples per channel already read */
    U32 overflows, maxAvail;
} AITask;
typedef struct {
    Task k;
    AO_PARAM p;
    int16_t buf[AO_CHANNELS][AO_BUF_SAMPS]; /* by slot: the first enabled channel's, then the second's */
    uint64_t written, underflowAt;
    U32 underflows;
} AOTask;
typedef struct { BOOL inited, running; U32 dir, count; } Counter;
typedef struct {
    U32 phys, userPID, power5V, aiCaled, aoCaled;
    AI_PARAM aiSaved;
    AO_PARAM aoSaved;
    AITask ai;
    AOTask ao;
    int16_t aoCode[AO_CHANNELS]; /* the outputs when no buffered task puts them out */
    U32 dioOut[2], dioDir[2];   /* levels written and output lines, a bit a line */
    Counter ctr[2];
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

static void ao_defaults(AO_PARAM *p)
{
    memset(p, 0, sizeof *p);
    p->CHParam[0].bChannelEn = p->CHParam[1].bChannelEn = 1;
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
            ao_defaults(&devs[i].aoSaved);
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
    U32 n = (U32)device_count();
    *pFoundCnt = n < nDemandCnt ? n : nDemandCnt;
    for (U32 i = 0; i < nDemandCnt; i++) {
        bLgcIdxList[i] = i < n;
        bPhysIdxList[i] = bUsedList[i] = 0; /* no other program holds a device here */
        for (U32 j = 0; j < n; j++) bPhysIdxList[i] |= devs[j].phys == i;
    }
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

/* ---- tasks: a sample clock that runs at the rate from the trigger on ---- */
static void task_init(Task *t, U32 mode, double rate, BOOL waitTrig, BOOL noClock)
{
    t->cnt[0]++;
    t->inited = 1;
    t->started = 0;
    t->mode = mode;
    t->rate = rate;
    t->waitTrig = waitTrig;
    t->noClock = noClock;
}

static BOOL task_start(const char *call, Task *t)
{
    if (!t->inited) return fail_(call, ERROR_SAMPLE_TASK_FAIL, "no task");
    t->cnt[2]++;
    t->started = 1;
    t->tend = INFINITY;
    /* samples come from the start, or from the soft trigger when a trigger is enabled; CLKIN brings no clock */
    t->t0 = t->noClock || t->waitTrig ? -1 : now();
    return 1;
}

static BOOL task_trig(const char *call, Task *t)
{
    if (!t->started) return fail_(call, ERROR_SAMPLE_TASK_FAIL, "the task is not started");
    if (t->t0 < 0 && !t->noClock) t->t0 = now();
    return 1;
}

static BOOL task_stop(const char *call, Task *t)
{
    if (!t->started) return fail_(call, ERROR_SAMPLE_TASK_FAIL, "the task is not started");
    t->cnt[3]++;
    if (t->tend == INFINITY) t->tend = now();
    return 1;
}

static BOOL task_release(const char *call, Task *t)
{
    if (!t->inited) return fail_(call, ERROR_SAMPLE_TASK_FAIL, "no task");
    t->cnt[1]++;
    t->inited = t->started = 0;
    return 1;
}

/* Sample periods from the trigger to the time tm (or to the stop); -1 before the trigger. */
static int64_t task_elapsed(const Task *t, double tm)
{
    if (!t->started || t->t0 < 0) return -1;
    return (int64_t)(((tm < t->tend ? tm : t->tend) - t->t0) * t->rate * 1000);
}

static void task_status(const Task *t, TASK_STATUS *s)
{
    memset(s, 0, sizeof *s);
    s->bTriggered = t->started && t->t0 >= 0;
    s->nTaskState = t->started && t->tend == INFINITY;
    memcpy(&s->nInitTaskCnt, t->cnt, sizeof t->cnt);
}

static BOOL wait_done(const char *call, BOOL (*done)(void *), void *t, double fTimeout)
{
    double end = now() + fTimeout;
    while (!done(t) && now() < end) sleep_s(0.001);
    return done(t) ? 1 : fail_(call, ERROR_TIMEOUT, "the task is not done");
}

static BOOL rate_ok(const char *call, double fSampleRate)
{
    return fSampleRate >= MIN_RATE && fSampleRate <= MAX_RATE ? 1
           : fail_(call, ERROR_RATE_OVER_RANGE, "fSampleRate outside the rate info");
}

/* ---- analog output: +/-10 V on 16 bits ---- */
static double ao_volt(int16_t code)
{
    VOLT_RANGE_INFO r;
    range_info(&r, 0, 10);
    return to_volt(&r, code);
}

static BOOL ao_verify(const char *call, const AO_PARAM *p)
{
    for (int c = 0; c < AO_CHANNELS; c++)
        if (p->CHParam[c].bChannelEn > 1 || p->CHParam[c].nSampleRange != 0)
            return fail_(call, ERROR_INVALID_PARAMETER, "a channel parameter out of range");
    if ((!p->CHParam[0].bChannelEn && !p->CHParam[1].bChannelEn) || p->nSampleMode > CONTINUOUS ||
        (p->nSampleMode == FINITE && p->nSampsPerChan == 0) || p->nClockSource > 1 || p->nDTriggerDir > 2)
        return fail_(call, ERROR_INVALID_PARAMETER, "a parameter out of range");
    return rate_ok(call, p->fSampleRate);
}

/* Samples per channel that the task puts out: one or nSampsPerChan when it is finite. */
static uint64_t ao_count(const AOTask *t)
{
    return t->k.mode == ONE_HWTIMED ? 1 : t->k.mode == FINITE ? t->p.nSampsPerChan : UINT64_MAX;
}

static BOOL ao_done(void *t)
{
    AOTask *o = t;
    return (o->k.mode == ONE_HWTIMED || o->k.mode == FINITE) && task_elapsed(&o->k, now()) >= (int64_t)ao_count(o);
}

/* The index of the written sample put out at the time tm, -1 when none is; the last one holds. */
static int64_t ao_step(AOTask *t, double tm)
{
    int64_t k = task_elapsed(&t->k, tm);
    int64_t last = (int64_t)(t->written < ao_count(t) ? t->written : ao_count(t)) - 1;
    if (t->k.mode == ONE_DEMAND || k < 0 || last < 0) return -1;
    if (t->k.mode == CONTINUOUS && t->p.bRegenModeEn) return k % t->written;
    if (k > last && t->k.mode == CONTINUOUS && t->underflowAt != t->written) {
        t->underflows++;
        t->underflowAt = t->written;
    }
    return k < last ? k : last;
}

/* Where channel ch stands in the task's channel blocks, -1 when it is not enabled. */
static int ao_slot(const AOTask *t, U32 ch)
{
    return !t->k.inited || !t->p.CHParam[ch].bChannelEn ? -1 : ch == 1 && t->p.CHParam[0].bChannelEn;
}

static int16_t ao_code(Device *d, U32 ch, double tm)
{
    int slot = ao_slot(&d->ao, ch);
    int64_t k = slot < 0 ? -1 : ao_step(&d->ao, tm);
    return k < 0 ? d->aoCode[ch] : d->ao.buf[slot][k % AO_BUF_SAMPS];
}

static void ao_hold(Device *d)
{
    for (U32 ch = 0; ch < AO_CHANNELS; ch++) d->aoCode[ch] = ao_code(d, ch, now());
}

/* Samples per channel that can still be written. */
static uint64_t ao_room(AOTask *t)
{
    uint64_t pending = t->written;
    if (t->k.mode == CONTINUOUS && !t->p.bRegenModeEn) pending -= ao_step(t, now()) + 1;
    return AO_BUF_SAMPS - pending;
}

static BOOL ao_ready(void *t) { return ao_room(t) > 0; }

/* Takes channel blocks: the first n values are the first enabled channel's. On demand they go out at once. */
static BOOL ao_write(const char *call, void *h, const int16_t *bin, const double *volt, U32 n, U32 *pWritten,
                     U32 *pAvail, double fTimeout)
{
    Device *d = device(call, h);
    AOTask *t = d ? &d->ao : NULL;
    double end = now() + fTimeout;
    U32 put = n;
    VOLT_RANGE_INFO r;
    if (!d) return 0;
    if (!t->k.inited) return fail_(call, ERROR_SAMPLE_TASK_FAIL, "no AO task");
    range_info(&r, 0, 10);
    if (t->k.mode != ONE_DEMAND) {
        while (ao_room(t) < n && now() < end) sleep_s(0.001);
        if (ao_room(t) < n) put = (U32)ao_room(t);
    }
    for (U32 k = 0; k < put; k++)
        for (U32 ch = 0; ch < AO_CHANNELS; ch++) {
            int s = ao_slot(t, ch);
            if (s < 0) continue;
            int16_t code = bin ? bin[s * n + k] : to_code(&r, volt[s * n + k]);
            if (t->k.mode == ONE_DEMAND) d->aoCode[ch] = code;
            else t->buf[s][(t->written + k) % AO_BUF_SAMPS] = code;
        }
    if (t->k.mode != ONE_DEMAND) t->written += put;
    *pWritten = put;
    *pAvail = (U32)ao_room(t);
    return put == n ? 1 : fail_(call, ERROR_TIMEOUT, "no room for all the samples in time");
}

BOOL USB3102_AO_VerifyParam(void *h, AO_PARAM *p) { DEVICE(h); return ao_verify(__func__, p); }
BOOL USB3102_AO_ResetParam(void *h, AO_PARAM *p) { DEVICE(h); ao_defaults(p); return 1; }
BOOL USB3102_AO_SaveParam(void *h, AO_PARAM *p) { DEVICE(h); d->aoSaved = *p; return 1; }
BOOL USB3102_AO_LoadParam(void *h, AO_PARAM *p) { DEVICE(h); *p = d->aoSaved; return 1; }
BOOL USB3102_AO_GetMainInfo(void *h, U32 *pInfo) { DEVICE(h); main_info(pInfo, AO_CHANNELS, 1, AO_BUF_SAMPS); return 1; }
BOOL USB3102_AO_GetRateInfo(void *h, SAMP_RATE_INFO *r) { DEVICE(h); rate_info(r, MAX_RATE, MIN_RATE); return 1; }
BOOL USB3102_AO_IsCaled(void *h, BOOL *pCaled) { DEVICE(h); *pCaled = d->aoCaled; return 1; }
BOOL USB3102_AO_SelfCal(void *h) { DEVICE(h); d->aoCaled = 1; return 1; }

BOOL USB3102_AO_GetVoltRangeInfo(void *h, U32 nChannel, U32 nSampleRange, VOLT_RANGE_INFO *r)
{
    DEVICE(h);
    if (nChannel >= AO_CHANNELS || nSampleRange != 0) return FAIL(ERROR_INVALID_PARAMETER, "no such channel or range");
    range_info(r, 0, 10);
    return 1;
}

BOOL USB3102_AO_InitTask(void *h, AO_PARAM *p, void *hEvent)
{
    DEVICE(h);
    if (!ao_verify(__func__, p)) return 0;
    ao_hold(d);
    task_init(&d->ao.k, p->nSampleMode, p->fSampleRate, p->bDTriggerEn, p->nClockSource);
    d->ao.p = *p;
    d->ao.written = d->ao.underflowAt = d->ao.underflows = 0;
    bind_event(hEvent, ao_ready, &d->ao);
    return 1;
}

BOOL USB3102_AO_StartTask(void *h) { DEVICE(h); return task_start(__func__, &d->ao.k); }
BOOL USB3102_AO_SendSoftTrig(void *h) { DEVICE(h); return task_trig(__func__, &d->ao.k); }
BOOL USB3102_AO_StopTask(void *h) { DEVICE(h); return task_stop(__func__, &d->ao.k); }
BOOL USB3102_AO_ReleaseTask(void *h) { DEVICE(h); ao_hold(d); return task_release(__func__, &d->ao.k); }
BOOL USB3102_AO_WaitUntilTaskDone(void *h, double fTimeout) { DEVICE(h); return wait_done(__func__, ao_done, &d->ao, fTimeout); }

BOOL USB3102_AO_GetStatus(void *h, TASK_STATUS *s)
{
    DEVICE(h);
    AOTask *t = &d->ao;
    int64_t k = task_elapsed(&t->k, now());
    task_status(&t->k, s);
    ao_step(t, now());
    s->bTaskDone = ao_done(t);
    s->nAvailSampsPerChan = s->nMaxAvailSampsPerChan = (U32)ao_room(t);
    s->nBufSampsPerChan = AO_BUF_SAMPS;
    s->nSampsPerChanAcquired = k < 0 ? 0 : (uint64_t)k < ao_count(t) ? (uint64_t)k : ao_count(t);
    s->nOverflowCnt[1] = t->underflows;
    return 1;
}

BOOL USB3102_AO_WriteAnalog(void *h, double *volt, U32 n, U32 *pWritten, U32 *pAvail, double fTimeout)
{
    return ao_write(__func__, h, NULL, volt, n, pWritten, pAvail, fTimeout);
}

BOOL USB3102_AO_WriteBinary(void *h, int16_t *bin, U32 n, U32 *pWritten, U32 *pAvail, double fTimeout)
{
    return ao_write(__func__, h, bin, NULL, n, pWritten, pAvail, fTimeout);
}

BOOL USB3102_AO_ReadbackAnalog(void *h, double *volt)
{
    DEVICE(h);
    for (U32 ch = 0; ch < AO_CHANNELS; ch++) volt[ch] = ao_volt(ao_code(d, ch, now()));
    return 1;
}

BOOL USB3102_AO_ReadbackBinary(void *h, int16_t *bin)
{
    DEVICE(h);
    for (U32 ch = 0; ch < AO_CHANNELS; ch++) bin[ch] = ao_code(d, ch, now());
    return 1;
}

BOOL USB3102_AO_ScaleBinToVolt(VOLT_RANGE_INFO *r, double *volt, int16_t *bin, U32 n, U32 *done)
{
    return bin_to_volt(r, volt, bin, n, done);
}

BOOL USB3102_AO_ScaleVoltToBin(VOLT_RANGE_INFO *r, int16_t *bin, double *volt, U32 n, U32 *done)
{
    return volt_to_bin(r, bin, volt, n, done);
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
    return rate_ok(call, p->fSampleRate);
}

/* Samples per channel taken from the trigger to the time tm. */
static uint64_t ai_acquired(const AITask *t, double tm)
{
    int64_t n = task_elapsed(&t->k, tm);
    if (n < 0) return 0;
    return t->k.mode == FINITE && n > t->p.nSampsPerChan ? t->p.nSampsPerChan : (uint64_t)n;
}

static uint64_t ai_avail(AITask *t)
{
    uint64_t n = ai_acquired(t, now());
    if (t->k.mode == CONTINUOUS && n - t->read > AI_BUF_SAMPS) {
        t->read = n - AI_BUF_SAMPS;
        t->overflows++;
    }
    if (n - t->read > t->maxAvail) t->maxAvail = (U32)(n - t->read);
    return n - t->read;
}

static BOOL ai_done(void *t)
{
    AITask *i = t;
    return i->k.mode == FINITE && ai_acquired(i, now()) == i->p.nSampsPerChan;
}

static BOOL ai_ready(void *t) { return ai_avail(t) > 0; }

/* The chosen signal at the time tm: the pin, an internal reference, or an AO output. */
static double ai_signal(Device *d, U32 nChannel, double tm)
{
    U32 s = d->ai.p.nSampleSignal;
    if (s >= 4) return (s & 1 ? -1 : 1) * ao_volt(ao_code(d, (s - 4) / 2, tm));
    return s == 0 ? setting("USB3102_STUB_AI_VOLTS", nChannel) : s == 2 ? 4.096 : s == 3 ? -4.096 : 0;
}

/* Reads channel blocks: the first n values are the first scanned channel's, the next n the second's. */
static BOOL ai_read(const char *call, void *h, int16_t *bin, double *volt, U32 n, U32 *pRead, U32 *pAvail,
                    double fTimeout)
{
    Device *d = device(call, h);
    AITask *t = d ? &d->ai : NULL;
    double end = now() + fTimeout, tm = end - fTimeout;
    U32 got = n;
    if (!d) return 0;
    if (!t->k.inited) return fail_(call, ERROR_SAMPLE_TASK_FAIL, "no AI task");
    if (t->k.mode != ONE_DEMAND) {
        while (ai_avail(t) < n && now() < end && !ai_done(t)) sleep_s(0.001);
        if (ai_avail(t) < n) got = (U32)ai_avail(t);
    }
    for (U32 c = 0; c < t->p.nSampChanCount; c++) {
        VOLT_RANGE_INFO r;
        range_info(&r, t->p.CHParam[c].nSampleRange, ai_ranges[t->p.CHParam[c].nSampleRange]);
        for (U32 k = 0; k < got; k++) {
            if (t->k.mode != ONE_DEMAND) tm = t->k.t0 + (t->read + k) / (t->k.rate * 1000);
            int16_t code = to_code(&r, ai_signal(d, t->p.CHParam[c].nChannel, tm));
            if (bin) bin[c * got + k] = code;
            if (volt) volt[c * got + k] = to_volt(&r, code);
        }
    }
    if (t->k.mode != ONE_DEMAND) t->read += got;
    *pRead = got;
    *pAvail = t->k.mode != ONE_DEMAND ? (U32)ai_avail(t) : 0;
    return got == n ? 1 : fail_(call, ERROR_NO_READABLE_SEGMENTS, "fewer samples came in time than asked");
}

BOOL USB3102_AI_VerifyParam(void *h, AI_PARAM *p) { DEVICE(h); return ai_verify(__func__, p); }
BOOL USB3102_AI_ResetParam(void *h, AI_PARAM *p) { DEVICE(h); ai_defaults(p); return 1; }
BOOL USB3102_AI_SaveParam(void *h, AI_PARAM *p) { DEVICE(h); d->aiSaved = *p; return 1; }
BOOL USB3102_AI_LoadParam(void *h, AI_PARAM *p) { DEVICE(h); *p = d->aiSaved; return 1; }
BOOL USB3102_AI_GetMainInfo(void *h, U32 *pInfo) { DEVICE(h); main_info(pInfo, AI_CHANNELS, 4, AI_BUF_SAMPS); return 1; }
BOOL USB3102_AI_GetRateInfo(void *h, SAMP_RATE_INFO *r) { DEVICE(h); rate_info(r, MAX_RATE, MIN_RATE); return 1; }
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
    task_init(&d->ai.k, p->nSampleMode, p->fSampleRate, p->bDTriggerEn || p->bATriggerEn, p->nClockSource);
    d->ai.p = *p;
    d->ai.read = d->ai.overflows = d->ai.maxAvail = 0;
    bind_event(hEvent, ai_ready, &d->ai);
    return 1;
}

BOOL USB3102_AI_StartTask(void *h)
{
    DEVICE(h);
    d->ai.read = 0;
    return task_start(__func__, &d->ai.k);
}

BOOL USB3102_AI_SendSoftTrig(void *h) { DEVICE(h); return task_trig(__func__, &d->ai.k); }
BOOL USB3102_AI_StopTask(void *h) { DEVICE(h); return task_stop(__func__, &d->ai.k); }
BOOL USB3102_AI_ReleaseTask(void *h) { DEVICE(h); return task_release(__func__, &d->ai.k); }
BOOL USB3102_AI_WaitUntilTaskDone(void *h, double fTimeout) { DEVICE(h); return wait_done(__func__, ai_done, &d->ai, fTimeout); }

BOOL USB3102_AI_GetStatus(void *h, TASK_STATUS *s)
{
    DEVICE(h);
    AITask *t = &d->ai;
    task_status(&t->k, s);
    s->nAvailSampsPerChan = (U32)ai_avail(t);
    s->bTaskDone = ai_done(t);
    s->nMaxAvailSampsPerChan = t->maxAvail;
    s->nBufSampsPerChan = t->k.mode == FINITE ? t->p.nSampsPerChan : AI_BUF_SAMPS;
    s->nSampsPerChanAcquired = ai_acquired(t, now());
    s->nOverflowCnt[1] = t->overflows;
    return 1;
}

BOOL USB3102_AI_ReadAnalog(void *h, double *volt, U32 n, U32 *pRead, U32 *pAvail, double fTimeout)
{
    return ai_read(__func__, h, NULL, volt, n, pRead, pAvail, fTimeout);
}

BOOL USB3102_AI_ReadBinary(void *h, int16_t *bin, U32 n, U32 *pRead, U32 *pAvail, double fTimeout)
{
    return ai_read(__func__, h, bin, NULL, n, pRead, pAvail, fTimeout);
}

BOOL USB3102_AI_ScaleBinToVolt(VOLT_RANGE_INFO *r, void *pGainInfo, double *volt, int16_t *bin, U32 n, U32 *done)
{
    return bin_to_volt(r, volt, bin, n, done);
}

BOOL USB3102_AI_ScaleVoltToBin(VOLT_RANGE_INFO *r, void *pGainInfo, int16_t *bin, double *volt, U32 n, U32 *done)
{
    return volt_to_bin(r, bin, volt, n, done);
}

/* ---- digital I/O: port 0 has 8 lines, port 1 has 4; output lines read back what was written ---- */
static const U32 dio_lines[2] = { 8, 4 };

static BOOL dio_ok(const char *call, U32 nPort, U32 nLine)
{
    return nPort < 2 && nLine < dio_lines[nPort] ? 1 : fail_(call, ERROR_INVALID_PARAMETER, "no such port or line");
}
#define DIO(h, nPort, nLine) DEVICE(h); if (!dio_ok(__func__, nPort, nLine)) return 0

static U32 dio_levels(Device *d, U32 nPort)
{
    U32 in = (U32)setting("USB3102_STUB_DI_PORTS", nPort);
    return ((d->dioOut[nPort] & d->dioDir[nPort]) | (in & ~d->dioDir[nPort])) & ((1u << dio_lines[nPort]) - 1);
}

/* Sets a port's written levels and output lines; counter n counts the edges of port 0 line n. */
static BOOL dio_set(Device *d, U32 nPort, U32 out, U32 dir)
{
    U32 before = dio_levels(d, 0), after;
    d->dioOut[nPort] = out;
    d->dioDir[nPort] = dir;
    after = dio_levels(d, 0);
    for (int n = 0; n < 2; n++) {
        Counter *c = &d->ctr[n];
        U32 a = before >> n & 1, b = after >> n & 1;
        if (c->running && a != b && (c->dir == 2 || c->dir == b)) c->count++;
    }
    return 1;
}

BOOL USB3102_DIO_InitTask(void *h, U32 nPort, DIO_PARAM *p)
{
    DIO(h, nPort, 0);
    U32 dir = 0;
    for (U32 i = 0; i < dio_lines[nPort]; i++) dir |= (U32)!!p->bOutputEn[i] << i;
    return dio_set(d, nPort, d->dioOut[nPort], dir);
}

BOOL USB3102_DIO_GetParam(void *h, U32 nPort, DIO_PARAM *p)
{
    DIO(h, nPort, 0);
    memset(p, 0, sizeof *p);
    for (U32 i = 0; i < dio_lines[nPort]; i++) p->bOutputEn[i] = d->dioDir[nPort] >> i & 1;
    return 1;
}

BOOL USB3102_DIO_ReleaseTask(void *h, U32 nPort) { DIO(h, nPort, 0); return dio_set(d, nPort, d->dioOut[nPort], 0); }
BOOL USB3102_DIO_ReadPort(void *h, U32 nPort, U32 *pData) { DIO(h, nPort, 0); *pData = dio_levels(d, nPort); return 1; }
BOOL USB3102_DIO_WritePort(void *h, U32 nPort, U32 nData) { DIO(h, nPort, 0); return dio_set(d, nPort, nData, d->dioDir[nPort]); }

BOOL USB3102_DIO_ReadLines(void *h, U32 nPort, U32 *lines)
{
    DIO(h, nPort, 0);
    for (U32 i = 0; i < dio_lines[nPort]; i++) lines[i] = dio_levels(d, nPort) >> i & 1;
    return 1;
}

BOOL USB3102_DIO_WriteLines(void *h, U32 nPort, U32 *lines)
{
    DIO(h, nPort, 0);
    U32 out = 0;
    for (U32 i = 0; i < dio_lines[nPort]; i++) out |= (U32)!!lines[i] << i;
    return dio_set(d, nPort, out, d->dioDir[nPort]);
}

BOOL USB3102_DIO_ReadLine(void *h, U32 nPort, U32 nLine, U32 *pData)
{
    DIO(h, nPort, nLine);
    *pData = dio_levels(d, nPort) >> nLine & 1;
    return 1;
}

BOOL USB3102_DIO_WriteLine(void *h, U32 nPort, U32 nLine, U32 nData)
{
    DIO(h, nPort, nLine);
    return dio_set(d, nPort, (d->dioOut[nPort] & ~(1u << nLine)) | (U32)!!nData << nLine, d->dioDir[nPort]);
}

/* ---- counters ---- */
static Counter *counter(const char *call, Device *d, U32 nChannel, BOOL inited)
{
    if (nChannel >= 2) fail_(call, ERROR_INVALID_PARAMETER, "no such counter");
    else if (inited && !d->ctr[nChannel].inited) fail_(call, ERROR_SAMPLE_TASK_FAIL, "no counter task");
    else return &d->ctr[nChannel];
    return NULL;
}
#define COUNTER(h, nChannel, inited) DEVICE(h); Counter *c = counter(__func__, d, nChannel, inited); if (!c) return 0

BOOL USB3102_CTR_InitTask(void *h, U32 nChannel, CTR_PARAM *p)
{
    COUNTER(h, nChannel, 0);
    if (p->nPulseDir > 2) return FAIL(ERROR_INVALID_PARAMETER, "nPulseDir out of range");
    c->inited = 1;
    c->running = 0;
    c->dir = p->nPulseDir;
    if (p->bInitReset) c->count = 0;
    return 1;
}

BOOL USB3102_CTR_StartTask(void *h, U32 nChannel) { COUNTER(h, nChannel, 1); c->running = 1; return 1; }
BOOL USB3102_CTR_StopTask(void *h, U32 nChannel) { COUNTER(h, nChannel, 1); c->running = 0; return 1; }
BOOL USB3102_CTR_ReadCounter(void *h, U32 nChannel, U32 *pCountVal) { COUNTER(h, nChannel, 1); *pCountVal = c->count; return 1; }
BOOL USB3102_CTR_ReleaseTask(void *h, U32 nChannel) { COUNTER(h, nChannel, 1); c->inited = c->running = 0; return 1; }

/* ---- disk files: a handle is the file descriptor ---- */
#define FD(h) ((int)(intptr_t)(h))
static BOOL fail_errno(const char *call) { return fail_(call, errno, strerror(errno)); }

void *USB3102_FILE_Create(const char *strFileName, int nOptMode)
{
    static const int flags[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT }; /* by USB3102_FILE_OPTMODE */
    int fd = nOptMode < 1 || nOptMode > 4 ? (errno = EINVAL, -1) : open(strFileName, O_RDWR | flags[nOptMode], 0666);
    if (fd < 0) fail_errno(__func__);
    return fd < 0 ? INVALID : (void *)(intptr_t)fd;
}

U32 USB3102_FILE_Read(void *h, void *pDataBuffer, U32 nSizeBytes)
{
    ssize_t n = read(FD(h), pDataBuffer, nSizeBytes);
    return n < 0 ? fail_errno(__func__) : (U32)n;
}

U32 USB3102_FILE_Write(void *h, void *pDataBuffer, U32 nSizeBytes)
{
    ssize_t n = write(FD(h), pDataBuffer, nSizeBytes);
    return n < 0 ? fail_errno(__func__) : (U32)n;
}

uint64_t USB3102_FILE_GetLength(void *h)
{
    struct stat st;
    return fstat(FD(h), &st) < 0 ? fail_errno(__func__) : (uint64_t)st.st_size;
}

BOOL USB3102_FILE_SetOffset(void *h, int64_t nOffsetBytes, int nBaseMode)
{
    static const int whence[] = { SEEK_SET, SEEK_CUR, SEEK_END }; /* by USB3102_FILE_BASEMODE */
    if (nBaseMode < 0 || nBaseMode > 2) return FAIL(ERROR_INVALID_PARAMETER, "no such base mode");
    return lseek(FD(h), nOffsetBytes, whence[nBaseMode]) < 0 ? fail_errno(__func__) : 1;
}

uint64_t USB3102_FILE_GetDiskFreeBytes(const char *strDiskName)
{
    struct statvfs st;
    return statvfs(strDiskName, &st) < 0 ? fail_errno(__func__) : (uint64_t)st.f_bavail * st.f_frsize;
}

BOOL USB3102_FILE_Release(void *h) { return close(FD(h)) < 0 ? fail_errno(__func__) : 1; }

/* ---- helpers ---- */
BOOL USB3102_AUX_kbhit(void) { return _kbhit() != 0; }
signed char USB3102_AUX_getch(void) { return (signed char)_getch(); }
BOOL USB3102_AUX_DelayTime(U32 nMicrosecond) { sleep_s(nMicrosecond / 1e6); return 1; }

/* A monotonic clock in the unit asked; AUTO takes the largest unit that counts at least one, and names it. */
double USB3102_AUX_GetCPUTime(int nUnitType, int *pRetUnitType, char *strUnitType)
{
    static const double ns_per_unit[] = { 1, 1e3, 1e6, 1e9, 60e9, 3600e9, 86400e9 };
    static const char *names[] = { "ns", "us", "ms", "s", "m", "h", "d" };
    double ns = now() * 1e9;
    int u = nUnitType;
    if (u < 0 || u > 7) return FAIL(ERROR_INVALID_PARAMETER, "no such unit");
    if (u == 7) {
        for (u = 6; u > 0 && ns < ns_per_unit[u]; u--) continue;
        strcpy(strUnitType, names[u]);
    }
    *pRetUnitType = u;
    return ns / ns_per_unit[u];
}

BOOL USB3102_AUX_GetLastErrorInfo(char *strErrorInfo, U32 nInfoBytes, U32 *pRetBytes, BOOL bShowDialog)
{
    if (nInfoBytes > 0) snprintf(strErrorInfo, nInfoBytes, "%s", last_error);
    *pRetBytes = (U32)strlen(last_error);
    if (bShowDialog) printf("%s\n", last_error), fflush(stdout);
    return 1;
}
