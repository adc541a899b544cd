/* Stand-in for the WEM decoder that GameAudio loads from the plug-in's folder as dsr_vgm.dll
 * (an ELF library under that name here). It handles PCM WEMs only: RIFF/WAVE whose fmt tag is
 * 1 (PCM) or 0xFFFE (extensible with the PCM subformat, or the short extensible fmt that Wwise
 * writes for PCM), and writes the samples to outPath as a plain PCM WAV.
 *
 * int dsr_vgm_to_wav(const uint8_t *data, int len, const uint16_t *outPath)   (outPath UTF-16)
 *   returns the sample frames written (> 0), or -1 not a RIFF/WAVE with PCM data,
 *   -2 another codec, -3 outPath could not be written.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

static uint32_t u32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static uint16_t u16(const uint8_t *p) { return p[0] | p[1] << 8; }
static void put32(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }
static void put16(uint8_t *p, uint16_t v) { p[0] = v; p[1] = v >> 8; }

__attribute__((visibility("default")))
int dsr_vgm_to_wav(const uint8_t *data, int len, const uint16_t *outPath)
{
    if (len < 12 || memcmp(data, "RIFF", 4) || memcmp(data + 8, "WAVE", 4)) return -1;
    const uint8_t *fmt = NULL, *pcm = NULL;
    uint32_t pcmLen = 0;
    for (uint32_t p = 12; p + 8 <= (uint32_t)len; ) {
        uint32_t size = u32(data + p + 4), body = p + 8;
        if (!memcmp(data + p, "fmt ", 4) && size >= 16 && body + size <= (uint32_t)len) fmt = data + body;
        else if (!memcmp(data + p, "data", 4)) {
            pcm = data + body;
            pcmLen = size > len - body ? len - body : size;   /* an unfinished file is cut */
            break;
        }
        if (size > (uint32_t)len) break;
        p = body + size + (size & 1);
    }
    if (!fmt || !pcm) return -1;
    uint16_t tag = u16(fmt), ch = u16(fmt + 2), align = u16(fmt + 12), bits = u16(fmt + 14);
    uint32_t rate = u32(fmt + 4), fmtSize = u32(fmt - 4);
    /* extensible: with a full fmt the subformat's first two bytes are the real tag */
    if (tag == 0xFFFE) tag = fmtSize >= 40 ? u16(fmt + 24) : 1;
    if (tag != 1) return -2;
    if (ch == 0 || align < ch * (bits / 8) || bits % 8 || bits == 0) return -1;
    uint32_t frames = pcmLen / align;
    if (frames == 0) return -1;

    char path[4096];
    int o = 0;
    for (const uint16_t *w = outPath; *w && o < (int)sizeof path - 4; w++) {
        uint32_t c = *w;   /* UTF-16 to UTF-8; paths need no surrogates here */
        if (c < 0x80) path[o++] = c;
        else if (c < 0x800) { path[o++] = 0xC0 | c >> 6; path[o++] = 0x80 | (c & 63); }
        else { path[o++] = 0xE0 | c >> 12; path[o++] = 0x80 | (c >> 6 & 63); path[o++] = 0x80 | (c & 63); }
    }
    path[o] = 0;

    uint8_t h[44];
    memcpy(h, "RIFF", 4); put32(h + 4, 36 + frames * align); memcpy(h + 8, "WAVEfmt ", 8);
    put32(h + 16, 16); put16(h + 20, 1); put16(h + 22, ch); put32(h + 24, rate);
    put32(h + 28, rate * align); put16(h + 32, align); put16(h + 34, bits);
    memcpy(h + 36, "data", 4); put32(h + 40, frames * align);
    FILE *f = fopen(path, "wb");
    if (!f) return -3;
    int ok = fwrite(h, 1, 44, f) == 44 && fwrite(pcm, 1, frames * align, f) == frames * align;
    if (fclose(f) != 0) ok = 0;
    return ok ? (int)frames : -3;
}
