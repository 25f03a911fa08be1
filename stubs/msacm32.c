/* Stand-in for Windows' Audio Compression Manager (msacm32.dll), for machines without Windows.
   It has only the calls that acm.cs makes, with the structs as acm.cs lays them out, and two
   drivers of its own: a PCM converter and an MPEG Layer-3 codec, whose formats it computes.
   It converts no sound. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

enum
{
    MMSYSERR_INVALHANDLE = 5, MMSYSERR_NOMEM = 7, MMSYSERR_NOTSUPPORTED = 8, MMSYSERR_INVALPARAM = 11,
    ACMERR_NOTPOSSIBLE = 512, ACMERR_CANCELED = 515,
    ACM_METRIC_MAX_SIZE_FORMAT = 50,
    ACM_FORMATENUMF_WFORMATTAG = 65536, ACM_FORMATENUMF_CONVERT = 1048576,
    WAVE_FORMAT_PCM = 1, WAVE_FORMAT_MPEGLAYER3 = 85
};

typedef struct
{
    int cbStruct, fccType, fccComp;
    short wMid, wPid;
    int vdwACM, vdwDriver, fdwSupport, cFormatTags, cFilterTags, hicon;
    char szShortName[32], szLongName[128], szCopyright[80], szLicensing[128], szFeatures[512];
} TACMDRIVERDETAILS;

typedef struct
{
    int cbStruct, dwFormatTagIndex, dwFormatTag, cbFormatSize, fdwSupport, cStandardFormats;
    char szFormatTag[48];
} TACMFORMATTAGDETAILS;

typedef struct
{
    int cbStruct, dwFormatIndex, dwFormatTag, fdwSupport;
    void *pwfx;
    int cbwfx;
    char szFormat[128];
} TACMFORMATDETAILS;

typedef struct
{
    int cbStruct, fdwStyle, hwndOwner;
    void *pwfx;
    int cbwfx;
    char *pszTitle;
    char szFormatTag[48], szFormat[128];
    char *pszName;
    int cchName, fdwEnum;
    void *pwfxEnum;
    int hInstance;
    char *pszTemplateName;
    int lCustData, pfnHook;
} TACMFORMATCHOOSE;

/* WAVEFORMATEX: fields at offsets 0, 2, 4, 8, 12, 14, 16; cbSize extra bytes from 18 */
typedef struct
{
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
    uint8_t xBytes[12];
} WAVEFORMATEX;

typedef int (*DRIVERENUMCB)(int hadid, int dwInstance, int fdwSupport);
typedef int (*FORMATTAGENUMCB)(int hadid, TACMFORMATTAGDETAILS *paftd, int dwInstance, int fdwSupport);
typedef int (*FORMATENUMCB)(int hadid, TACMFORMATDETAILS *pafd, int dwInstance, int fdwSupport);

typedef struct
{
    int id, support, tag, formats, size;
    const char *shortName, *longName, *tagName;
} DRIVER;

static const DRIVER drivers[] =
{
    { 1, 2, WAVE_FORMAT_PCM, 12, 18, "PCM", "PCM Converter (msacm32 stand-in)", "PCM" },
    { 2, 1, WAVE_FORMAT_MPEGLAYER3, 12, 30, "MPEG Layer-3", "MPEG Layer-3 Codec (msacm32 stand-in)", "MPEG Layer-3" }
};
#define DRIVERCOUNT (int)(sizeof drivers / sizeof drivers[0])
#define HANDLEBASE 256
#define HANDLECOUNT 8

static const DRIVER *handles[HANDLECOUNT];

static const DRIVER *driver_by_id(int hadid)
{
    return hadid >= 1 && hadid <= DRIVERCOUNT ? &drivers[hadid - 1] : NULL;
}

static const DRIVER *driver_by_handle(int had)
{
    return had >= HANDLEBASE && had < HANDLEBASE + HANDLECOUNT ? handles[had - HANDLEBASE] : NULL;
}

static int format_size(const WAVEFORMATEX *w)
{
    return 18 + w->cbSize;
}

/* Format i of driver d: PCM is rate x bits x channels, MPEG Layer-3 is kBit/s x rate x channels. */
static void make_format(const DRIVER *d, int i, WAVEFORMATEX *w, char *name, size_t cbName)
{
    static const uint32_t pcmRates[] = { 8000, 22050, 44100 }, mp3Rates[] = { 22050, 44100 }, kBits[] = { 64, 128, 192 };
    const char *channels = i % 2 ? "Stereo" : "Mono";
    uint16_t id = 1, blockSize, framesPerBlock = 1;

    memset(w, 0, sizeof *w);
    w->wFormatTag = d->tag;
    w->nChannels = i % 2 + 1;
    if (d->tag == WAVE_FORMAT_PCM)
    {
        w->nSamplesPerSec = pcmRates[i / 4];
        w->wBitsPerSample = i / 2 % 2 ? 16 : 8;
        w->nBlockAlign = w->nChannels * w->wBitsPerSample / 8;
        w->nAvgBytesPerSec = w->nSamplesPerSec * w->nBlockAlign;
        snprintf(name, cbName, "%u Hz, %u Bit, %s", w->nSamplesPerSec, w->wBitsPerSample, channels);
    }
    else
    {
        w->nSamplesPerSec = mp3Rates[i / 2 % 2];
        w->nAvgBytesPerSec = kBits[i / 4] * 1000 / 8;
        w->nBlockAlign = 1;
        w->cbSize = 12;
        /* extra bytes: id, flags, block size (one frame), frames per block, codec delay */
        blockSize = 144000 * kBits[i / 4] / w->nSamplesPerSec;
        memcpy(w->xBytes, &id, 2);
        memcpy(w->xBytes + 6, &blockSize, 2);
        memcpy(w->xBytes + 8, &framesPerBlock, 2);
        snprintf(name, cbName, "%u kBit/s, %u Hz, %s", kBits[i / 4], w->nSamplesPerSec, channels);
    }
}

typedef int (*OFFER)(const DRIVER *d, int index, const WAVEFORMATEX *w, const char *name, void *context);

/* Offers driver d's formats that fdwEnum lets through, until offer returns 0. */
static int enum_formats(const DRIVER *d, int fdwEnum, int tag, const void *pwfxSource, OFFER offer, void *context)
{
    WAVEFORMATEX source, w;
    char name[128];
    int i;

    if (fdwEnum & ACM_FORMATENUMF_CONVERT)
    {
        if (!pwfxSource) return ACMERR_NOTPOSSIBLE;
        memcpy(&source, pwfxSource, 18);
        if (source.wFormatTag != WAVE_FORMAT_PCM || source.nChannels < 1 || source.nChannels > 2
            || (source.wBitsPerSample != 8 && source.wBitsPerSample != 16) || source.nSamplesPerSec == 0)
            return ACMERR_NOTPOSSIBLE;
    }
    for (i = 0; i < d->formats; i++)
    {
        make_format(d, i, &w, name, sizeof name);
        if ((fdwEnum & ACM_FORMATENUMF_WFORMATTAG) && w.wFormatTag != tag) continue;
        if ((fdwEnum & ACM_FORMATENUMF_CONVERT) && d->tag != WAVE_FORMAT_PCM
            && (source.wBitsPerSample != 16 || w.nSamplesPerSec != source.nSamplesPerSec || w.nChannels != source.nChannels))
            continue;
        if (!offer(d, i, &w, name, context)) break;
    }
    return 0;
}

static void copy_format(void *pwfx, int cbwfx, const WAVEFORMATEX *w)
{
    memcpy(pwfx, w, format_size(w) < cbwfx ? format_size(w) : cbwfx);
}

int acmDriverEnum(DRIVERENUMCB fnCallback, void *dwInstance, int fdwEnum)
{
    int i;
    for (i = 0; i < DRIVERCOUNT; i++)
        if (!fnCallback(drivers[i].id, (int)(intptr_t)dwInstance, drivers[i].support)) break;
    return 0;
}

int acmDriverDetails(int hadid, TACMDRIVERDETAILS *padd, int fdwDetails)
{
    const DRIVER *d = driver_by_id(hadid);
    TACMDRIVERDETAILS details;

    if (!d) return MMSYSERR_INVALHANDLE;
    memset(&details, 0, sizeof details);
    details.cbStruct = padd->cbStruct < (int)sizeof details ? padd->cbStruct : (int)sizeof details;
    details.fccType = 0x61756463; /* 'audc', as acm.cs's ACMDRIVERDETAILS_FCCTYPE_AUDIOCODEC */
    details.fdwSupport = d->support;
    details.cFormatTags = 1;
    snprintf(details.szShortName, sizeof details.szShortName, "%s", d->shortName);
    snprintf(details.szLongName, sizeof details.szLongName, "%s", d->longName);
    memcpy(padd, &details, details.cbStruct);
    return 0;
}

int acmDriverOpen(int *phad, int hadid, int fdwOpen)
{
    int i;

    if (!driver_by_id(hadid)) return MMSYSERR_INVALHANDLE;
    for (i = 0; i < HANDLECOUNT && handles[i]; i++);
    if (i == HANDLECOUNT) return MMSYSERR_NOMEM;
    handles[i] = driver_by_id(hadid);
    *phad = HANDLEBASE + i;
    return 0;
}

int acmDriverClose(int had, int fdwClose)
{
    if (!driver_by_handle(had)) return MMSYSERR_INVALHANDLE;
    handles[had - HANDLEBASE] = NULL;
    return 0;
}

int acmMetrics(int hao, short uMetric, int32_t *pMetric)
{
    const DRIVER *d = driver_by_handle(hao);

    if (!d) return MMSYSERR_INVALHANDLE;
    if (uMetric != ACM_METRIC_MAX_SIZE_FORMAT) return MMSYSERR_NOTSUPPORTED;
    *pMetric = d->size;
    return 0;
}

int acmFormatTagEnum(int had, TACMFORMATTAGDETAILS *paftd, FORMATTAGENUMCB fnCallback, void *dwInstance, int fdwEnum)
{
    const DRIVER *d = driver_by_handle(had);

    if (!d) return MMSYSERR_INVALHANDLE;
    paftd->dwFormatTagIndex = 0;
    paftd->dwFormatTag = d->tag;
    paftd->cbFormatSize = d->size;
    paftd->fdwSupport = d->support;
    paftd->cStandardFormats = d->formats;
    snprintf(paftd->szFormatTag, sizeof paftd->szFormatTag, "%s", d->tagName);
    fnCallback(d->id, paftd, (int)(intptr_t)dwInstance, d->support);
    return 0;
}

typedef struct
{
    TACMFORMATDETAILS *pafd;
    FORMATENUMCB fnCallback;
    int dwInstance, cbwfx;
    void *pwfx;
} FORMATENUM;

static int offer_to_callback(const DRIVER *d, int index, const WAVEFORMATEX *w, const char *name, void *context)
{
    FORMATENUM *e = context;

    e->pafd->dwFormatIndex = index;
    e->pafd->dwFormatTag = w->wFormatTag;
    e->pafd->fdwSupport = d->support;
    e->pafd->pwfx = e->pwfx;
    copy_format(e->pwfx, e->cbwfx, w);
    e->pafd->cbwfx = format_size(w);
    snprintf(e->pafd->szFormat, sizeof e->pafd->szFormat, "%s", name);
    return e->fnCallback(d->id, e->pafd, e->dwInstance, d->support);
}

int acmFormatEnum(int had, TACMFORMATDETAILS *pafd, FORMATENUMCB fnCallback, int dwInstance, int fdwEnum)
{
    const DRIVER *d = driver_by_handle(had);
    FORMATENUM e = { pafd, fnCallback, dwInstance, pafd->cbwfx, pafd->pwfx };

    if (!d) return MMSYSERR_INVALHANDLE;
    return enum_formats(d, fdwEnum, pafd->dwFormatTag, pafd->pwfx, offer_to_callback, &e);
}

typedef struct
{
    TACMFORMATCHOOSE *pfmtc;
    int chosen;
} CHOICE;

/* The dialog's user accepts the first format offered. */
static int offer_to_user(const DRIVER *d, int index, const WAVEFORMATEX *w, const char *name, void *context)
{
    CHOICE *c = context;

    copy_format(c->pfmtc->pwfx, c->pfmtc->cbwfx, w);
    snprintf(c->pfmtc->szFormatTag, sizeof c->pfmtc->szFormatTag, "%s", d->tagName);
    snprintf(c->pfmtc->szFormat, sizeof c->pfmtc->szFormat, "%s", name);
    c->chosen = 1;
    return 0;
}

int acmFormatChoose(TACMFORMATCHOOSE *pfmtc)
{
    const WAVEFORMATEX *source = pfmtc->pwfxEnum;
    CHOICE c = { pfmtc, 0 };
    int i;

    if (pfmtc->cbStruct != (int)sizeof *pfmtc || !pfmtc->pwfx) return MMSYSERR_INVALPARAM;
    for (i = 0; i < DRIVERCOUNT && !c.chosen; i++)
        enum_formats(&drivers[i], pfmtc->fdwEnum, source ? source->wFormatTag : 0, source, offer_to_user, &c);
    return c.chosen ? 0 : ACMERR_CANCELED;
}
