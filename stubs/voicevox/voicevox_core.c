/* Stand-in for the VOICEVOX CORE 0.16 C library: only the functions the plugin's EmbeddedVoicevox
   calls, with the 0.16 signatures. The dictionary folder and model file must exist (unread); the
   query carries the text; the WAV (mono, 16-bit, 24000 Hz) is a tone per character. */
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { const char *filename; } VoicevoxLoadOnnxruntimeOptions;
typedef struct { int32_t acceleration_mode; uint16_t cpu_num_threads; } VoicevoxInitializeOptions;
typedef struct { bool enable_interrogative_upspeak; } VoicevoxSynthesisOptions;
typedef struct { bool loaded; } Synthesizer;

static int runtime;

VoicevoxLoadOnnxruntimeOptions voicevox_make_default_load_onnxruntime_options(void)
{
    return (VoicevoxLoadOnnxruntimeOptions){ "libvoicevox_onnxruntime.so.1.17.3" };
}

int32_t voicevox_onnxruntime_load_once(VoicevoxLoadOnnxruntimeOptions options, const void **out)
{
    *out = &runtime;
    return 0;
}

int32_t voicevox_open_jtalk_rc_new(const char *dir, void **out)
{
    struct stat info;
    if (stat(dir, &info) != 0 || !S_ISDIR(info.st_mode))
        return 1;
    *out = malloc(1);
    return 0;
}

VoicevoxInitializeOptions voicevox_make_default_initialize_options(void)
{
    return (VoicevoxInitializeOptions){ 0, 0 };
}

int32_t voicevox_synthesizer_new(const void *onnxruntime, const void *open_jtalk,
    VoicevoxInitializeOptions options, Synthesizer **out)
{
    *out = calloc(1, sizeof(Synthesizer));
    return 0;
}

int32_t voicevox_voice_model_file_open(const char *path, void **out)
{
    FILE *file = fopen(path, "rb");
    if (!file)
        return 16;
    fclose(file);
    *out = malloc(1);
    return 0;
}

int32_t voicevox_synthesizer_load_voice_model(Synthesizer *synthesizer, const void *model)
{
    if (synthesizer->loaded)
        return 18;
    synthesizer->loaded = true;
    return 0;
}

void voicevox_voice_model_file_delete(void *model) { free(model); }

int32_t voicevox_synthesizer_create_audio_query(const Synthesizer *synthesizer, const char *text,
    uint32_t style, char **out)
{
    if (!synthesizer->loaded || style != 3)
        return 6;
    char *json = malloc(strlen(text) * 6 + 256), *p = json;
    p += sprintf(p, "{\"accent_phrases\":[],\"speedScale\":1.0,\"kana\":\"");
    for (const unsigned char *c = (const unsigned char *)text; *c; c++)
        p += *c == '"' || *c == '\\' ? sprintf(p, "\\%c", *c)
            : *c < 0x20 ? sprintf(p, "\\u%04x", *c) : sprintf(p, "%c", *c);
    strcpy(p, "\"}");
    *out = json;
    return 0;
}

VoicevoxSynthesisOptions voicevox_make_default_synthesis_options(void)
{
    return (VoicevoxSynthesisOptions){ true };
}

int32_t voicevox_synthesizer_synthesis(const Synthesizer *synthesizer, const char *query,
    uint32_t style, VoicevoxSynthesisOptions options, uintptr_t *out_length, uint8_t **out_wav)
{
    if (!synthesizer->loaded || style != 3)
        return 6;
    const char *speed = strstr(query, "\"speedScale\":"), *kana = strstr(query, "\"kana\":\"");
    double scale = 0, unit = 0; /* strtod would follow the locale */
    for (const char *c = speed ? speed + 13 : ""; (*c >= '0' && *c <= '9') || *c == '.'; c++)
        if (*c == '.')
            unit = 1;
        else
            scale = scale * 10 + (*c - '0'), unit *= 10;
    if (unit)
        scale /= unit;
    if (!kana || scale <= 0)
        return 14;
    /* One character of the kana string is a UTF-8 lead byte or an escape. */
    int count = 0, codes[4096];
    for (const char *c = kana + 8; *c && *c != '"' && count < 4096; c++)
        if (*c == '\\' && c[1])
            codes[count++] = *++c == 'u' ? (c += 4, ' ') : *c;
        else if ((*c & 0xC0) != 0x80)
            codes[count++] = (unsigned char)*c;
    /* 0.1 s of silence at each end, 0.12 s per character (0.09 s of tone), all over speedScale. */
    int edge = (int)(2400 / scale), step = (int)(2880 / scale), tone = step * 3 / 4;
    uint32_t samples = 2 * edge + count * step, size = 44 + samples * 2;
    uint8_t *wav = calloc(1, size);
    /* "RIFF" size "WAVE" "fmt " 16, PCM mono, 24000 Hz, 48000 B/s, 2-byte 16-bit frames, "data" */
    uint32_t header[] = { 0x46464952, size - 8, 0x45564157, 0x20746D66, 16, 0x00010001, 24000,
        48000, 0x00100002, 0x61746164, samples * 2 };
    memcpy(wav, header, 44);
    int16_t *pcm = (int16_t *)(wav + 44) + edge;
    for (int i = 0; i < count; i++)
        for (int s = 0, period = 24000 / (300 + codes[i] % 16 * 25); s < tone; s++)
            pcm[i * step + s] = s % period < period / 2 ? 6000 : -6000;
    *out_length = size;
    *out_wav = wav;
    return 0;
}

void voicevox_json_free(char *json) { free(json); }

void voicevox_wav_free(uint8_t *wav) { free(wav); }

const char *voicevox_error_result_to_message(int32_t code)
{
    switch (code)
    {
    case 1: return "OpenJTalk dictionary not loaded (folder missing)";
    case 6: return "Style not found (voice model not loaded)";
    case 14: return "Invalid audio query";
    case 16: return "Failed to open the voice model file";
    case 18: return "Voice model is already loaded";
    default: return "Unknown error";
    }
}
