/* Stand-in for ole32's CoCreateInstance and for the COM server behind WMonitorXClass, whose mouse and
 * keyboard hooks are a device. Built into libole32.so, which Mono finds on LD_LIBRARY_PATH. The input
 * comes as lines appended to the file named by WMONITORX_INPUT (see README.md). */
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int HRESULT;
typedef struct { unsigned int a; unsigned short b, c; unsigned char d[8]; } GUID;
typedef HRESULT (*Method)();
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define REGDB_E_CLASSNOTREG ((HRESULT)0x80040154)
#define CONNECT_E_NOCONNECTION ((HRESULT)0x80040200)
#define CONNECT_E_ADVISELIMIT ((HRESULT)0x80040201)
#define OLE(a, b, c) { a, b, c, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } }
#define CONNECT(a) { a, 0xBAB4, 0x101A, { 0xB6, 0x9C, 0x00, 0xAA, 0x00, 0x34, 0x1D, 0x07 } }
static const GUID IID_IUnknown = OLE(0, 0, 0), IID_IDispatch = OLE(0x00020400, 0, 0);
static const GUID IID_IConnectionPointContainer = CONNECT(0xB196B284), IID_IConnectionPoint = CONNECT(0xB196B286);
static const GUID IID_IWMonitorX = { 0xCDBEF6D7, 0x0FFB, 0x4330, { 0xAA, 0x62, 0x14, 0xB0, 0xC1, 0x1D, 0xDA, 0x3E } };
static const GUID IID__IWMonitorXEvents = { 0xBB283CBF, 0xEB78, 0x4438, { 0xBC, 0x3A, 0x75, 0x63, 0xED, 0x7F, 0xED, 0xBF } };
static const GUID CLSID_WMonitorXClass = { 0xC7E06D1D, 0x4099, 0x43D4, { 0x8C, 0x22, 0x71, 0x8E, 0x39, 0x71, 0x37, 0x73 } };
#define SAME(x, y) (memcmp((x), &(y), sizeof(GUID)) == 0)
#define CALL(p, slot, ...) ((Method)(*(void ***)(p))[slot])((p), __VA_ARGS__)
/* Runs the expressions under the server's lock; its value is pthread_mutex_unlock's, 0. */
#define LOCKED(s, ...) (pthread_mutex_lock(&(s)->lock), __VA_ARGS__, pthread_mutex_unlock(&(s)->lock))
enum { MAX_SINKS = 16, MAX_HOTKEYS = 16 };

typedef struct Server Server;
typedef struct { void **vtbl; Server *server; } Interface;
struct Server {
	Interface monitor, container, point;
	int refs, dead, key, mouse, drag, idle, hotkeys, next_id, hotkey[MAX_HOTKEYS][3];
	void *sinks[MAX_SINKS];
	pthread_mutex_t lock;
	FILE *input;
	long offset;
	char line[256];
};

static HRESULT QueryInterface(Interface *self, const GUID *iid, void **out) {
	Server *s = self->server;
	*out = SAME(iid, IID_IUnknown) || SAME(iid, IID_IDispatch) || SAME(iid, IID_IWMonitorX) ? &s->monitor
		: SAME(iid, IID_IConnectionPointContainer) ? &s->container : SAME(iid, IID_IConnectionPoint) ? &s->point : NULL;
	if (!*out) return E_NOINTERFACE;
	__sync_add_and_fetch(&s->refs, 1);
	return 0;
}
static unsigned AddRef(Interface *self) { return __sync_add_and_fetch(&self->server->refs, 1); }
static unsigned Release(Interface *self) {
	int refs = __sync_sub_and_fetch(&self->server->refs, 1);
	if (refs == 0) self->server->dead = 1; /* the input thread frees the server */
	return refs;
}
static HRESULT NotImplemented(void) { return E_NOTIMPL; }

/* IWMonitorX */
static HRESULT Start(Interface *self, int key, int mouse, short allow_drag) {
	Server *s = self->server;
	return LOCKED(s, s->key = key, s->mouse = mouse, s->drag = allow_drag != 0);
}
static HRESULT Stop(Interface *self) {
	Server *s = self->server;
	return LOCKED(s, s->mouse = 0, s->idle = -1, s->hotkeys = 0);
}
static HRESULT Start2(Interface *self, int idle_time) {
	Server *s = self->server;
	return LOCKED(s, s->idle = idle_time);
}
static HRESULT Start3(Interface *self, int keyModifier, int key, int *pID) {
	Server *s = self->server;
	pthread_mutex_lock(&s->lock);
	int *hotkey = s->hotkeys < MAX_HOTKEYS ? s->hotkey[s->hotkeys++] : NULL;
	if (hotkey) hotkey[0] = keyModifier, hotkey[1] = key, hotkey[2] = *pID = ++s->next_id;
	pthread_mutex_unlock(&s->lock);
	return hotkey ? 0 : E_OUTOFMEMORY;
}

/* IConnectionPointContainer and IConnectionPoint */
static HRESULT FindConnectionPoint(Interface *self, const GUID *iid, void **out) {
	if (!SAME(iid, IID__IWMonitorXEvents)) return *out = NULL, CONNECT_E_NOCONNECTION;
	return QueryInterface(self, &IID_IConnectionPoint, out);
}
static HRESULT Advise(Interface *self, void *unknown, unsigned *cookie) {
	Server *s = self->server;
	void *sink;
	HRESULT hr = CALL(unknown, 0, &IID__IWMonitorXEvents, &sink);
	if (hr) return hr;
	int i = 0;
	pthread_mutex_lock(&s->lock);
	while (i < MAX_SINKS && s->sinks[i]) i++;
	if (i < MAX_SINKS) s->sinks[i] = sink, *cookie = i + 1;
	pthread_mutex_unlock(&s->lock);
	return i < MAX_SINKS ? 0 : (CALL(sink, 2, 0), CONNECT_E_ADVISELIMIT);
}
static HRESULT Unadvise(Interface *self, unsigned cookie) {
	Server *s = self->server;
	void *sink = NULL;
	pthread_mutex_lock(&s->lock);
	if (cookie >= 1 && cookie <= MAX_SINKS) sink = s->sinks[cookie - 1], s->sinks[cookie - 1] = NULL;
	pthread_mutex_unlock(&s->lock);
	return sink ? (CALL(sink, 2, 0), 0) : CONNECT_E_NOCONNECTION;
}

static void *MonitorMethods[] = { QueryInterface, AddRef, Release, NotImplemented, NotImplemented, NotImplemented, NotImplemented, Start, Stop, Start2, Start3 };
static void *ContainerMethods[] = { QueryInterface, AddRef, Release, NotImplemented, FindConnectionPoint };
static void *PointMethods[] = { QueryInterface, AddRef, Release, NotImplemented, NotImplemented, Advise, Unadvise, NotImplemented };

/* Raises the event at the sinks' slot 7 (WEvent) or 8 (WEventHotkey); called with the lock held. */
static void Raise(Server *s, int slot, int a, int b, int c, int d, int e) {
	for (int i = 0; i < MAX_SINKS; i++)
		if (s->sinks[i]) CALL(s->sinks[i], slot, a, b, c, d, e);
}

/* Applies the input line to what is started, on a thread of its own: Mono waits at exit for a thread
 * that has called into it, so the thread that follows the input never does. */
static void *Handle(void *arg) {
	Server *s = arg;
	const char *line = s->line;
	int a, b, h, x1, y1, x2, y2;
	pthread_mutex_lock(&s->lock);
	if (sscanf(line, "click %d %d %d %d %d %d %d", &a, &b, &h, &x1, &y1, &x2, &y2) == 7) {
		if (a == s->key && (b & s->mouse) && (s->drag || (x1 == x2 && y1 == y2))) Raise(s, 7, h, x1, y1, x2, y2);
	} else if (sscanf(line, "idle %d %d %d %d", &h, &x1, &y1, &a) == 4) {
		if (s->idle >= 0 && a >= s->idle) Raise(s, 7, h, x1, y1, x1, y1);
	} else if (sscanf(line, "hotkey %d %d %d %d %d", &a, &b, &h, &x1, &y1) == 5) {
		for (int i = 0; i < s->hotkeys; i++)
			if (s->hotkey[i][0] == a && s->hotkey[i][1] == b) Raise(s, 8, h, x1, y1, s->hotkey[i][2], 0);
	}
	pthread_mutex_unlock(&s->lock);
	return NULL;
}

/* Follows the input file (which must exist) from its end at creation, as tail -f does, until the server
 * is released. */
static void *Follow(void *arg) {
	Server *s = arg;
	pthread_t thread;
	while (!s->dead) {
		if (s->input && fseek(s->input, s->offset, SEEK_SET) == 0 && fgets(s->line, sizeof s->line, s->input) && strchr(s->line, '\n')) {
			s->offset = ftell(s->input);
			pthread_create(&thread, NULL, Handle, s);
			pthread_join(thread, NULL);
		} else {
			usleep(10000);
		}
	}
	if (s->input) fclose(s->input);
	free(s);
	return NULL;
}

HRESULT CoCreateInstance(const GUID *clsid, void *outer, unsigned context, const GUID *iid, void **out) {
	*out = NULL;
	if (!SAME(clsid, CLSID_WMonitorXClass)) return REGDB_E_CLASSNOTREG;
	Server *s = calloc(1, sizeof *s);
	s->monitor = (Interface){ MonitorMethods, s }, s->container = (Interface){ ContainerMethods, s }, s->point = (Interface){ PointMethods, s };
	s->idle = -1;
	HRESULT hr = QueryInterface(&s->monitor, iid, out);
	if (hr) return free(s), hr;
	pthread_mutex_init(&s->lock, NULL);
	const char *path = getenv("WMONITORX_INPUT");
	if (path && (s->input = fopen(path, "r")) && fseek(s->input, 0, SEEK_END) == 0) s->offset = ftell(s->input);
	pthread_t thread;
	pthread_create(&thread, NULL, Follow, s);
	pthread_detach(thread);
	return 0;
}
