/* Shared by the user32 and gdi32 stand-ins (not Windows): the layout of the device contexts and
   GDI objects that gdi32.dll.so hands out as handles, so user32.dll.so can read a DIB selected
   into a DC without linking to gdi32. Every object starts with a magic number. */
#ifndef STANDIN_H
#define STANDIN_H
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))
#define STANDIN_DC_MAGIC     0x53444331u /* "SDC1" */
#define STANDIN_BITMAP_MAGIC 0x53424D31u /* "SBM1" */
#define STANDIN_FONT_MAGIC   0x53464E31u /* "SFN1" */

typedef struct { uint32_t magic; int width, height, top_down; uint8_t *bits; } StandInBitmap;
typedef struct { uint32_t magic; char *face; } StandInFont;
typedef struct { uint32_t magic; StandInBitmap *bitmap; StandInFont *font; } StandInDC;

#endif
