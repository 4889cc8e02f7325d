/*
 * Stand-in for the native CPU renderer ralnonia_cpu_rs, which the project does not ship.
 * It is not a renderer: pgr_render takes the frame that RalnoNia.RustRenderer recorded and
 * leaves a cleared picture (the frame's clear colour) in the output; its draws are not rasterized.
 * Built by RalnoNia.RustRenderer's project with the machine's C compiler.
 */
#include <stdint.h>
#include <stdlib.h>

/* The frame as PgRustFrame lays it out; draws and textures are read by a real renderer only. */
typedef struct pgr_frame {
    const void *draws;
    uint32_t draw_count;
    const void *textures;
    uint32_t texture_count;
    int32_t width, height;
    uint32_t clear, clear_color; /* clear_color: R in the low byte, then G, B, A */
} pgr_frame;

typedef struct pgr_renderer {
    int32_t threads;
} pgr_renderer;

void *pgr_create(int32_t threads)
{
    pgr_renderer *renderer = calloc(1, sizeof(pgr_renderer));
    if (renderer)
        renderer->threads = threads;
    return renderer;
}

void pgr_destroy(void *renderer)
{
    free(renderer);
}

int32_t pgr_render(void *renderer, const pgr_frame *frame, uint8_t *output, int32_t stride, int32_t bgra)
{
    if (!renderer || !frame || !output || frame->width < 0 || frame->height < 0 || stride < frame->width * 4)
        return -1;
    uint8_t r = frame->clear_color & 0xff, g = (frame->clear_color >> 8) & 0xff;
    uint8_t b = (frame->clear_color >> 16) & 0xff, a = frame->clear_color >> 24;
    uint8_t pixel[4] = { bgra ? b : r, g, bgra ? r : b, a };
    for (int32_t y = 0; y < frame->height; y++) {
        uint8_t *row = output + (size_t)y * (size_t)stride;
        for (int32_t x = 0; x < frame->width; x++)
            for (int c = 0; c < 4; c++)
                row[x * 4 + c] = pixel[c];
    }
    return 0;
}
