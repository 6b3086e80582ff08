/* Stand-in for the native image library, which can't be had here: reference-counted
 * images and pixel lists, and the calls the managed Cvb.Image stand-in makes. */
#include <stdlib.h>
#include <string.h>
#include "sf.h"

static Obj **live;
static int nlive, caplive;

void *obj_check(void *obj, int type)
{
	for (int i = 0; obj && i < nlive; i++)
		if (live[i] == obj)
			return live[i]->type == type ? obj : NULL;
	return NULL;
}

void *obj_new(int type, int size)
{
	Obj *o = calloc(1, size);
	if (nlive == caplive)
	{
		caplive = caplive ? 2 * caplive : 64;
		live = realloc(live, caplive * sizeof *live);
	}
	live[nlive++] = o;
	o->type = type;
	o->refs = 1;
	return o;
}

static int obj_index(void *obj)
{
	for (int i = 0; obj && i < nlive; i++)
		if (live[i] == obj)
			return i;
	return -1;
}

int obj_share(void *obj)
{
	return obj_index(obj) < 0 ? 0 : ++((Obj *)obj)->refs;
}

int obj_release(void *obj)
{
	int i = obj_index(obj);
	if (i < 0)
		return 0;
	Obj *o = obj;
	if (--o->refs > 0)
		return o->refs;
	live[i] = live[--nlive];
	if (o->type == T_IMG)
		free(((Img *)o)->data);
	else if (o->type == T_PL)
		free(((PixelList *)o)->v);
	else
		model_free(o);
	free(o);
	return 0;
}

Img *img_new(int w, int h, int planes)
{
	if (w <= 0 || h <= 0 || planes <= 0)
		return NULL;
	Img *img = obj_new(T_IMG, sizeof(Img));
	img->w = w;
	img->h = h;
	img->planes = planes;
	img->data = calloc((size_t)w * h * planes, 1);
	return img;
}

uint8_t *img_plane(Img *img, int plane)
{
	return img && plane >= 0 && plane < img->planes ? img->data + (size_t)plane * img->w * img->h : NULL;
}

PixelList *pl_new(int dim)
{
	if (dim <= 0)
		return NULL;
	PixelList *pl = obj_new(T_PL, sizeof(PixelList));
	pl->dim = dim;
	return pl;
}

void pl_add(PixelList *pl, const double *entry)
{
	if (pl->n == pl->cap)
	{
		pl->cap = pl->cap ? 2 * pl->cap : 16;
		pl->v = realloc(pl->v, (size_t)pl->cap * pl->dim * sizeof(double));
	}
	memcpy(pl->v + (size_t)pl->n++ * pl->dim, entry, pl->dim * sizeof(double));
}

EXPORT void *ImgCreate(int w, int h, int planes, const uint8_t *data)
{
	Img *img = img_new(w, h, planes);
	if (img && data)
		memcpy(img->data, data, (size_t)w * h * planes);
	return img;
}

EXPORT int ImgSize(void *obj, int *w, int *h, int *planes)
{
	Img *img = obj_check(obj, T_IMG);
	*w = img ? img->w : 0;
	*h = img ? img->h : 0;
	*planes = img ? img->planes : 0;
	return img != NULL;
}

EXPORT int ImgRead(void *obj, int plane, uint8_t *out)
{
	Img *img = obj_check(obj, T_IMG);
	uint8_t *p = img_plane(img, plane);
	if (p)
		memcpy(out, p, (size_t)img->w * img->h);
	return p != NULL;
}

EXPORT void *PlCreate(int dim)
{
	return pl_new(dim);
}

EXPORT int PlAdd(void *obj, const double *entry)
{
	PixelList *pl = obj_check(obj, T_PL);
	if (pl)
		pl_add(pl, entry);
	return pl != NULL;
}

EXPORT int PlSize(void *obj, int *dim)
{
	PixelList *pl = obj_check(obj, T_PL);
	*dim = pl ? pl->dim : 0;
	return pl ? pl->n : 0;
}

EXPORT int PlRead(void *obj, int index, double *out)
{
	PixelList *pl = obj_check(obj, T_PL);
	if (!pl || index < 0 || index >= pl->n)
		return 0;
	memcpy(out, pl->v + (size_t)index * pl->dim, pl->dim * sizeof(double));
	return 1;
}

EXPORT int ShareObj(void *obj)
{
	return obj_check(obj, T_IMG) || obj_check(obj, T_PL) ? obj_share(obj) : 0;
}

EXPORT int ReleaseObj(void **obj)
{
	int left = obj_check(*obj, T_IMG) || obj_check(*obj, T_PL) ? obj_release(*obj) : 0;
	*obj = NULL;
	return left;
}
