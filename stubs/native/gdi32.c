/* Stand-in for Windows gdi32.dll: only the functions DorraVik imports. Memory DCs, 32-bit DIB
   sections and fonts are plain structs (see standin.h); fonts are looked up with fontconfig.
   Not Windows. */
#include <fontconfig/fontconfig.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "standin.h"

#define GDI_ERROR 0xFFFFFFFFu

typedef struct {
    uint32_t biSize; int32_t biWidth, biHeight; uint16_t biPlanes, biBitCount;
    uint32_t biCompression, biSizeImage; int32_t biXPelsPerMeter, biYPelsPerMeter; uint32_t biClrUsed, biClrImportant;
} BITMAPINFOHEADER;

/* What a new DC has selected; they can be selected back, and deleting them does nothing. */
static StandInBitmap stock_bitmap = { STANDIN_BITMAP_MAGIC, 0, 0, 1, 0 };
static StandInFont stock_font = { STANDIN_FONT_MAGIC, 0 };

/* A malloc'd UTF-8 copy of a NUL-terminated UTF-16 string (NULL stays NULL). */
static char *utf8(const uint16_t *s) {
    size_t n = 0, o = 0;
    if (!s) return 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; out && i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000) c = 0xFFFD; /* unpaired surrogate */
        if (c < 0x80) out[o++] = c;
        else if (c < 0x800) { out[o++] = 0xC0 | c >> 6; out[o++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[o++] = 0xE0 | c >> 12; out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xF0 | c >> 18; out[o++] = 0x80 | (c >> 12 & 0x3F); out[o++] = 0x80 | (c >> 6 & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    if (out) out[o] = 0;
    return out;
}

EXPORT void *CreateCompatibleDC(void *dc) {
    (void)dc;
    StandInDC *d = calloc(1, sizeof *d);
    if (d) { d->magic = STANDIN_DC_MAGIC; d->bitmap = &stock_bitmap; d->font = &stock_font; }
    return d;
}

EXPORT int DeleteDC(void *dc) {
    StandInDC *d = dc;
    if (!d || d->magic != STANDIN_DC_MAGIC) return 0;
    d->magic = 0;
    free(d);
    return 1;
}

EXPORT void *CreateDIBSection(void *dc, const BITMAPINFOHEADER *h, uint32_t usage, void **bits, void *section, uint32_t offset) {
    (void)dc; (void)usage; (void)section; (void)offset;
    if (bits) *bits = 0;
    if (!h || h->biBitCount != 32 || h->biWidth <= 0 || h->biHeight == 0) return 0;
    StandInBitmap *b = calloc(1, sizeof *b);
    if (!b) return 0;
    b->width = h->biWidth;
    b->height = h->biHeight < 0 ? -h->biHeight : h->biHeight;
    b->top_down = h->biHeight < 0;
    if (!(b->bits = calloc((size_t)b->width * b->height, 4))) { free(b); return 0; }
    b->magic = STANDIN_BITMAP_MAGIC;
    if (bits) *bits = b->bits;
    return b;
}

EXPORT void *SelectObject(void *dc, void *obj) {
    StandInDC *d = dc;
    void *old = 0;
    if (!d || d->magic != STANDIN_DC_MAGIC || !obj) return 0;
    if (*(uint32_t *)obj == STANDIN_BITMAP_MAGIC) { old = d->bitmap; d->bitmap = obj; }
    else if (*(uint32_t *)obj == STANDIN_FONT_MAGIC) { old = d->font; d->font = obj; }
    return old;
}

EXPORT int DeleteObject(void *obj) {
    if (obj == &stock_bitmap || obj == &stock_font) return 1;
    if (!obj) return 0;
    if (*(uint32_t *)obj == STANDIN_BITMAP_MAGIC) free(((StandInBitmap *)obj)->bits);
    else if (*(uint32_t *)obj == STANDIN_FONT_MAGIC) free(((StandInFont *)obj)->face);
    else return 0;
    *(uint32_t *)obj = 0;
    free(obj);
    return 1;
}

EXPORT int AddFontResourceExW(const uint16_t *file, uint32_t flags, void *reserved) {
    (void)flags; (void)reserved;
    char *path = utf8(file);
    int added = 0;
    if (path && access(path, R_OK) == 0) {
        FcConfig *config = FcConfigGetCurrent();
        FcFontSet *set = FcConfigGetFonts(config, FcSetApplication);
        int before = set ? set->nfont : 0;
        if (FcConfigAppFontAddFile(config, (const FcChar8 *)path)) {
            set = FcConfigGetFonts(config, FcSetApplication);
            added = set && set->nfont > before ? set->nfont - before : 1;
        }
    }
    free(path);
    return added;
}

/* fontconfig cannot remove one application font again (only all of them, with
   FcConfigAppFontClear), so a file added above stays usable until the process ends. */
EXPORT int RemoveFontResourceExW(const uint16_t *file, uint32_t flags, void *reserved) {
    (void)file; (void)flags; (void)reserved;
    return 1;
}

EXPORT void *CreateFontW(int height, int width, int esc, int orient, int weight, uint32_t italic, uint32_t underline,
                         uint32_t strikeout, uint32_t charset, uint32_t outPrecision, uint32_t clipPrecision,
                         uint32_t quality, uint32_t pitch, const uint16_t *face) {
    (void)height; (void)width; (void)esc; (void)orient; (void)weight; (void)italic; (void)underline;
    (void)strikeout; (void)charset; (void)outPrecision; (void)clipPrecision; (void)quality; (void)pitch;
    StandInFont *f = calloc(1, sizeof *f);
    if (!f) return 0;
    f->face = face ? utf8(face) : strdup("");
    if (!f->face) { free(f); return 0; }
    f->magic = STANDIN_FONT_MAGIC;
    return f;
}

EXPORT uint32_t GetGlyphIndicesW(void *dc, const uint16_t *text, int count, uint16_t *glyphs, uint32_t flags) {
    StandInDC *d = dc;
    if (!d || d->magic != STANDIN_DC_MAGIC || !d->font || !d->font->face || count < 0 || (count && (!text || !glyphs)))
        return GDI_ERROR;
    /* Resolve the face the way fontconfig clients do, so aliases and substitutes apply. */
    FcPattern *pattern = FcPatternCreate();
    FcPatternAddString(pattern, FC_FAMILY, (const FcChar8 *)d->font->face);
    FcConfigSubstitute(0, pattern, FcMatchPattern);
    FcDefaultSubstitute(pattern);
    FcResult result;
    FcPattern *match = FcFontMatch(0, pattern, &result);
    FcPatternDestroy(pattern);
    FcCharSet *chars = 0;
    if (!match || FcPatternGetCharSet(match, FC_CHARSET, 0, &chars) != FcResultMatch) {
        if (match) FcPatternDestroy(match);
        return GDI_ERROR;
    }
    for (int i = 0; i < count; i++) {
        uint16_t c = text[i];
        int present = (c < 0xD800 || c >= 0xE000) && FcCharSetHasChar(chars, c);
        glyphs[i] = present ? (c ? c : 1) : (flags & 1 /* GGI_MARK_NONEXISTING_GLYPHS */) ? 0xFFFF : 0;
    }
    FcPatternDestroy(match);
    return (uint32_t)count;
}
