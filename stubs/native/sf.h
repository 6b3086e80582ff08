/* Stand-in for the native image objects and the SF library, which can't be had here.
 * Shared declarations of the reference-counted objects in libSF.so. */
#ifndef SF_STANDIN_H
#define SF_STANDIN_H

#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

enum { T_IMG = 1, T_PL, T_SF };

/* Every object starts with this header; handles are pointers to it. */
typedef struct { int type; int refs; } Obj;

/* 8 bits a pixel, planes stored apart: plane p starts at data + p * w * h. */
typedef struct { Obj hdr; int w, h, planes; uint8_t *data; } Img;

/* n entries of dim doubles each. */
typedef struct { Obj hdr; int dim, n, cap; double *v; } PixelList;

/* Gives obj when it is a live object of that type, NULL otherwise. */
void *obj_check(void *obj, int type);
void *obj_new(int type, int size);
int obj_share(void *obj);
int obj_release(void *obj);

Img *img_new(int w, int h, int planes);
uint8_t *img_plane(Img *img, int plane);
PixelList *pl_new(int dim);
void pl_add(PixelList *pl, const double *entry);

/* Frees what a model holds besides itself; defined with the models. */
void model_free(void *model);

#endif
