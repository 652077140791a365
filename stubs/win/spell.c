/*
 * Stand-in for the spell checking of Windows (ole32 CoCreateInstance of the SpellCheckerFactory):
 * small COM objects whose checkers are Hunspell with the system's dictionaries
 * (/usr/share/hunspell/ll_CC.aff and .dic, so "pt-BR" is pt_BR). Check splits the text into words
 * and reports each one that Hunspell does not know as a spelling error.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <iconv.h>
#include <hunspell/hunspell.h>

typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } Guid;
typedef struct Object { void **table; const Guid *iid; int references; void (*destroy)(struct Object *); } Object;

static const Guid Unknown = { 0, 0, 0, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const Guid FactoryIid = { 0x8E018A9D, 0x2415, 0x4677, { 0xBF, 0x08, 0x79, 0x4E, 0xA6, 0x1F, 0x94, 0xBB } };
static const Guid CheckerIid = { 0xB6FD0B71, 0xE2BC, 0x4653, { 0x8D, 0x05, 0xF1, 0x97, 0xE4, 0x12, 0x77, 0x0B } };
static const Guid EnumIid = { 0x803E3BD4, 0x2828, 0x4410, { 0x82, 0x90, 0x41, 0x8D, 0x1D, 0x73, 0xC7, 0x62 } };
static const Guid ErrorIid = { 0xB7C82D61, 0xFBE8, 0x4B47, { 0x9B, 0x27, 0x6C, 0x0D, 0x2E, 0x0D, 0xE0, 0xA3 } };

enum { S_OK = 0, S_FALSE = 1 };
#define E_NOINTERFACE ((int)0x80004002)
#define E_NOTIMPL ((int)0x80004001)
#define E_INVALIDARG ((int)0x80070057)

static int QueryInterface(Object *o, const Guid *iid, void **out)
{
	if (memcmp(iid, &Unknown, sizeof(Guid)) && memcmp(iid, o->iid, sizeof(Guid))) { *out = NULL; return E_NOINTERFACE; }
	o->references++;
	*out = o;
	return S_OK;
}
static unsigned AddRef(Object *o) { return ++o->references; }
static unsigned Release(Object *o)
{
	int left = --o->references;
	if (left == 0) { if (o->destroy) o->destroy(o); free(o); }
	return left;
}
static int NotImplemented(void) { return E_NOTIMPL; }

static Object *New(size_t size, void **table, const Guid *iid)
{
	Object *o = calloc(1, size);
	o->table = table; o->iid = iid; o->references = 1;
	return o;
}

/* ISpellingError: where a misspelt word starts and how long it is. */
typedef struct { Object base; uint32_t start, length; } Error;
static int ErrorStart(Error *e, uint32_t *value) { *value = e->start; return S_OK; }
static int ErrorLength(Error *e, uint32_t *value) { *value = e->length; return S_OK; }
static int ErrorAction(Error *e, int *value) { (void)e; *value = 3; return S_OK; }	/* CORRECTIVE_ACTION_REPLACE */
static void *errorTable[] = { QueryInterface, AddRef, Release, ErrorStart, ErrorLength, ErrorAction, NotImplemented };

/* IEnumSpellingError over the errors found by one Check. */
typedef struct { Object base; uint32_t count, next, (*found)[2]; } Errors;
static void FreeErrors(Object *o) { free(((Errors *)o)->found); }
static int NextError(Errors *e, Object **error)
{
	if (e->next >= e->count) { *error = NULL; return S_FALSE; }
	Error *one = (Error *)New(sizeof(Error), errorTable, &ErrorIid);
	one->start = e->found[e->next][0];
	one->length = e->found[e->next][1];
	e->next++;
	*error = &one->base;
	return S_OK;
}
static void *errorsTable[] = { QueryInterface, AddRef, Release, NextError };

/* ISpellChecker for one language. */
typedef struct { Object base; Hunhandle *hunspell; iconv_t encode; } Checker;
static void FreeChecker(Object *o) { Checker *c = (Checker *)o; Hunspell_destroy(c->hunspell); iconv_close(c->encode); }

static int Known(Checker *c, const uint16_t *word, uint32_t length)
{
	char utf8[256], spelt[256];
	size_t n = 0;
	for (uint32_t i = 0; i < length && n + 4 < sizeof utf8; i++) {
		uint16_t u = word[i];
		if (u < 0x80) utf8[n++] = (char)u;
		else if (u < 0x800) { utf8[n++] = (char)(0xC0 | (u >> 6)); utf8[n++] = (char)(0x80 | (u & 0x3F)); }
		else { utf8[n++] = (char)(0xE0 | (u >> 12)); utf8[n++] = (char)(0x80 | ((u >> 6) & 0x3F)); utf8[n++] = (char)(0x80 | (u & 0x3F)); }
	}
	char *in = utf8, *out = spelt;
	size_t left = n, room = sizeof spelt - 1;
	iconv(c->encode, NULL, NULL, NULL, NULL);
	if (iconv(c->encode, &in, &left, &out, &room) == (size_t)-1) return 0;
	*out = 0;
	return Hunspell_spell(c->hunspell, spelt);
}

static int IsWordCharacter(uint16_t u) { return u >= 0x80 || (u >= 'a' && u <= 'z') || (u >= 'A' && u <= 'Z') || u == '\''; }

static int Check(Checker *c, const uint16_t *text, Object **result)
{
	if (!text) return E_INVALIDARG;
	Errors *e = (Errors *)New(sizeof(Errors), errorsTable, &EnumIid);
	e->base.destroy = FreeErrors;
	uint32_t length = 0;
	while (text[length]) length++;
	e->found = calloc(length + 1, sizeof *e->found);
	for (uint32_t i = 0; i < length;) {
		if (!IsWordCharacter(text[i])) { i++; continue; }
		uint32_t start = i;
		while (i < length && IsWordCharacter(text[i])) i++;
		if (!Known(c, text + start, i - start)) { e->found[e->count][0] = start; e->found[e->count][1] = i - start; e->count++; }
	}
	*result = &e->base;
	return S_OK;
}
static void *checkerTable[] = { QueryInterface, AddRef, Release, NotImplemented, Check, NotImplemented, NotImplemented, NotImplemented, NotImplemented };

/* ISpellCheckerFactory: a language is supported when its Hunspell dictionary is installed. */
static void Paths(const uint16_t *language, char *aff, char *dic)
{
	char name[16] = "";
	for (int i = 0; language[i] && i < 15; i++) { name[i] = language[i] == '-' ? '_' : (char)language[i]; name[i + 1] = 0; }
	sprintf(aff, "/usr/share/hunspell/%s.aff", name);
	sprintf(dic, "/usr/share/hunspell/%s.dic", name);
}
static int Exists(const char *path) { FILE *f = fopen(path, "r"); if (f) fclose(f); return f != NULL; }

static int IsSupported(Object *factory, const uint16_t *language, int *supported)
{
	(void)factory;
	char aff[64], dic[64];
	Paths(language, aff, dic);
	*supported = Exists(aff) && Exists(dic);
	return S_OK;
}

static int CreateSpellChecker(Object *factory, const uint16_t *language, Object **checker)
{
	int supported;
	char aff[64], dic[64];
	IsSupported(factory, language, &supported);
	if (!supported) { *checker = NULL; return E_INVALIDARG; }
	Paths(language, aff, dic);
	Checker *c = (Checker *)New(sizeof(Checker), checkerTable, &CheckerIid);
	c->base.destroy = FreeChecker;
	c->hunspell = Hunspell_create(aff, dic);
	c->encode = iconv_open(Hunspell_get_dic_encoding(c->hunspell), "UTF-8");
	*checker = &c->base;
	return S_OK;
}
static void *factoryTable[] = { QueryInterface, AddRef, Release, NotImplemented, IsSupported, CreateSpellChecker };

int CoCreateInstance(const Guid *type, void *outer, int context, const Guid *iid, void **out)
{
	static const Guid factoryType = { 0x7AB36653, 0x1796, 0x484B, { 0xBD, 0xFA, 0xE7, 0x4F, 0x1D, 0xB7, 0xC1, 0xDC } };
	(void)outer; (void)context;
	*out = NULL;
	if (memcmp(type, &factoryType, sizeof(Guid))) return (int)0x80040154;	/* REGDB_E_CLASSNOTREG */
	Object *factory = New(sizeof(Object), factoryTable, &FactoryIid);
	int result = QueryInterface(factory, iid, out);
	Release(factory);
	return result;
}
