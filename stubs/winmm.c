/* Stand-in for the microphone: the waveIn functions of winmm.dll that NAudio's WaveIn calls, built
 * as libwinmm.so. The microphone plays the 16-bit PCM WAV named by the environment variable MIC_WAV
 * at real-time pace, then silence (silence only when MIC_WAV is unset); a MIC_WAV that can't be
 * opened makes waveInOpen fail as a missing device would. A capture thread fills each queued
 * WAVEHDR in turn and posts MM_WIM_DATA to the callback window through Mono's own message queue
 * (System.Windows.Forms.XplatUI.PostMessage), found through the Mono embedding API. */
#include <dlfcn.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MMSYSERR_NOERROR 0
#define MMSYSERR_ERROR 1
#define MMSYSERR_BADDEVICEID 2
#define MMSYSERR_INVALHANDLE 5
#define MMSYSERR_INVALPARAM 11
#define WAVERR_STILLPLAYING 33
#define WAVERR_UNPREPARED 34

#define WHDR_DONE 0x01
#define WHDR_PREPARED 0x02
#define WHDR_INQUEUE 0x10
#define MM_WIM_DATA 0x3C0
#define MAX_QUEUE 64

typedef struct {
    char *lpData;
    uint32_t dwBufferLength, dwBytesRecorded;
    uintptr_t dwUser;
    uint32_t dwFlags, dwLoops;
    void *lpNext;
    uintptr_t reserved;
} WAVEHDR;

#pragma pack(push, 2)
typedef struct {
    uint16_t wFormatTag, nChannels;
    uint32_t nSamplesPerSec, nAvgBytesPerSec;
    uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;
#pragma pack(pop)

typedef struct {
    void *hwnd, *domain; /* the window, and the application domain that started the device */
    unsigned char *mic; /* the data chunk of MIC_WAV */
    size_t mic_len, delivered;
    uint32_t bytes_per_second;
    WAVEHDR *queue[MAX_QUEUE];
    int queue_len, running, has_thread;
    struct timespec t0;
    pthread_t thread;
    pthread_mutex_t lock;
    pthread_cond_t cond;
} device_t;

/* The parts of the Mono embedding API used to post a message from the capture thread. */
static struct {
    void *(*domain_get)(void);
    void *(*thread_attach)(void *domain);
    void (*thread_detach)(void *thread);
    void *(*get_corlib)(void);
    void *(*image_loaded)(const char *name);
    void *(*class_from_name)(void *image, const char *name_space, const char *name);
    void *(*get_method)(void *klass, const char *name, int param_count);
    void *(*runtime_invoke)(void *method, void *obj, void **params, void **exc);
    void *post_message, *set_is_background;
} mono;

static int load_mono(void)
{
    if (mono.post_message) return 1;
    mono.domain_get = dlsym(RTLD_DEFAULT, "mono_domain_get");
    mono.thread_attach = dlsym(RTLD_DEFAULT, "mono_thread_attach");
    mono.thread_detach = dlsym(RTLD_DEFAULT, "mono_thread_detach");
    mono.get_corlib = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    mono.image_loaded = dlsym(RTLD_DEFAULT, "mono_image_loaded");
    mono.class_from_name = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    mono.get_method = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    mono.runtime_invoke = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    if (!mono.domain_get || !mono.thread_attach || !mono.thread_detach || !mono.get_corlib ||
        !mono.image_loaded || !mono.class_from_name || !mono.get_method || !mono.runtime_invoke)
        return 0;
    void *forms = mono.image_loaded("System.Windows.Forms");
    void *xplatui = forms ? mono.class_from_name(forms, "System.Windows.Forms", "XplatUI") : NULL;
    void *thread = mono.class_from_name(mono.get_corlib(), "System.Threading", "Thread");
    mono.set_is_background = thread ? mono.get_method(thread, "set_IsBackground", 1) : NULL;
    mono.post_message = xplatui ? mono.get_method(xplatui, "PostMessage", 4) : NULL;
    return mono.post_message && mono.set_is_background;
}

/* Reads the data chunk of a RIFF WAV file; returns 0 when the file can't be opened or read. */
static int read_mic(const char *path, device_t *dev)
{
    unsigned char head[12], chunk[8];
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    int ok = fread(head, 1, 12, f) == 12 && !memcmp(head, "RIFF", 4) && !memcmp(head + 8, "WAVE", 4);
    while (ok && fread(chunk, 1, 8, f) == 8) {
        uint32_t size = chunk[4] | chunk[5] << 8 | chunk[6] << 16 | (uint32_t)chunk[7] << 24;
        if (!memcmp(chunk, "data", 4)) {
            dev->mic = malloc(size ? size : 1);
            dev->mic_len = fread(dev->mic, 1, size, f);
            fclose(f);
            return 1;
        }
        ok = fseek(f, size + (size & 1), SEEK_CUR) == 0;
    }
    fclose(f);
    return 0;
}

int waveInOpen(void **phwi, uintptr_t uDeviceID, const WAVEFORMATEX *format, uintptr_t dwCallback,
               uintptr_t dwInstance, uint32_t fdwOpen)
{
    const char *path = getenv("MIC_WAV");
    if (!phwi || !format || !format->nAvgBytesPerSec) return MMSYSERR_INVALPARAM;
    device_t *dev = calloc(1, sizeof *dev);
    if (path && *path && !read_mic(path, dev)) {
        free(dev);
        return MMSYSERR_BADDEVICEID;
    }
    dev->hwnd = (void *)dwCallback;
    dev->bytes_per_second = format->nAvgBytesPerSec;
    pthread_mutex_init(&dev->lock, NULL);
    pthread_cond_init(&dev->cond, NULL);
    *phwi = dev;
    return MMSYSERR_NOERROR;
}

int waveInPrepareHeader(device_t *dev, WAVEHDR *hdr, uint32_t size)
{
    if (!dev) return MMSYSERR_INVALHANDLE;
    if (!hdr || size < sizeof *hdr) return MMSYSERR_INVALPARAM;
    hdr->dwFlags |= WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveInUnprepareHeader(device_t *dev, WAVEHDR *hdr, uint32_t size)
{
    if (!dev) return MMSYSERR_INVALHANDLE;
    if (!hdr || size < sizeof *hdr) return MMSYSERR_INVALPARAM;
    if (hdr->dwFlags & WHDR_INQUEUE) return WAVERR_STILLPLAYING;
    hdr->dwFlags &= ~WHDR_PREPARED;
    return MMSYSERR_NOERROR;
}

int waveInAddBuffer(device_t *dev, WAVEHDR *hdr, uint32_t size)
{
    if (!dev) return MMSYSERR_INVALHANDLE;
    if (!hdr || size < sizeof *hdr) return MMSYSERR_INVALPARAM;
    if (!(hdr->dwFlags & WHDR_PREPARED)) return WAVERR_UNPREPARED;
    pthread_mutex_lock(&dev->lock);
    if (dev->queue_len == MAX_QUEUE) {
        pthread_mutex_unlock(&dev->lock);
        return MMSYSERR_ERROR;
    }
    hdr->dwFlags = (hdr->dwFlags | WHDR_INQUEUE) & ~WHDR_DONE;
    hdr->dwBytesRecorded = 0;
    dev->queue[dev->queue_len++] = hdr;
    pthread_cond_signal(&dev->cond);
    pthread_mutex_unlock(&dev->lock);
    return MMSYSERR_NOERROR;
}

/* Fills the first queued buffer once its audio has been heard, then posts it to the window. */
static void *capture(void *arg)
{
    device_t *dev = arg;
    void *exc = NULL, *thread = mono.thread_attach(dev->domain);
    unsigned char background = 1;
    void *background_args[] = { &background };
    mono.runtime_invoke(mono.set_is_background, thread, background_args, &exc);
    pthread_mutex_lock(&dev->lock);
    while (dev->running && !exc) {
        if (dev->queue_len == 0) {
            pthread_cond_wait(&dev->cond, &dev->lock);
            continue;
        }
        WAVEHDR *hdr = dev->queue[0];
        uint64_t heard_ns = (uint64_t)(dev->delivered + hdr->dwBufferLength) * 1000000000ull / dev->bytes_per_second;
        struct timespec due = dev->t0;
        due.tv_sec += heard_ns / 1000000000ull;
        due.tv_nsec += heard_ns % 1000000000ull;
        if (due.tv_nsec >= 1000000000L) { due.tv_sec++; due.tv_nsec -= 1000000000L; }
        if (pthread_cond_timedwait(&dev->cond, &dev->lock, &due) == 0) continue; /* stopped or woken early */
        size_t from_mic = dev->delivered < dev->mic_len ? dev->mic_len - dev->delivered : 0;
        if (from_mic > hdr->dwBufferLength) from_mic = hdr->dwBufferLength;
        if (from_mic) memcpy(hdr->lpData, dev->mic + dev->delivered, from_mic);
        memset(hdr->lpData + from_mic, 0, hdr->dwBufferLength - from_mic);
        dev->delivered += hdr->dwBufferLength;
        hdr->dwBytesRecorded = hdr->dwBufferLength;
        hdr->dwFlags = (hdr->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
        memmove(dev->queue, dev->queue + 1, sizeof(WAVEHDR *) * --dev->queue_len);
        pthread_mutex_unlock(&dev->lock);
        int message = MM_WIM_DATA;
        void *post_args[] = { &dev->hwnd, &message, &dev, &hdr };
        mono.runtime_invoke(mono.post_message, NULL, post_args, &exc);
        pthread_mutex_lock(&dev->lock);
    }
    pthread_mutex_unlock(&dev->lock);
    mono.thread_detach(thread);
    return NULL;
}

int waveInStart(device_t *dev)
{
    if (!dev) return MMSYSERR_INVALHANDLE;
    if (dev->has_thread) return MMSYSERR_NOERROR;
    if (!load_mono()) return MMSYSERR_ERROR;
    dev->domain = mono.domain_get();
    clock_gettime(CLOCK_REALTIME, &dev->t0);
    dev->delivered = 0;
    dev->running = 1;
    if (pthread_create(&dev->thread, NULL, capture, dev) != 0) {
        dev->running = 0;
        return MMSYSERR_ERROR;
    }
    dev->has_thread = 1;
    return MMSYSERR_NOERROR;
}

/* Synchronous: no header is written once this returns. */
int waveInStop(device_t *dev)
{
    if (!dev) return MMSYSERR_INVALHANDLE;
    if (!dev->has_thread) return MMSYSERR_NOERROR;
    pthread_mutex_lock(&dev->lock);
    dev->running = 0;
    pthread_cond_broadcast(&dev->cond);
    pthread_mutex_unlock(&dev->lock);
    pthread_join(dev->thread, NULL);
    dev->has_thread = 0;
    return MMSYSERR_NOERROR;
}

/* Stops and hands back every queued buffer as done, with nothing recorded. */
int waveInReset(device_t *dev)
{
    if (!dev) return MMSYSERR_INVALHANDLE;
    waveInStop(dev);
    for (int i = 0; i < dev->queue_len; i++)
        dev->queue[i]->dwFlags = (dev->queue[i]->dwFlags & ~WHDR_INQUEUE) | WHDR_DONE;
    dev->queue_len = 0;
    return MMSYSERR_NOERROR;
}

int waveInClose(device_t *dev)
{
    if (!dev) return MMSYSERR_INVALHANDLE;
    if (dev->queue_len) return WAVERR_STILLPLAYING;
    waveInStop(dev);
    pthread_mutex_destroy(&dev->lock);
    pthread_cond_destroy(&dev->cond);
    free(dev->mic);
    free(dev);
    return MMSYSERR_NOERROR;
}
