/*
 * Stand-in for the native swath renderer D3D11Swath.dll that ProfilerLib's SwathEngine imports.
 * It is not the real renderer and draws nothing: it keeps the state a caller sets (window,
 * size, swath parameters, palette, painted swath and sectors, visibilities) and answers every
 * call that returns a status with success (0). Built by ProfilerLib.csproj with gcc;
 * ProfilerLib.dll.config maps D3D11Swath.dll to libD3D11Swath.so.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct
{
    void *hWnd;
    uint32_t width, height;
    double startRange, range, arc, offsetAngle;
    int32_t rangeCells, sectors;
    uint8_t *swath;            /* sectors rows of rangeCells bytes */
    int32_t clockwise;         /* direction of the last painted sector */
    char *palette;             /* palette file name */
    float startPadding, endPadding;
    int32_t scanLineVisible, graticuleVisible;
} Engine;

int64_t SwathEngine_Create(Engine **engine, void *hWnd, uint32_t width, uint32_t height)
{
    *engine = calloc(1, sizeof(Engine));
    if (*engine == NULL)
        return -1;
    (*engine)->hWnd = hWnd;
    (*engine)->width = width;
    (*engine)->height = height;
    return 0;
}

int64_t SwathEngine_Resize(Engine *e, uint32_t width, uint32_t height)
{
    if (e == NULL)
        return -1;
    e->width = width;
    e->height = height;
    return 0;
}

void SwathEngine_Destroy(Engine **engine)
{
    if (*engine != NULL)
    {
        free((*engine)->swath);
        free((*engine)->palette);
        free(*engine);
        *engine = NULL;
    }
}

int64_t SwathEngine_Render(Engine *e)
{
    return e == NULL ? -1 : 0;
}

void SwathEngine_SetSwathParameters2(Engine *e, double startRange, double range, int32_t rangeCells, int32_t sectors, double arc, double offsetAngle)
{
    if (e == NULL || rangeCells < 0 || sectors < 0)
        return;
    e->startRange = startRange;
    e->range = range;
    e->arc = arc;
    e->offsetAngle = offsetAngle;
    e->rangeCells = rangeCells;
    e->sectors = sectors;
    free(e->swath);
    e->swath = calloc((size_t)rangeCells * sectors + 1, 1);
}

int64_t SwathEngine_PaintSwath(Engine *e, const uint8_t *data)
{
    if (e == NULL || e->swath == NULL || data == NULL)
        return -1;
    memcpy(e->swath, data, (size_t)e->rangeCells * e->sectors);
    return 0;
}

int64_t SwathEngine_PaintSector(Engine *e, uint32_t sector, const uint8_t *data, int32_t clockwise)
{
    if (e == NULL || e->swath == NULL || data == NULL || sector >= (uint32_t)e->sectors)
        return -1;
    memcpy(e->swath + (size_t)sector * e->rangeCells, data, (size_t)e->rangeCells);
    e->clockwise = clockwise;
    return 0;
}

void SwathEngine_SetPalette(Engine *e, const char *filename)
{
    if (e == NULL || filename == NULL)
        return;
    free(e->palette);
    e->palette = strdup(filename);
}

void SwathEngine_SetPaletteConstants(Engine *e, float startPadding, float endPadding)
{
    if (e == NULL)
        return;
    e->startPadding = startPadding;
    e->endPadding = endPadding;
}

void SwathEngine_SetScanLineVisibility(Engine *e, int32_t visible)
{
    if (e != NULL)
        e->scanLineVisible = visible;
}

void SwathEngine_SetGraticuleVisibility(Engine *e, int32_t visible)
{
    if (e != NULL)
        e->graticuleVisible = visible;
}
