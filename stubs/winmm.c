/* Stand-in for Windows' winmm.dll, built with gcc into libwinmm.so so that the AudioIO library
   runs under Mono. There is no sound or MIDI hardware behind it: two loopback cables, where MIDI
   output n delivers to MIDI input n and wave output n to wave input n. Only the functions that the
   library calls are here. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <time.h>

typedef uint32_t UINT;

#define NDEV 2
#define NQUEUE 16
enum { MIDI_OUT, MIDI_IN, WAVE_OUT, WAVE_IN };
enum { NOERROR= 0, BADDEVICEID= 2, ALLOCATED= 4, INVALHANDLE= 5, NOMEM= 7, NOTSUPPORTED= 8, BADERRNUM= 9 };
enum { WAVERR_BADFORMAT= 32, WAVERR_STILLPLAYING= 33, WAVERR_UNPREPARED= 34, MIDIERR_UNPREPARED= 64, MIDIERR_STILLPLAYING= 65 };
enum { HDR_DONE= 1, HDR_PREPARED= 2, MHDR_INQUEUE= 4, WHDR_INQUEUE= 16 };
enum { MIM_DATA= 0x3C3, MIM_LONGDATA= 0x3C4, CALLBACK_FUNCTION= 0x30000, CALLBACK_TYPEMASK= 0x70000 };

/* The fields that MIDIHDR and WAVEHDR share. */
typedef struct
{
	char *lpData;
	uint32_t dwBufferLength, dwBytesRecorded;
	uintptr_t dwUser;
	uint32_t dwFlags;
} HDR;

/* The head that MIDIOUTCAPSA and MIDIINCAPSA share. */
typedef struct
{
	uint16_t wMid, wPid;
	uint32_t vDriverVersion;
	char szPname[32];
} CAPS;

typedef struct
{
	uint16_t wFormatTag, nChannels;
	uint32_t nSamplesPerSec, nAvgBytesPerSec;
	uint16_t nBlockAlign, wBitsPerSample, cbSize;
} WAVEFORMATEX;

typedef void (*MidiInProc)(void *h, UINT msg, uintptr_t instance, uintptr_t param1, uintptr_t param2);

/* One end of a cable; an input keeps the buffers queued on it. */
typedef struct
{
	int open, started;
	void *h;
	uint32_t t0, inqueue;
	MidiInProc cb;
	uintptr_t instance;
	HDR *q[NQUEUE];
	int n;
} Port;

static Port ports[4][NDEV];

static uint32_t now(void)
{
	struct timespec ts;
	clock_gettime(CLOCK_MONOTONIC, &ts);
	return (uint32_t)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

UINT timeGetTime(void) { return now(); }
/* The monotonic clock here counts single milliseconds already. */
UINT timeBeginPeriod(UINT period) { return 0 == period ? 97 : NOERROR; }
UINT timeEndPeriod(UINT period) { return 0 == period ? 97 : NOERROR; }

/* A handle is 0x100 times (kind + 1) plus the device number: it fits 32 bits. */
static Port *port(void *h, int kind)
{
	uintptr_t v= (uintptr_t)h;
	if ((v >> 8) != (uintptr_t)kind + 1 || NDEV <= (v & 0xff)) return NULL;
	return ports[kind][v & 0xff].open ? &ports[kind][v & 0xff] : NULL;
}

static Port *peer(Port *p, int kind) { return &ports[kind + 1][p - ports[kind]]; }

static UINT open_port(void **ph, UINT dev, int kind, uint32_t inqueue)
{
	Port *p;
	if (NDEV <= dev) return BADDEVICEID;
	p= &ports[kind][dev];
	if (p->open) return ALLOCATED;
	memset(p, 0, sizeof *p);
	p->open= 1;
	p->inqueue= inqueue;
	*ph= p->h= (void *)(uintptr_t)((kind + 1) << 8 | dev);
	return NOERROR;
}

static UINT close_port(void *h, int kind, UINT stillplaying)
{
	Port *p= port(h, kind);
	if (NULL == p) return INVALHANDLE;
	if (0 < p->n) return stillplaying;
	p->open= p->started= 0;
	return NOERROR;
}

static UINT prepare(void *h, int kind, HDR *hdr, int on, UINT stillplaying)
{
	Port *p= port(h, kind);
	if (NULL == p) return INVALHANDLE;
	if (hdr->dwFlags & p->inqueue) return stillplaying;
	hdr->dwFlags= on ? hdr->dwFlags | HDR_PREPARED : hdr->dwFlags & ~HDR_PREPARED;
	return NOERROR;
}

/* Hands the oldest queued buffer back done, through the callback where there is one. */
static void give_back(Port *in)
{
	HDR *hdr= in->q[0];
	in->n--;
	memmove(in->q, in->q + 1, in->n * sizeof *in->q);
	hdr->dwFlags= (hdr->dwFlags & ~in->inqueue) | HDR_DONE;
	if (in->cb) in->cb(in->h, MIM_LONGDATA, in->instance, (uintptr_t)hdr, now() - in->t0);
}

/* Copies len bytes into the buffers queued on a started input, in order. A full buffer is handed
   back, and with whole (a SysEx message) the last one written too. */
static void fill(Port *in, const char *data, uint32_t len, int whole)
{
	while (0 < len && in->started && 0 < in->n)
	{
		HDR *hdr= in->q[0];
		uint32_t k= hdr->dwBufferLength - hdr->dwBytesRecorded;
		if (len < k) k= len;
		memcpy(hdr->lpData + hdr->dwBytesRecorded, data, k);
		hdr->dwBytesRecorded+= k;
		data+= k;
		len-= k;
		if (hdr->dwBytesRecorded == hdr->dwBufferLength || (whole && 0 == len)) give_back(in);
	}
}

static UINT write_out(void *h, int kind, HDR *hdr, UINT unprepared)
{
	Port *p= port(h, kind);
	if (NULL == p) return INVALHANDLE;
	if (!(hdr->dwFlags & HDR_PREPARED)) return unprepared;
	fill(peer(p, kind), hdr->lpData, hdr->dwBufferLength, MIDI_OUT == kind);
	hdr->dwFlags|= HDR_DONE;
	return NOERROR;
}

static UINT add_buffer(void *h, int kind, HDR *hdr, UINT unprepared, UINT stillplaying)
{
	Port *p= port(h, kind);
	if (NULL == p) return INVALHANDLE;
	if (!(hdr->dwFlags & HDR_PREPARED)) return unprepared;
	if (hdr->dwFlags & p->inqueue) return stillplaying;
	if (NQUEUE == p->n) return NOMEM;
	hdr->dwBytesRecorded= 0;
	hdr->dwFlags= (hdr->dwFlags & ~HDR_DONE) | p->inqueue;
	p->q[p->n++]= hdr;
	return NOERROR;
}

static UINT start(void *h, int kind, int on)
{
	Port *p= port(h, kind);
	if (NULL == p) return INVALHANDLE;
	if (on && !p->started) p->t0= now();
	p->started= on;
	return NOERROR;
}

/* Stops the input and hands every queued buffer back, with what it holds so far. */
static UINT reset_in(void *h, int kind)
{
	Port *p= port(h, kind);
	if (NULL == p) return INVALHANDLE;
	p->started= 0;
	while (0 < p->n) give_back(p);
	return NOERROR;
}

static UINT caps(UINT dev, void *pcaps, UINT cb)
{
	CAPS c;
	if (NDEV <= dev) return BADDEVICEID;
	memset(&c, 0, sizeof c);
	snprintf(c.szPname, sizeof c.szPname, "Loopback cable %u", dev);
	memset(pcaps, 0, cb);
	memcpy(pcaps, &c, cb < sizeof c ? cb : sizeof c);
	return NOERROR;
}

static UINT error_text(UINT err, char *text, UINT cch)
{
	const char *s;
	switch (err)
	{
	case NOERROR: s= "No error."; break;
	case BADDEVICEID: s= "There is no device with that number."; break;
	case ALLOCATED: s= "The device is already open."; break;
	case INVALHANDLE: s= "The handle is not an open device."; break;
	case NOMEM: s= "Too many buffers are queued."; break;
	case NOTSUPPORTED: s= "The device does not support that function."; break;
	case MIDIERR_UNPREPARED: s= "The header has not been prepared."; break;
	case MIDIERR_STILLPLAYING: s= "Buffers are still queued on the device."; break;
	default: return BADERRNUM;
	}
	if (0 < cch) snprintf(text, cch, "%s", s);
	return NOERROR;
}

/* MIDI out */
UINT midiOutGetNumDevs(void) { return NDEV; }
UINT midiOutGetDevCapsA(uintptr_t dev, void *pcaps, UINT cb) { return caps((UINT)dev, pcaps, cb); }
UINT midiOutGetErrorTextA(UINT err, char *text, UINT cch) { return error_text(err, text, cch); }
UINT midiOutOpen(void **ph, UINT dev, uintptr_t cb, uintptr_t instance, uint32_t flags) { return open_port(ph, dev, MIDI_OUT, 0); }
UINT midiOutClose(void *h) { return close_port(h, MIDI_OUT, MIDIERR_STILLPLAYING); }
UINT midiOutPrepareHeader(void *h, HDR *hdr, UINT cb) { return prepare(h, MIDI_OUT, hdr, 1, MIDIERR_STILLPLAYING); }
UINT midiOutUnprepareHeader(void *h, HDR *hdr, UINT cb) { return prepare(h, MIDI_OUT, hdr, 0, MIDIERR_STILLPLAYING); }
UINT midiOutLongMsg(void *h, HDR *hdr, UINT cb) { return write_out(h, MIDI_OUT, hdr, MIDIERR_UNPREPARED); }
UINT midiOutSetVolume(void *h, uint32_t volume) { return NULL == port(h, MIDI_OUT) ? INVALHANDLE : NOTSUPPORTED; }

UINT midiOutShortMsg(void *h, uint32_t msg)
{
	Port *p= port(h, MIDI_OUT), *in;
	if (NULL == p) return INVALHANDLE;
	in= peer(p, MIDI_OUT);
	if (in->started && in->cb) in->cb(in->h, MIM_DATA, in->instance, msg, now() - in->t0);
	return NOERROR;
}

/* All Notes Off on the 16 channels. */
UINT midiOutReset(void *h)
{
	uint32_t ch;
	if (NULL == port(h, MIDI_OUT)) return INVALHANDLE;
	for (ch= 0; ch < 16; ch++) midiOutShortMsg(h, 0xB0 | ch | 123 << 8);
	return NOERROR;
}

/* MIDI in */
UINT midiInGetNumDevs(void) { return NDEV; }
UINT midiInGetDevCapsA(uintptr_t dev, void *pcaps, UINT cb) { return caps((UINT)dev, pcaps, cb); }
UINT midiInGetErrorTextA(UINT err, char *text, UINT cch) { return error_text(err, text, cch); }
UINT midiInClose(void *h) { return close_port(h, MIDI_IN, MIDIERR_STILLPLAYING); }
UINT midiInPrepareHeader(void *h, HDR *hdr, UINT cb) { return prepare(h, MIDI_IN, hdr, 1, MIDIERR_STILLPLAYING); }
UINT midiInUnprepareHeader(void *h, HDR *hdr, UINT cb) { return prepare(h, MIDI_IN, hdr, 0, MIDIERR_STILLPLAYING); }
UINT midiInAddBuffer(void *h, HDR *hdr, UINT cb) { return add_buffer(h, MIDI_IN, hdr, MIDIERR_UNPREPARED, MIDIERR_STILLPLAYING); }
UINT midiInStart(void *h) { return start(h, MIDI_IN, 1); }
UINT midiInStop(void *h) { return start(h, MIDI_IN, 0); }
UINT midiInReset(void *h) { return reset_in(h, MIDI_IN); }

UINT midiInOpen(void **ph, UINT dev, uintptr_t cb, uintptr_t instance, uint32_t flags)
{
	UINT err= open_port(ph, dev, MIDI_IN, MHDR_INQUEUE);
	if (NOERROR == err && CALLBACK_FUNCTION == (flags & CALLBACK_TYPEMASK))
	{
		ports[MIDI_IN][dev].cb= (MidiInProc)cb;
		ports[MIDI_IN][dev].instance= instance;
	}
	return err;
}

/* wave out: what is written plays at once into the input of the same number */
UINT waveOutClose(void *h) { return close_port(h, WAVE_OUT, WAVERR_STILLPLAYING); }
UINT waveOutPrepareHeader(void *h, HDR *hdr, UINT cb) { return prepare(h, WAVE_OUT, hdr, 1, WAVERR_STILLPLAYING); }
UINT waveOutUnprepareHeader(void *h, HDR *hdr, UINT cb) { return prepare(h, WAVE_OUT, hdr, 0, WAVERR_STILLPLAYING); }
UINT waveOutWrite(void *h, HDR *hdr, UINT cb) { return write_out(h, WAVE_OUT, hdr, WAVERR_UNPREPARED); }
UINT waveOutReset(void *h) { return NULL == port(h, WAVE_OUT) ? INVALHANDLE : NOERROR; }

static int pcm(const WAVEFORMATEX *f)
{
	return 1 == f->wFormatTag && 0 < f->nChannels && 0 < f->nSamplesPerSec && f->nBlockAlign == f->nChannels * f->wBitsPerSample / 8;
}

UINT waveOutOpen(void **ph, UINT dev, const WAVEFORMATEX *f, uintptr_t cb, uintptr_t instance, uint32_t flags)
{
	return NDEV <= dev || pcm(f) ? open_port(ph, dev, WAVE_OUT, 0) : WAVERR_BADFORMAT;
}

/* wave in */
UINT waveInClose(void *h) { return close_port(h, WAVE_IN, WAVERR_STILLPLAYING); }
UINT waveInPrepareHeader(void *h, HDR *hdr, UINT cb) { return prepare(h, WAVE_IN, hdr, 1, WAVERR_STILLPLAYING); }
UINT waveInUnprepareHeader(void *h, HDR *hdr, UINT cb) { return prepare(h, WAVE_IN, hdr, 0, WAVERR_STILLPLAYING); }
UINT waveInAddBuffer(void *h, HDR *hdr, UINT cb) { return add_buffer(h, WAVE_IN, hdr, WAVERR_UNPREPARED, WAVERR_STILLPLAYING); }
UINT waveInStart(void *h) { return start(h, WAVE_IN, 1); }
UINT waveInReset(void *h) { return reset_in(h, WAVE_IN); }

UINT waveInOpen(void **ph, UINT dev, const WAVEFORMATEX *f, uintptr_t cb, uintptr_t instance, uint32_t flags)
{
	return NDEV <= dev || pcm(f) ? open_port(ph, dev, WAVE_IN, WHDR_INQUEUE) : WAVERR_BADFORMAT;
}

/* Stopping hands back the buffer being filled, if anything is in it. */
UINT waveInStop(void *h)
{
	Port *p= port(h, WAVE_IN);
	if (NULL == p) return INVALHANDLE;
	p->started= 0;
	if (0 < p->n && 0 < p->q[0]->dwBytesRecorded) give_back(p);
	return NOERROR;
}
