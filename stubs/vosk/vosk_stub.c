/*
 * Stand-in for the Vosk speech engine library (libvosk, Alpha Cephei), which can't be had here.
 * It exports only the vosk_* calls BrameMex.Teleprompter.Engine.Voice.VoskRecognizer makes and hands
 * recognition on to Debian's pocketsphinx (0.8+5prealpha API) and its US English model, so a WAV of
 * spoken words gives real words back: 16 kHz mono 16-bit, utterances ended by pocketsphinx's voice
 * activity detection, results as Vosk's JSON ({"result":[{"conf","end","start","word"}],"text"},
 * {"partial"}). A grammar (vosk_recognizer_new_grm) becomes a JSGF grammar of its words.
 * The "model" folder holds stub-model.conf: lines "hmm PATH", "dict PATH", "lm PATH" (pocketsphinx's
 * model files). Build: stubs/vosk/build.sh
 */
#include <pocketsphinx.h>
#include <sphinxbase/err.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char hmm[1024], dict[1024], lm[1024]; } VoskModel;

typedef struct {
    ps_decoder_t *ps;
    float rate;
    int words, speech;
    long samples, utt_start; /* samples taken, and where the utterance's speech began */
    char *out;
} VoskRecognizer;

static int quiet;

void vosk_set_log_level(int level) { quiet = level < 0; if (quiet) err_set_logfp(NULL); }

VoskModel *vosk_model_new(const char *path)
{
    char file[1200], key[64], value[1024];
    snprintf(file, sizeof file, "%s/stub-model.conf", path);
    FILE *f = fopen(file, "r");
    if (!f) return NULL;
    VoskModel *m = calloc(1, sizeof *m);
    while (fscanf(f, "%63s %1023[^\n]", key, value) == 2) {
        if (!strcmp(key, "hmm")) strcpy(m->hmm, value);
        else if (!strcmp(key, "dict")) strcpy(m->dict, value);
        else if (!strcmp(key, "lm")) strcpy(m->lm, value);
    }
    fclose(f);
    if (!m->hmm[0] || !m->dict[0]) { free(m); return NULL; }
    return m;
}

static VoskRecognizer *make(VoskModel *m, float rate, int with_lm)
{
    char srate[32];
    snprintf(srate, sizeof srate, "%d", (int)rate);
    cmd_ln_t *config = with_lm
        ? cmd_ln_init(NULL, ps_args(), TRUE, "-hmm", m->hmm, "-dict", m->dict, "-lm", m->lm, "-samprate", srate, NULL)
        : cmd_ln_init(NULL, ps_args(), TRUE, "-hmm", m->hmm, "-dict", m->dict, "-samprate", srate, NULL);
    if (!config) return NULL;
    ps_decoder_t *ps = ps_init(config);
    cmd_ln_free_r(config);
    if (!ps) return NULL;
    VoskRecognizer *r = calloc(1, sizeof *r);
    r->ps = ps; r->rate = rate;
    return r;
}

VoskRecognizer *vosk_recognizer_new(VoskModel *m, float rate)
{
    VoskRecognizer *r = m && m->lm[0] ? make(m, rate, 1) : NULL;
    if (r) ps_start_utt(r->ps);
    return r;
}

static void add_word(VoskRecognizer *r, char *jsgf, size_t *len, int *count, const char *word)
{
    if (!word[0] || word[0] == '[') return;
    char *known = ps_lookup_word(r->ps, word);
    if (!known) return;
    *len += sprintf(jsgf + *len, "%s%s", (*count)++ ? " | " : "", word);
    free(known);
}

/* The grammar is a JSON array of words or phrases; each word the dictionary knows enters the JSGF. */
VoskRecognizer *vosk_recognizer_new_grm(VoskModel *m, float rate, const char *grammar)
{
    if (!m) return NULL;
    VoskRecognizer *r = make(m, rate, 0);
    if (!r) return NULL;
    char *jsgf = malloc(strlen(grammar) * 2 + 256), word[256];
    size_t len = sprintf(jsgf, "#JSGF V1.0;\ngrammar vosk;\npublic <utt> = <w>*;\n<w> = ");
    int count = 0;
    for (const char *p = grammar; *p; p++) {
        if (*p != '"') continue;
        size_t n = 0;
        for (p++; *p && *p != '"'; p++) {
            char c = *p;
            if (c == '\\' && p[1] == 'u') { unsigned v = 0; sscanf(p + 2, "%4x", &v); c = v < 128 ? (char)v : '?'; p += 5; }
            else if (c == '\\' && p[1]) c = *++p;
            if (c == ' ') { word[n] = 0; add_word(r, jsgf, &len, &count, word); n = 0; }
            else if (n < sizeof word - 1) word[n++] = c;
        }
        word[n] = 0;
        add_word(r, jsgf, &len, &count, word);
        if (!*p) break;
    }
    strcpy(jsgf + len, ";\n");
    int ok = count > 0 && ps_set_jsgf_string(r->ps, "grammar", jsgf) == 0 && ps_set_search(r->ps, "grammar") == 0;
    free(jsgf);
    if (!ok) { ps_free(r->ps); free(r); return NULL; }
    ps_start_utt(r->ps);
    return r;
}

void vosk_recognizer_set_words(VoskRecognizer *r, int words) { r->words = words; }

static void put(VoskRecognizer *r, size_t *len, size_t *cap, const char *s)
{
    size_t n = strlen(s);
    if (*len + n + 1 > *cap) { *cap = (*len + n + 1) * 2; r->out = realloc(r->out, *cap); }
    memcpy(r->out + *len, s, n + 1);
    *len += n;
}

/* The utterance's words (no silences or noises, no "(2)" pronunciation marks) as Vosk's result JSON. */
static const char *result(VoskRecognizer *r)
{
    size_t len = 0, cap = 0;
    char text[4096] = "", item[512], word[256];
    put(r, &len, &cap, r->words ? "{\"result\":[" : "{");
    logmath_t *lmath = ps_get_logmath(r->ps);
    int first = 1, sf0 = -1;
    for (ps_seg_t *s = ps_seg_iter(r->ps); s; s = ps_seg_next(s)) {
        const char *w = ps_seg_word(s);
        if (!w || w[0] == '<' || w[0] == '[') continue;
        snprintf(word, sizeof word, "%s", w);
        char *paren = strchr(word, '(');
        if (paren) *paren = 0;
        if (!word[0]) continue;
        int sf, ef, ascr, lscr, lback;
        ps_seg_frames(s, &sf, &ef);
        double conf = logmath_exp(lmath, ps_seg_prob(s, &ascr, &lscr, &lback));
        if (conf > 1 || conf <= 0) conf = 1;
        /* Frames count from the first one pocketsphinx kept, which is about where the speech began. */
        if (sf0 < 0) sf0 = sf;
        double start = (double)r->utt_start / r->rate - sf0 / 100.0;
        if (r->words) {
            snprintf(item, sizeof item, "%s{\"conf\":%.6f,\"end\":%.3f,\"start\":%.3f,\"word\":\"%s\"}",
                first ? "" : ",", conf, start + (ef + 1) / 100.0, start + sf / 100.0, word);
            put(r, &len, &cap, item);
        }
        if (strlen(text) + strlen(word) + 2 < sizeof text) { if (!first) strcat(text, " "); strcat(text, word); }
        first = 0;
    }
    put(r, &len, &cap, r->words ? "],\"text\":\"" : "\"text\":\"");
    put(r, &len, &cap, text);
    put(r, &len, &cap, "\"}");
    return r->out;
}

static const char *finish(VoskRecognizer *r)
{
    ps_end_utt(r->ps);
    const char *out = result(r);
    r->speech = 0;
    ps_start_utt(r->ps);
    return out;
}

/* 1 when the speech heard has ended (the result is then ready), 0 while it goes on, -1 on error. */
int vosk_recognizer_accept_waveform(VoskRecognizer *r, const char *data, int length)
{
    if (ps_process_raw(r->ps, (const int16 *)data, length / 2, FALSE, FALSE) < 0) return -1;
    r->samples += length / 2;
    int in_speech = ps_get_in_speech(r->ps);
    /* Speech starts about a tenth of a second before voice activity is reported. */
    if (in_speech && !r->speech) { r->speech = 1; r->utt_start = r->samples - length / 2 - (long)(r->rate / 10); if (r->utt_start < 0) r->utt_start = 0; }
    if (in_speech) return 0;
    if (!r->speech) return 0;
    finish(r);
    return 1;
}

const char *vosk_recognizer_result(VoskRecognizer *r) { return r->out ? r->out : "{\"text\":\"\"}"; }

const char *vosk_recognizer_partial_result(VoskRecognizer *r)
{
    int32 score;
    const char *hyp = ps_get_hyp(r->ps, &score);
    size_t len = 0, cap = 0;
    put(r, &len, &cap, "{\"partial\":\"");
    put(r, &len, &cap, hyp ? hyp : "");
    put(r, &len, &cap, "\"}");
    return r->out;
}

const char *vosk_recognizer_final_result(VoskRecognizer *r) { return finish(r); }

void vosk_recognizer_free(VoskRecognizer *r)
{
    if (!r) return;
    ps_end_utt(r->ps);
    ps_free(r->ps);
    free(r->out);
    free(r);
}
