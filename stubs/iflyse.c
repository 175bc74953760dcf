/* Stand-in for the native speech-evaluation engine that IFlySE loads as iFlySEDll.dll, a whole
 * engine that can't be had here. Written from the calls IFlySE and EvalHelper make; it scores the
 * paper it is given against the loudness of the audio (16 kHz, 16-bit mono) by plain rules:
 *  - sentences end at . ! ? or a line break, words are split at white space;
 *  - the audio is cut into 100 ms chunks, and a chunk is voiced when its mean loudness reaches
 *    SILENCE_LEVEL;
 *  - the voiced chunks are shared evenly among the words in order; a word scores its mean loudness
 *    against the reference level (0..100) and counts as read from READ_SCORE on;
 *  - a sentence or the passage scores the mean of its words, its accuracy is the mean of its read
 *    words, its fluency the share of voiced chunks between its first and last voiced chunk, its
 *    read_part_score the share of its words read and its error_detect the number of words not read;
 *  - a saved user model holds the reader's loudness, and a bound model becomes the reference level.
 * As audio arrives, each voiced run that ends reports the next word as read (event 7); with
 * vad_enable=1, a silent chunk after the last word reports the end of speech (event 6). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/mman.h>

#ifndef MAP_32BIT
#define MAP_32BIT 0
#endif

#define ISE_SUCCESS 0
#define ISE_NO_MORE_DATA 19
#define ISE_ERR_NOT_INIT 10101
#define ISE_ERR_NO_INSTANCE 10102
#define ISE_ERR_INVALID_PARAM 10103
#define ISE_ERR_INVALID_PAPER 10104
#define ISE_ERR_NOT_BEGUN 10105
#define ISE_ERR_NO_DATA 10106
#define ISE_ERR_NOT_FINISHED 10107
#define ISE_ERR_BUFFER_SMALL 10108
#define ISE_ERR_MODEL 10109
#define ISE_ERR_INVALID_KEY 10110

#define CHUNK_BYTES 3200
#define SILENCE_LEVEL 500.0f
#define DEFAULT_REFERENCE 5000.0f
#define READ_SCORE 30.0f
#define MAX_MODELS 16

typedef int (*ISECALLBACK)(void *hInst, int eventId, int wParam, int lParam, void *userData);

typedef struct {
    int unit_type, unit_index, unit_read_status, unit_errcheck_status, unit_score;
    int unit_accuracy, unit_fluency, unit_score_confidence, time_beg, time_end;
} ISE_UNIT_INFO;

typedef struct { int off, len, sentence, chunk_beg, chunk_end, read; float score; } word_t;
typedef struct { int off, len, first, count; } sentence_t;

static int initialized;
static ISE_UNIT_INFO *unit; /* below 2 GiB: the callback carries it in a 32-bit parameter */
static float models[MAX_MODELS]; /* loudness of each loaded model, 0 when the slot is free */

static struct {
    int active, state; /* state: 0 no input, 1 input begun, 2 input finished */
    char category[64], result_type[64], vad_enable[8];
    ISECALLBACK callback;
    char *paper;
    word_t *words;
    sentence_t *sentences;
    int nwords, nsentences;
    float *chunks; /* mean loudness of each 100 ms chunk */
    int nchunks, chunk_cap;
    unsigned char carry[CHUNK_BYTES];
    int carry_len, run_beg, heard, vad_sent;
    float reference, run_sum;
} se;

static void put(char *dst, int cap, const char *src, int len)
{
    if (!dst || cap <= 0) return;
    if (len >= cap) len = cap - 1;
    memcpy(dst, src, len);
    dst[len] = 0;
}

/* Drops the paper and the audio of the last input. */
static void clear_input(void)
{
    free(se.paper);
    free(se.words);
    free(se.sentences);
    free(se.chunks);
    se.paper = NULL; se.words = NULL; se.sentences = NULL; se.chunks = NULL;
    se.nwords = se.nsentences = se.nchunks = se.chunk_cap = 0;
    se.carry_len = se.heard = se.vad_sent = 0;
    se.run_beg = -1;
}

static void reset_instance(void)
{
    clear_input();
    memset(&se, 0, sizeof se);
    strcpy(se.result_type, "score");
    strcpy(se.vad_enable, "0");
    se.reference = DEFAULT_REFERENCE;
}

int IseInitialize(void)
{
    if (!unit) {
        unit = mmap((void *)0x10000000, sizeof(ISE_UNIT_INFO), PROT_READ | PROT_WRITE,
                    MAP_PRIVATE | MAP_ANONYMOUS | MAP_32BIT, -1, 0);
        if (unit == MAP_FAILED) { unit = NULL; return ISE_ERR_NOT_INIT; }
    }
    initialized = 1;
    return ISE_SUCCESS;
}

int IseDecryptResource(const char *key)
{
    return key && strlen(key) == 16 ? ISE_SUCCESS : ISE_ERR_INVALID_KEY;
}

int IseCreateInstance(void)
{
    if (!initialized) return ISE_ERR_NOT_INIT;
    reset_instance();
    se.active = 1;
    return ISE_SUCCESS;
}

int IseDestroyInstance(void)
{
    if (!se.active) return ISE_ERR_NO_INSTANCE;
    reset_instance();
    return ISE_SUCCESS;
}

int IseSetParam(const char *name, const char *value)
{
    char *slot;
    size_t cap;
    if (!se.active) return ISE_ERR_NO_INSTANCE;
    if (!name || !value) return ISE_ERR_INVALID_PARAM;
    if (!strcmp(name, "category")) { slot = se.category; cap = sizeof se.category; }
    else if (!strcmp(name, "result_type")) { slot = se.result_type; cap = sizeof se.result_type; }
    else if (!strcmp(name, "vad_enable")) { slot = se.vad_enable; cap = sizeof se.vad_enable; }
    else return ISE_ERR_INVALID_PARAM;
    if (strlen(value) >= cap) return ISE_ERR_INVALID_PARAM;
    strcpy(slot, value);
    return ISE_SUCCESS;
}

static void notify(int eventId, int wParam)
{
    if (se.callback) se.callback(&se, eventId, wParam, 0, NULL);
}

/* Sentences end at . ! ? or a line break; words are split at white space. */
static void parse_paper(int len)
{
    int word_beg = -1;
    se.words = malloc(sizeof(word_t) * (len / 2 + 1));
    se.sentences = malloc(sizeof(sentence_t) * (len / 2 + 1));
    for (int i = 0; i <= len; i++) {
        char c = i < len ? se.paper[i] : '\n';
        int ends_sentence = c == '.' || c == '!' || c == '?' || c == '\n' || c == '\r';
        int ends_word = ends_sentence || c == ' ' || c == '\t' || c == '\0';
        if (ends_word && word_beg >= 0) {
            word_t *w = &se.words[se.nwords];
            memset(w, 0, sizeof *w);
            w->off = word_beg;
            w->len = i - word_beg;
            if (se.nsentences == 0 || se.sentences[se.nsentences - 1].len >= 0) {
                sentence_t *s = &se.sentences[se.nsentences++];
                s->off = word_beg;
                s->len = -1; /* open */
                s->first = se.nwords;
                s->count = 0;
            }
            w->sentence = se.nsentences - 1;
            se.sentences[se.nsentences - 1].count++;
            se.nwords++;
            word_beg = -1;
        }
        if (ends_sentence && se.nsentences > 0 && se.sentences[se.nsentences - 1].len < 0) {
            sentence_t *s = &se.sentences[se.nsentences - 1];
            s->len = i - s->off + (c == '.' || c == '!' || c == '?');
        }
        if (!ends_word && word_beg < 0) word_beg = i;
    }
}

int IseInputBegin(const void *paper, int paperLen, ISECALLBACK callback)
{
    if (!se.active) return ISE_ERR_NO_INSTANCE;
    if (!paper || paperLen <= 0) return ISE_ERR_INVALID_PAPER;
    clear_input();
    se.paper = malloc(paperLen + 1);
    memcpy(se.paper, paper, paperLen);
    se.paper[paperLen] = 0;
    parse_paper(paperLen);
    if (se.nwords == 0) return ISE_ERR_INVALID_PAPER;
    se.callback = callback;
    se.state = 1;
    notify(2, 1);
    return ISE_SUCCESS;
}

/* Adds one chunk; a voiced run that ends reports the next word as read. */
static void add_chunk(const unsigned char *data, int bytes)
{
    int samples = bytes / 2;
    float sum = 0;
    for (int i = 0; i < samples; i++) {
        int16_t v = (int16_t)(data[2 * i] | (data[2 * i + 1] << 8));
        sum += v < 0 ? -(float)v : (float)v;
    }
    float level = samples ? sum / samples : 0;
    if (se.nchunks == se.chunk_cap) {
        se.chunk_cap = se.chunk_cap ? se.chunk_cap * 2 : 64;
        se.chunks = realloc(se.chunks, sizeof(float) * se.chunk_cap);
    }
    int index = se.nchunks++;
    se.chunks[index] = level;
    if (level >= SILENCE_LEVEL) {
        if (se.run_beg < 0) { se.run_beg = index; se.run_sum = 0; }
        se.run_sum += level;
        return;
    }
    if (se.run_beg >= 0 && se.heard < se.nwords) {
        float score = 100 * se.run_sum / (index - se.run_beg) / se.reference;
        if (score > 100) score = 100;
        memset(unit, 0, sizeof *unit);
        unit->unit_type = 3; /* word */
        unit->unit_index = se.heard++;
        unit->unit_read_status = 2; /* has read */
        unit->unit_errcheck_status = score < READ_SCORE;
        unit->unit_score = unit->unit_accuracy = (int)score;
        unit->unit_fluency = 100;
        unit->unit_score_confidence = 100;
        unit->time_beg = se.run_beg * 100;
        unit->time_end = index * 100;
        notify(7, (int)(intptr_t)unit);
    }
    se.run_beg = -1;
    if (se.heard == se.nwords && se.vad_enable[0] == '1' && !se.vad_sent) {
        se.vad_sent = 1;
        notify(6, 2);
    }
}

int IseInputAppend(const void *data, int len)
{
    const unsigned char *bytes = data;
    if (se.state != 1) return ISE_ERR_NOT_BEGUN;
    if (!data || len < 0) return ISE_ERR_NO_DATA;
    while (len > 0) {
        int take = CHUNK_BYTES - se.carry_len;
        if (take > len) take = len;
        memcpy(se.carry + se.carry_len, bytes, take);
        se.carry_len += take;
        bytes += take;
        len -= take;
        if (se.carry_len == CHUNK_BYTES) {
            se.carry_len = 0; /* first: a callback may append again */
            add_chunk(se.carry, CHUNK_BYTES);
        }
    }
    return ISE_SUCCESS;
}

/* Shares the voiced chunks evenly among the words in order and scores each word. */
static void score_words(void)
{
    int voiced = 0, *index = malloc(sizeof(int) * (se.nchunks + 1));
    for (int c = 0; c < se.nchunks; c++)
        if (se.chunks[c] >= SILENCE_LEVEL) index[voiced++] = c;
    int last_end = 0;
    for (int k = 0; k < se.nwords; k++) {
        word_t *w = &se.words[k];
        int a = (int)((long)k * voiced / se.nwords), b = (int)((long)(k + 1) * voiced / se.nwords);
        float sum = 0;
        for (int i = a; i < b; i++) sum += se.chunks[index[i]];
        w->chunk_beg = b > a ? index[a] : last_end;
        w->chunk_end = b > a ? index[b - 1] + 1 : last_end;
        last_end = w->chunk_end;
        w->score = b > a ? 100 * sum / (b - a) / se.reference : 0;
        if (w->score > 100) w->score = 100;
        w->read = w->score >= READ_SCORE;
    }
    free(index);
}

int IseInputFinish(void)
{
    if (se.state != 1) return ISE_ERR_NOT_BEGUN;
    if (se.carry_len >= 2) add_chunk(se.carry, se.carry_len);
    se.carry_len = 0;
    if (se.nchunks == 0) return ISE_ERR_NO_DATA;
    score_words();
    se.state = 2;
    notify(2, 5);
    return ISE_SUCCESS;
}

int IseCancel(void)
{
    if (!se.active) return ISE_ERR_NO_INSTANCE;
    se.state = 0;
    return ISE_SUCCESS;
}

int IseFinalProcess(void)
{
    return se.state == 2 ? ISE_SUCCESS : ISE_ERR_NOT_FINISHED;
}

/* One result_type over the words first..first+count-1 (a word, a sentence or the passage). */
static float metric(const char *type, int first, int count, int *confidence, int *beg, int *end)
{
    float sum = 0, read_sum = 0;
    int read = 0, span_beg = -1, span_end = 0, silent = 0;
    for (int k = first; k < first + count; k++) {
        word_t *w = &se.words[k];
        sum += w->score;
        if (w->read) { read++; read_sum += w->score; }
        if (w->chunk_end > w->chunk_beg) {
            if (span_beg < 0) span_beg = w->chunk_beg;
            span_end = w->chunk_end;
        }
    }
    for (int c = span_beg; c >= 0 && c < span_end; c++)
        if (se.chunks[c] < SILENCE_LEVEL) silent++;
    *confidence = 100 * read / count;
    *beg = (span_beg < 0 ? 0 : span_beg) * 100;
    *end = span_end * 100;
    if (!strcmp(type, "fluency_score"))
        return span_beg < 0 ? 0 : 100.0f * (span_end - span_beg - silent) / (span_end - span_beg);
    if (!strcmp(type, "accuracy_score")) return read ? read_sum / read : 0;
    if (!strcmp(type, "read_part_score")) return 100.0f * read / count;
    if (!strcmp(type, "error_detect")) return (float)(count - read);
    return sum / count;
}

int IseGetResult(int item, int syll, char *name, int nameCap, int *confidence, float *score,
                 int *beginPos, int *endPos)
{
    int first = 0, count = se.nwords;
    const char *text = "";
    int len = 0;
    if (se.state != 2) return ISE_ERR_NOT_FINISHED;
    if (item >= se.nsentences) return ISE_NO_MORE_DATA;
    if (item >= 0) {
        sentence_t *s = &se.sentences[item];
        if (syll >= s->count) return ISE_NO_MORE_DATA;
        first = syll >= 0 ? s->first + syll : s->first;
        count = syll >= 0 ? 1 : s->count;
        text = se.paper + (syll >= 0 ? se.words[first].off : s->off);
        len = syll >= 0 ? se.words[first].len : s->len;
    } else if (syll != -1) {
        return ISE_ERR_INVALID_PARAM;
    }
    if (strcmp(se.result_type, "score") && strcmp(se.result_type, "fluency_score") &&
        strcmp(se.result_type, "accuracy_score") && strcmp(se.result_type, "read_part_score") &&
        strcmp(se.result_type, "error_detect"))
        return ISE_ERR_INVALID_PARAM;
    put(name, nameCap, text, len);
    *score = metric(se.result_type, first, count, confidence, beginPos, endPos);
    return ISE_SUCCESS;
}

/* The plain-text dump: the parameters, then a line per sentence and word with its score. */
static int serialize(char *buf, int cap)
{
    int n = 0, c, b, e;
#define OUT(...) n += snprintf(buf ? buf + n : NULL, buf ? (size_t)(cap - n) : 0, __VA_ARGS__)
    OUT("category=%s\nresult_type=%s\nvad_enable=%s\n", se.category, se.result_type, se.vad_enable);
    OUT("passage score=%.1f\n", metric("score", 0, se.nwords, &c, &b, &e));
    for (int i = 0; i < se.nsentences; i++) {
        sentence_t *s = &se.sentences[i];
        OUT("sentence %d score=%.1f text=%.*s\n", i, metric("score", s->first, s->count, &c, &b, &e),
            s->len, se.paper + s->off);
        for (int j = 0; j < s->count; j++) {
            word_t *w = &se.words[s->first + j];
            OUT("  word %d score=%.1f text=%.*s\n", j, w->score, w->len, se.paper + w->off);
        }
    }
#undef OUT
    return n;
}

int IseGetSerializeSize(int *size)
{
    if (se.state != 2) return ISE_ERR_NOT_FINISHED;
    *size = serialize(NULL, 0);
    return ISE_SUCCESS;
}

int IseSerializeInstance(void *buf, int size)
{
    if (se.state != 2) return ISE_ERR_NOT_FINISHED;
    int needed = serialize(NULL, 0);
    if (!buf || size < needed) return ISE_ERR_BUFFER_SMALL;
    char *text = malloc(needed + 1);
    serialize(text, needed + 1);
    memcpy(buf, text, needed);
    free(text);
    return ISE_SUCCESS;
}

/* The reader's loudness: the mean level of the voiced chunks heard. */
int IseSaveUserModel(const char *file, const char *modelName)
{
    float sum = 0;
    int voiced = 0;
    if (se.state != 2) return ISE_ERR_NOT_FINISHED;
    for (int c = 0; c < se.nchunks; c++)
        if (se.chunks[c] >= SILENCE_LEVEL) { sum += se.chunks[c]; voiced++; }
    if (!voiced) return ISE_ERR_NO_DATA;
    FILE *f = file ? fopen(file, "w") : NULL;
    if (!f) return ISE_ERR_MODEL;
    fprintf(f, "%s\n%f\n", modelName ? modelName : "", sum / voiced);
    fclose(f);
    return ISE_SUCCESS;
}

int IseLoadUserModel(const char *file, int *handle, char *lastErr, int lastErrCap)
{
    char modelName[256];
    float loudness = 0;
    FILE *f = file ? fopen(file, "r") : NULL;
    int ok = f && fscanf(f, "%255s %f", modelName, &loudness) == 2 && loudness > 0;
    if (f) fclose(f);
    for (int slot = 0; ok && slot < MAX_MODELS; slot++) {
        if (models[slot] == 0) {
            models[slot] = loudness;
            *handle = slot + 1;
            put(lastErr, lastErrCap, "", 0);
            return ISE_SUCCESS;
        }
    }
    const char *message = ok ? "too many models" : "can't read model";
    put(lastErr, lastErrCap, message, (int)strlen(message));
    return ISE_ERR_MODEL;
}

int IseBindUserModel(int handle)
{
    if (!se.active) return ISE_ERR_NO_INSTANCE;
    if (handle < 1 || handle > MAX_MODELS || models[handle - 1] == 0) return ISE_ERR_MODEL;
    se.reference = models[handle - 1];
    return ISE_SUCCESS;
}

int IseUnloadUserModel(int handle)
{
    if (handle < 1 || handle > MAX_MODELS || models[handle - 1] == 0) return ISE_ERR_MODEL;
    models[handle - 1] = 0;
    return ISE_SUCCESS;
}

int IseAbout(const char *key, char *buf, int bufCap)
{
    static const char version[] = "1.0 stand-in";
    if (!key || strcmp(key, "version")) return ISE_ERR_INVALID_PARAM;
    put(buf, bufCap, version, (int)strlen(version));
    return ISE_SUCCESS;
}
