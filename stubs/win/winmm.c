/*
 * Stand-in for the waveOut part of winmm.dll: a sound device that takes PCM buffers, plays them at
 * the real-time rate of their format (consuming them in 10 ms slices), sets each header's done flag
 * when its buffer has played, reports the position in bytes and honours pause, restart and reset.
 * PlaySound plays a WAV held in memory through such a device.
 * What it plays is appended, as raw PCM, to the file named by RANGER_WAVE_FILE when that is set.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <time.h>

typedef struct Header {
	char *data;
	uint32_t length, recorded;
	uintptr_t user;
	uint32_t flags, loops;
	struct Header *next;
	uintptr_t reserved;
} Header;

enum { Done = 1, Prepared = 2, Queued = 0x10 };

typedef struct {
	pthread_mutex_t lock;
	pthread_cond_t wake;
	pthread_t thread;
	Header *first, *last;
	uint32_t offset;	/* bytes of the first buffer already played */
	uint32_t perSecond;
	uint64_t position;
	int paused, closing;
} Device;

static void Append(const char *data, size_t length)
{
	const char *name = getenv("RANGER_WAVE_FILE");
	if (!name || !*name) return;
	FILE *file = fopen(name, "ab");
	if (file) { fwrite(data, 1, length, file); fclose(file); }
}

static void *Play(void *argument)
{
	Device *d = argument;
	pthread_mutex_lock(&d->lock);
	while (!d->closing) {
		if (!d->first || d->paused) { pthread_cond_wait(&d->wake, &d->lock); continue; }
		Header *h = d->first;
		uint32_t slice = d->perSecond / 100;
		if (slice > h->length - d->offset) slice = h->length - d->offset;
		pthread_mutex_unlock(&d->lock);
		struct timespec wait = { 0, (long)(slice * 1000000000ULL / d->perSecond) };
		nanosleep(&wait, NULL);
		pthread_mutex_lock(&d->lock);
		if (d->first != h || d->paused) continue;	/* reset or paused meanwhile */
		Append(h->data + d->offset, slice);
		d->offset += slice;
		d->position += slice;
		if (d->offset >= h->length) {
			d->first = h->next;
			if (!d->first) d->last = NULL;
			d->offset = 0;
			h->next = NULL;
			h->flags = (h->flags & ~Queued) | Done;
		}
	}
	pthread_mutex_unlock(&d->lock);
	return NULL;
}

int waveOutOpen(intptr_t *device, int id, const uint8_t *format, intptr_t callback, intptr_t instance, int flags)
{
	(void)id; (void)callback; (void)instance; (void)flags;
	Device *d = calloc(1, sizeof(Device));
	memcpy(&d->perSecond, format + 8, 4);	/* WAVEFORMATEX.nAvgBytesPerSec */
	if (d->perSecond < 100) { free(d); *device = 0; return 32; }	/* WAVERR_BADFORMAT */
	pthread_mutex_init(&d->lock, NULL);
	pthread_cond_init(&d->wake, NULL);
	pthread_create(&d->thread, NULL, Play, d);
	*device = (intptr_t)d;
	return 0;
}

int waveOutPrepareHeader(intptr_t device, Header *h, int size) { (void)device; (void)size; h->flags |= Prepared; return 0; }
int waveOutUnprepareHeader(intptr_t device, Header *h, int size) { (void)device; (void)size; h->flags &= ~Prepared; return 0; }

int waveOutWrite(intptr_t device, Header *h, int size)
{
	(void)size;
	Device *d = (Device *)device;
	pthread_mutex_lock(&d->lock);
	h->flags = (h->flags & ~Done) | Queued;
	h->next = NULL;
	if (d->last) d->last->next = h; else d->first = h;
	d->last = h;
	pthread_cond_signal(&d->wake);
	pthread_mutex_unlock(&d->lock);
	return 0;
}

static int Set(intptr_t device, int paused)
{
	Device *d = (Device *)device;
	pthread_mutex_lock(&d->lock);
	d->paused = paused;
	pthread_cond_signal(&d->wake);
	pthread_mutex_unlock(&d->lock);
	return 0;
}

int waveOutPause(intptr_t device) { return Set(device, 1); }
int waveOutRestart(intptr_t device) { return Set(device, 0); }

int waveOutReset(intptr_t device)
{
	Device *d = (Device *)device;
	pthread_mutex_lock(&d->lock);
	for (Header *h = d->first, *next; h; h = next) { next = h->next; h->next = NULL; h->flags = (h->flags & ~Queued) | Done; }
	d->first = d->last = NULL;
	d->offset = 0;
	d->position = 0;
	d->paused = 0;
	pthread_mutex_unlock(&d->lock);
	return 0;
}

int waveOutGetPosition(intptr_t device, uint32_t *time, int size)
{
	(void)size;
	Device *d = (Device *)device;
	pthread_mutex_lock(&d->lock);
	time[0] = 4;	/* TIME_BYTES */
	time[1] = (uint32_t)d->position;
	pthread_mutex_unlock(&d->lock);
	return 0;
}

int waveOutClose(intptr_t device)
{
	Device *d = (Device *)device;
	pthread_mutex_lock(&d->lock);
	d->closing = 1;
	pthread_cond_signal(&d->wake);
	pthread_mutex_unlock(&d->lock);
	pthread_join(d->thread, NULL);
	pthread_mutex_destroy(&d->lock);
	pthread_cond_destroy(&d->wake);
	free(d);
	return 0;
}

/* PlaySound with SND_MEMORY: the WAV's data goes to a waveOut device of its own format; with SND_ASYNC
 * a thread of its own waits for it to end and closes the device. */
static void *Finish(void *argument)
{
	Header *h = argument;
	struct timespec wait = { 0, 10000000 };
	while (!(h->flags & Done)) nanosleep(&wait, NULL);
	waveOutClose((intptr_t)h->reserved);
	free(h);
	return NULL;
}

int PlaySound(const char *sound, intptr_t module, int flags)
{
	(void)module;
	uint32_t total, at = 12, size;
	const char *format = NULL;
	if (!sound || !(flags & 4) || memcmp(sound, "RIFF", 4) || memcmp(sound + 8, "WAVE", 4)) return 0;
	memcpy(&total, sound + 4, 4);
	for (; at + 8 <= total + 8; at += 8 + size + (size & 1)) {
		memcpy(&size, sound + at + 4, 4);
		if (!memcmp(sound + at, "fmt ", 4)) format = sound + at + 8;
		else if (!memcmp(sound + at, "data", 4) && format) break;
	}
	intptr_t device;
	if (!format || at + 8 > total + 8 || waveOutOpen(&device, -1, (const uint8_t *)format, 0, 0, 0)) return 0;
	Header *h = calloc(1, sizeof(Header));
	h->data = (char *)sound + at + 8;
	h->length = size;
	h->reserved = (uintptr_t)device;
	waveOutWrite(device, h, sizeof(Header));
	pthread_t thread;
	pthread_create(&thread, NULL, Finish, h);
	if (flags & 1) pthread_detach(thread); else pthread_join(thread, NULL);
	return 1;
}
