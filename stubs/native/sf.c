/* Stand-in for the native SF library, which can't be had here: models of a shape made of
 * gradient features, their search by voting, and their files. Every result is computed from
 * the caller's input; the file format is this stand-in's own. */
#include <math.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "sf.h"

#define PI 3.14159265358979323846
#define DEFAULT_TOLERANCE 8

/* One feature: offset from the hot spot, direction in 256 steps a full turn, class. */
typedef struct { double x, y; int dir, cls; } Feature;
typedef struct { double a0, a1, r0, r1; int contrastMode; } SymParams;
typedef struct { int locXY, locA, locR, maxNumSolutions, relativeThreshold, minimalThreshold, precision; } SearchPars;

/* Every scalar of a model, written as it is into the model's file. */
typedef struct
{
	int kind; /* 1 ShapeFinder, 2 ShapeFinder2 */
	int gradType, threshold, tolerance;
	int fwl, fwt, fwr, fwb;
	int classes, nfeat, ncomment;
	SymParams sym;
	SearchPars search;
	double asteps, rsteps;
	int twl, twt, twr, twb;
	int coarseScale, gradientMode, profileSize;
	double delta;
} ModelPars;

typedef struct
{
	Obj hdr;
	ModelPars p;
	int cap;
	Feature *f;
	uint16_t *comment; /* ncomment UTF-16 units and a terminating zero */
} Model;

/* An edge pixel of an image plane. */
typedef struct { int x, y, dir; double mag; } Edge;

static double g_asteps = 1, g_rsteps = 0.05;

void model_free(void *model)
{
	Model *m = model;
	free(m->f);
	free(m->comment);
}

static Model *model(void *sf)
{
	return obj_check(sf, T_SF);
}

static Model *model2(void *sf)
{
	Model *m = model(sf);
	return m && m->p.kind == 2 ? m : NULL;
}

static Model *model_new(int kind, int gradType, int threshold)
{
	Model *m = obj_new(T_SF, sizeof(Model));
	m->p.kind = kind;
	m->p.gradType = gradType;
	m->p.threshold = threshold;
	m->p.tolerance = DEFAULT_TOLERANCE;
	m->p.classes = 1;
	m->p.sym = (SymParams){ 0, 0, 1, 1, 0 };
	m->p.search = (SearchPars){ 10, INT_MAX, INT_MAX, 100, 78, 10, 2 };
	m->p.asteps = g_asteps;
	m->p.rsteps = g_rsteps;
	return m;
}

static void add_feature(Model *m, double x, double y, int dir, int cls)
{
	if (m->p.nfeat == m->cap)
	{
		m->cap = m->cap ? 2 * m->cap : 64;
		m->f = realloc(m->f, m->cap * sizeof(Feature));
	}
	m->f[m->p.nfeat++] = (Feature){ x, y, dir & 255, cls };
}

/* Gradient filters, as SFGradHistogram numbers them: 0 Sobel 5x5, 1 Roberts (2x2 block),
 * 2 Sobel 3x3, 3 Prewitt 3x3. Each is a smoothing row s across a derivative row d. */
static const struct { int size, origin; double s[5], d[5]; } filters[] =
{
	{ 5, 2, { 1, 4, 6, 4, 1 }, { -1, -2, 0, 2, 1 } },
	{ 2, 0, { 1, 1 }, { -1, 1 } },
	{ 3, 1, { 1, 2, 1 }, { -1, 0, 1 } },
	{ 3, 1, { 1, 1, 1 }, { -1, 0, 1 } },
};

/* The filter of a model's gradient type: 0 Roberts, 1 Sobel. */
static int model_filter(int gradType)
{
	return gradType == 0 ? 1 : 2;
}

/* Gradient at (x, y), scaled so that a step from 0 to 255 gives 255; false where the filter
 * reaches past the border. */
static int gradient(const uint8_t *p, int w, int h, int x, int y, int filter, double *gx, double *gy)
{
	int n = filters[filter].size, o = filters[filter].origin;
	const double *s = filters[filter].s, *d = filters[filter].d;
	if (x - o < 0 || y - o < 0 || x - o + n > w || y - o + n > h)
		return 0;
	double sx = 0, sy = 0, ssum = 0, dpos = 0;
	for (int j = 0; j < n; j++)
	{
		ssum += s[j];
		dpos += d[j] > 0 ? d[j] : 0;
		for (int i = 0; i < n; i++)
		{
			double v = p[(y - o + j) * w + x - o + i];
			sx += s[j] * d[i] * v;
			sy += d[j] * s[i] * v;
		}
	}
	*gx = sx / (ssum * dpos);
	*gy = sy / (ssum * dpos);
	return 1;
}

static int direction(double gx, double gy)
{
	return (int)lround(atan2(gy, gx) * 128 / PI) & 255;
}

/* Pixels of the plane inside [l, r] x [t, b] whose gradient magnitude reaches threshold. */
static Edge *edges(Img *img, int plane, int filter, int threshold, int l, int t, int r, int b, int *n)
{
	const uint8_t *p = img_plane(img, plane);
	Edge *e = malloc(sizeof(Edge) * ((size_t)img->w * img->h + 1));
	*n = 0;
	for (int y = t < 0 ? 0 : t; y <= b && y < img->h; y++)
		for (int x = l < 0 ? 0 : l; x <= r && x < img->w; x++)
		{
			double gx, gy;
			if (!gradient(p, img->w, img->h, x, y, filter, &gx, &gy))
				continue;
			double mag = hypot(gx, gy);
			if (mag > 0 && mag >= threshold)
				e[(*n)++] = (Edge){ x, y, direction(gx, gy), mag };
		}
	return e;
}

/* Each edge pixel votes, in the class of every feature whose direction lies within the model's
 * tolerance of its own, for the hot spot it implies, with the features turned by a degrees and
 * scaled by r. acc holds, for each class, cw x ch cells of pitch x pitch pixels covering the
 * area left..bottom. */
static void vote(Model *m, Edge *e, int ne, double a, double r, int left, int top, int right, int bottom, int pitch, int *acc)
{
	double c = cos(a * PI / 180), s = sin(a * PI / 180);
	int turn = (int)lround(a * 256 / 360);
	int cw = (right - left) / pitch + 1, ch = (bottom - top) / pitch + 1;
	for (int k = 0; k < m->p.nfeat; k++)
	{
		Feature *f = &m->f[k];
		long ox = lround(r * (c * f->x - s * f->y)), oy = lround(r * (s * f->x + c * f->y));
		int fd = f->dir + turn;
		int *cls = acc + (size_t)f->cls * cw * ch;
		for (int i = 0; i < ne; i++)
		{
			int dd = (e[i].dir - fd) & 255;
			if ((dd > 128 ? 256 - dd : dd) > m->p.tolerance)
				continue;
			long hx = e[i].x - ox, hy = e[i].y - oy;
			if (hx >= left && hx <= right && hy >= top && hy <= bottom)
				cls[(hy - top) / pitch * cw + (hx - left) / pitch]++;
		}
	}
}

EXPORT void *CreateSFFromImage(void *image, int index, int mx, int my, int fwl, int fwt, int fwr, int fwb, int threshold, int gradientType)
{
	Img *img = obj_check(image, T_IMG);
	if (!img_plane(img, index) || fwl > fwr || fwt > fwb || gradientType < 0 || gradientType > 1)
		return NULL;
	int n;
	Edge *e = edges(img, index, model_filter(gradientType), threshold, mx + fwl, my + fwt, mx + fwr, my + fwb, &n);
	Model *m = model_new(1, gradientType, threshold);
	m->p.fwl = fwl;
	m->p.fwt = fwt;
	m->p.fwr = fwr;
	m->p.fwb = fwb;
	for (int i = 0; i < n; i++)
		add_feature(m, e[i].x - mx, e[i].y - my, e[i].dir, 0);
	free(e);
	if (n == 0)
	{
		obj_release(m);
		return NULL;
	}
	return m;
}

EXPORT int SFSearch(void *sf, void *image, int index, int left, int top, int right, int bottom, int pitch, int *x, int *y, int *classIndex, int *featValue, void **outImage)
{
	*x = *y = *classIndex = *featValue = 0;
	*outImage = NULL;
	Model *m = model(sf);
	Img *img = obj_check(image, T_IMG);
	if (!m || !img_plane(img, index) || right < left || bottom < top)
		return 0;
	if (pitch < 1)
		pitch = 1;
	int cw = (right - left) / pitch + 1, ch = (bottom - top) / pitch + 1, ne;
	size_t cells = (size_t)cw * ch;
	Edge *e = edges(img, index, model_filter(m->p.gradType), m->p.threshold, 0, 0, img->w - 1, img->h - 1, &ne);
	int *acc = calloc(cells * m->p.classes, sizeof(int));
	vote(m, e, ne, 0, 1, left, top, right, bottom, pitch, acc);
	size_t best = 0;
	for (size_t i = 1; i < cells * m->p.classes; i++)
		if (acc[i] > acc[best])
			best = i;
	int votes = acc[best];
	if (votes > 0)
	{
		size_t cell = best % cells;
		*x = left + (int)(cell % cw) * pitch;
		*y = top + (int)(cell / cw) * pitch;
		*classIndex = (int)(best / cells);
		*featValue = votes;
		Img *out = img_new(cw, ch, 1);
		for (size_t i = 0; i < cells; i++)
			out->data[i] = (uint8_t)(acc[best - cell + i] * 255 / votes);
		*outImage = out;
	}
	free(acc);
	free(e);
	return votes > 0;
}

EXPORT int GetSFThreshold(void *sf)
{
	Model *m = model(sf);
	return m ? m->p.threshold : 0;
}

EXPORT int SetSFThreshold(void *sf, int threshold)
{
	Model *m = model(sf);
	if (m)
		m->p.threshold = threshold;
	return m != NULL;
}

EXPORT int GetSFAngularTolerance(void *sf)
{
	Model *m = model(sf);
	return m ? m->p.tolerance : 0;
}

EXPORT int SetSFAngularTolerance(void *sf, int tolerance)
{
	Model *m = model(sf);
	if (m)
		m->p.tolerance = tolerance;
	return m != NULL;
}

EXPORT int GetSFFeatureNumber(void *sf)
{
	Model *m = model(sf);
	return m ? m->p.nfeat : 0;
}

EXPORT int GetSFClassNumber(void *sf)
{
	Model *m = model(sf);
	return m ? m->p.classes : 0;
}

EXPORT int GetSFFeatureWindow(void *sf, int *fwl, int *fwt, int *fwr, int *fwb)
{
	Model *m = model(sf);
	*fwl = m ? m->p.fwl : 0;
	*fwt = m ? m->p.fwt : 0;
	*fwr = m ? m->p.fwr : 0;
	*fwb = m ? m->p.fwb : 0;
	return m != NULL;
}

EXPORT int GetSFGradienttype(void *sf)
{
	Model *m = model(sf);
	return m ? m->p.gradType : 0;
}

EXPORT int ShareSF(void *sf)
{
	return model(sf) ? obj_share(sf) : 0;
}

EXPORT int ReleaseSF(void **sf)
{
	int left = model(*sf) ? obj_release(*sf) : 0;
	*sf = NULL;
	return left;
}

EXPORT void SetSFCommentW(void *sf, const uint16_t *text)
{
	Model *m = model(sf);
	if (!m)
		return;
	free(m->comment);
	m->comment = NULL;
	m->p.ncomment = 0;
	if (!text)
		return;
	while (text[m->p.ncomment])
		m->p.ncomment++;
	m->comment = malloc(2 * (m->p.ncomment + 1));
	memcpy(m->comment, text, 2 * (m->p.ncomment + 1));
}

EXPORT const uint16_t *GetSFCommentW(void *sf)
{
	Model *m = model(sf);
	return m ? m->comment : NULL;
}

/* Opens a file named in UTF-16, turning the name into the UTF-8 that the system takes. */
static FILE *open_utf16(const uint16_t *name, const char *mode)
{
	if (!name)
		return NULL;
	size_t n = 0;
	while (name[n])
		n++;
	unsigned char *s = malloc(4 * n + 1), *o = s;
	for (size_t i = 0; i < n; i++)
	{
		uint32_t c = name[i];
		if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && name[i + 1] >= 0xDC00 && name[i + 1] < 0xE000)
			c = 0x10000 + ((c - 0xD800) << 10) + (name[++i] - 0xDC00);
		if (c < 0x80)
			*o++ = c;
		else if (c < 0x800)
			*o++ = 0xC0 | c >> 6;
		else if (c < 0x10000)
			*o++ = 0xE0 | c >> 12;
		else
			*o++ = 0xF0 | c >> 18;
		for (int k = c < 0x80 ? -1 : c < 0x800 ? 0 : c < 0x10000 ? 1 : 2; k >= 0; k--)
			*o++ = 0x80 | (c >> (6 * k) & 63);
	}
	*o = 0;
	FILE *f = fopen((char *)s, mode);
	free(s);
	return f;
}

static const char MAGIC[8] = "SFSTUB1";

EXPORT int StoreSFW(void *sf, const uint16_t *fileName)
{
	Model *m = model(sf);
	FILE *f = m ? open_utf16(fileName, "wb") : NULL;
	if (!f)
		return 0;
	int ok = fwrite(MAGIC, 8, 1, f) == 1 && fwrite(&m->p, sizeof m->p, 1, f) == 1
		&& fwrite(m->f, sizeof(Feature), m->p.nfeat, f) == (size_t)m->p.nfeat
		&& fwrite(m->comment, 2, m->p.ncomment, f) == (size_t)m->p.ncomment;
	return (fclose(f) == 0) & ok;
}

EXPORT int LoadSFW(void **sf, const uint16_t *fileName)
{
	*sf = NULL;
	FILE *f = open_utf16(fileName, "rb");
	if (!f)
		return 0;
	char magic[8];
	ModelPars p;
	Model *m = NULL;
	if (fread(magic, 8, 1, f) == 1 && !memcmp(magic, MAGIC, 8) && fread(&p, sizeof p, 1, f) == 1
		&& (p.kind == 1 || p.kind == 2) && p.nfeat >= 0 && p.ncomment >= 0 && p.classes >= 1)
	{
		m = obj_new(T_SF, sizeof(Model));
		m->p = p;
		m->cap = p.nfeat;
		m->f = malloc(sizeof(Feature) * (p.nfeat + 1));
		m->comment = p.ncomment ? calloc(p.ncomment + 1, 2) : NULL;
		if (fread(m->f, sizeof(Feature), p.nfeat, f) != (size_t)p.nfeat
			|| fread(m->comment, 2, p.ncomment, f) != (size_t)p.ncomment || fgetc(f) != EOF)
		{
			obj_release(m);
			m = NULL;
		}
	}
	fclose(f);
	*sf = m;
	return m != NULL;
}

/* ShapeFinder2 models: features of the training window, less the don't-care pixels, stored as
 * if the pattern stood at angle 0 and scale 1. squares: don't-care entries are (F, x, y)
 * squares; otherwise (x, y, v) pixels, dropped where v is 255 (every listed pixel for (x, y)
 * entries). */
static void *create_sf2(void *image, int index, int mx, int my, double malpha, double mscale,
	int fwl, int fwt, int fwr, int fwb, int threshold, int minFeatures, int coarseScale,
	SymParams sp, void *dontCare, int squares, int gradientMode, int profileSize, double delta)
{
	Img *img = obj_check(image, T_IMG);
	PixelList *dc = obj_check(dontCare, T_PL);
	if (!img_plane(img, index) || fwl > fwr || fwt > fwb || sp.r0 <= 0 || sp.r1 < sp.r0 || sp.a1 < sp.a0
		|| mscale <= 0 || (dontCare && !dc) || (dc && dc->dim < (squares ? 3 : 2)))
		return NULL;
	int tw = fwr - fwl + 1, th = fwb - fwt + 1, n;
	uint8_t *mask = calloc((size_t)tw * th, 1);
	for (int i = 0; dc && i < dc->n; i++)
	{
		double *v = dc->v + (size_t)i * dc->dim;
		int size = squares ? (int)v[0] : 1, x0 = (int)v[squares], y0 = (int)v[squares + 1];
		if (!squares && dc->dim > 2 && v[2] != 255)
			continue;
		for (int y = y0 < 0 ? 0 : y0; y < y0 + size && y < th; y++)
			for (int x = x0 < 0 ? 0 : x0; x < x0 + size && x < tw; x++)
				mask[y * tw + x] = 1;
	}
	Edge *e = edges(img, index, model_filter(1), threshold, mx + fwl, my + fwt, mx + fwr, my + fwb, &n);
	int kept = 0;
	for (int i = 0; i < n; i++)
		if (!mask[(e[i].y - my - fwt) * tw + e[i].x - mx - fwl])
			e[kept++] = e[i];
	free(mask);
	for (int count = kept; minFeatures > 0 && count > minFeatures; threshold++)
	{
		count = 0;
		for (int i = 0; i < kept; i++)
			count += e[i].mag >= threshold + 1;
	}
	Model *m = model_new(2, 1, threshold);
	double c = cos(malpha * PI / 180), s = sin(malpha * PI / 180);
	int turn = (int)lround(malpha * 256 / 360);
	for (int i = 0; i < kept; i++)
		if (e[i].mag >= threshold)
		{
			double x = e[i].x - mx, y = e[i].y - my;
			add_feature(m, (c * x + s * y) / mscale, (c * y - s * x) / mscale, e[i].dir - turn, 0);
		}
	free(e);
	if (m->p.nfeat == 0)
	{
		obj_release(m);
		return NULL;
	}
	m->p.fwl = fwl;
	m->p.fwt = fwt;
	m->p.fwr = fwr;
	m->p.fwb = fwb;
	m->p.twl = mx + fwl;
	m->p.twt = my + fwt;
	m->p.twr = mx + fwr;
	m->p.twb = my + fwb;
	m->p.sym = sp;
	m->p.coarseScale = coarseScale;
	m->p.gradientMode = gradientMode;
	m->p.profileSize = profileSize;
	m->p.delta = delta;
	return m;
}

EXPORT void *CreateSF2(void *img, int index, int mx, int my, double malpha, double mscale, int fwl, int fwt, int fwr, int fwb, int threshold, int minFeatures, SymParams sp, void *dontCare)
{
	return create_sf2(img, index, mx, my, malpha, mscale, fwl, fwt, fwr, fwb, threshold, minFeatures, 8, sp, dontCare, 1, 0, 0, 0);
}

EXPORT void *CreateSF2Ex(void *img, int index, int mx, int my, double malpha, double mscale, int fwl, int fwt, int fwr, int fwb, int threshold, int minFeatures, int maxCoarseScale, SymParams sp, void *dontCare)
{
	return create_sf2(img, index, mx, my, malpha, mscale, fwl, fwt, fwr, fwb, threshold, minFeatures, maxCoarseScale, sp, dontCare, 0, 0, 0, 0);
}

EXPORT void *CreateSF2ExEx(void *img, int index, int mx, int my, double malpha, double mscale, int fwl, int fwt, int fwr, int fwb, int threshold, int minFeatures, int maxCoarseScale, SymParams sp, void *dontCare, int gradientMode, int profileSize, double delta)
{
	return create_sf2(img, index, mx, my, malpha, mscale, fwl, fwt, fwr, fwb, threshold, minFeatures, maxCoarseScale, sp, dontCare, 1, gradientMode, profileSize, delta);
}

typedef struct { double x, y, z, a, r; int order; } Solution;

static int by_height(const void *a, const void *b)
{
	const Solution *s = a, *t = b;
	return s->z != t->z ? (s->z < t->z ? 1 : -1) : s->order - t->order;
}

/* Votes for every state of the limits; candidates are the local maxima of each state. */
static int sf2_search(Model *m, void *image, int index, int left, int top, int right, int bottom, SymParams lim, void **results)
{
	*results = NULL;
	Img *img = obj_check(image, T_IMG);
	if (!m || !img_plane(img, index) || right < left || bottom < top)
		return 0;
	SearchPars *sp = &m->p.search;
	int cw = right - left + 1, ch = bottom - top + 1, ne, nc = 0, cap = 64;
	size_t cells = (size_t)cw * ch;
	Edge *e = edges(img, index, model_filter(m->p.gradType), m->p.threshold, 0, 0, img->w - 1, img->h - 1, &ne);
	int *acc = malloc(cells * m->p.classes * sizeof(int));
	Solution *cand = malloc(cap * sizeof(Solution));
	for (int ia = 0; lim.a0 + ia * m->p.asteps <= lim.a1 + 1e-9; ia++)
	{
		for (int ir = 0; lim.r0 + ir * m->p.rsteps <= lim.r1 + 1e-9; ir++)
		{
			double a = lim.a0 + ia * m->p.asteps, r = lim.r0 + ir * m->p.rsteps;
			memset(acc, 0, cells * m->p.classes * sizeof(int));
			vote(m, e, ne, a, r, left, top, right, bottom, 1, acc);
			for (size_t i = 0; i < cells * m->p.classes; i++)
			{
				int cx = (int)(i % cw), cy = (int)(i / cw % ch), peak = 1;
				double z = 100.0 * acc[i] / m->p.nfeat;
				if (acc[i] == 0 || z < sp->minimalThreshold)
					continue;
				for (int dy = -1; dy <= 1 && peak; dy++)
					for (int dx = -1; dx <= 1; dx++)
					{
						int nx = cx + dx, ny = cy + dy;
						long j = (long)i + dy * cw + dx;
						if ((dx || dy) && nx >= 0 && nx < cw && ny >= 0 && ny < ch
							&& (acc[j] > acc[i] || (acc[j] == acc[i] && j < (long)i)))
							peak = 0;
					}
				if (!peak)
					continue;
				if (nc == cap)
					cand = realloc(cand, (cap *= 2) * sizeof(Solution));
				cand[nc] = (Solution){ left + cx, top + cy, z, a, r, nc };
				nc++;
			}
			if (m->p.rsteps <= 0)
				break;
		}
		if (m->p.asteps <= 0)
			break;
	}
	qsort(cand, nc, sizeof(Solution), by_height);
	PixelList *out = pl_new(5);
	for (int i = 0; i < nc && out->n < sp->maxNumSolutions; i++)
	{
		Solution *c = &cand[i];
		if (c->z < cand[0].z * sp->relativeThreshold / 100.0)
			break;
		int near = 0;
		for (int k = 0; k < out->n && !near; k++)
		{
			double *o = out->v + 5 * k;
			near = hypot(c->x - o[0], c->y - o[1]) <= sp->locXY && fabs(c->a - o[3]) <= sp->locA
				&& fabs(c->r - o[4]) * 100 <= sp->locR;
		}
		if (!near)
			pl_add(out, &c->x);
	}
	free(cand);
	free(acc);
	free(e);
	*results = out;
	return 1;
}

EXPORT int SF2Search(void *sf, void *img, int index, int left, int top, int right, int bottom, void **results)
{
	Model *m = model2(sf);
	return sf2_search(m, img, index, left, top, right, bottom, m ? m->p.sym : (SymParams){ 0 }, results);
}

EXPORT int SF2SearchEx(void *sf, void *img, int index, int left, int top, int right, int bottom, SymParams limits, void **results)
{
	return sf2_search(model2(sf), img, index, left, top, right, bottom, limits, results);
}

EXPORT int SetSF2SearchAllPars(void *sf, SearchPars pars)
{
	Model *m = model2(sf);
	if (m)
		m->p.search = pars;
	return m != NULL;
}

EXPORT int GetSF2SearchAllPars(void *sf, SearchPars *pars)
{
	Model *m = model2(sf);
	*pars = m ? m->p.search : (SearchPars){ 0 };
	return m != NULL;
}

EXPORT int GetSF2Symmetries(void *sf, SymParams *sym)
{
	Model *m = model2(sf);
	*sym = m ? m->p.sym : (SymParams){ 0 };
	return m != NULL;
}

EXPORT int GetSF2TrainingWindow(void *sf, int *twl, int *twt, int *twr, int *twb)
{
	Model *m = model2(sf);
	*twl = m ? m->p.twl : 0;
	*twt = m ? m->p.twt : 0;
	*twr = m ? m->p.twr : 0;
	*twb = m ? m->p.twb : 0;
	return m != NULL;
}

EXPORT int GetSF2Features(void *sf, void **fine, void **coarse, int *coarseScale)
{
	Model *m = model2(sf);
	*fine = *coarse = NULL;
	*coarseScale = m ? m->p.coarseScale : 0;
	if (!m)
		return 0;
	PixelList *f = pl_new(3), *c = pl_new(3);
	int cs = m->p.coarseScale > 0 ? m->p.coarseScale : 1;
	for (int i = 0; i < m->p.nfeat; i++)
	{
		double v[3] = { m->f[i].x, m->f[i].y, m->f[i].dir };
		pl_add(f, v);
		v[0] = round(v[0] / cs);
		v[1] = round(v[1] / cs);
		int seen = 0;
		for (int k = 0; k < c->n && !seen; k++)
			seen = !memcmp(c->v + 3 * k, v, sizeof v);
		if (!seen)
			pl_add(c, v);
	}
	*fine = f;
	*coarse = c;
	return 1;
}

EXPORT void ConfigSFASteps(double steps)
{
	g_asteps = steps;
}

EXPORT void ConfigSFRSteps(double steps)
{
	g_rsteps = steps;
}

EXPORT double GetSF2ASteps(void *sf)
{
	Model *m = model2(sf);
	return m ? m->p.asteps : 0;
}

EXPORT double GetSF2RSteps(void *sf)
{
	Model *m = model2(sf);
	return m ? m->p.rsteps : 0;
}

/* A new container with the scalars and comment of src and no features yet. */
static Model *derive(Model *src)
{
	Model *m = obj_new(T_SF, sizeof(Model));
	m->p = src->p;
	m->p.nfeat = 0;
	m->p.ncomment = 0;
	SetSFCommentW(m, src->comment);
	return m;
}

/* Widens the feature window until it holds every feature. */
static Model *fit_window(Model *m)
{
	for (int i = 0; i < m->p.nfeat; i++)
	{
		int l = (int)floor(m->f[i].x), t = (int)floor(m->f[i].y), r = (int)ceil(m->f[i].x), b = (int)ceil(m->f[i].y);
		m->p.fwl = l < m->p.fwl ? l : m->p.fwl;
		m->p.fwt = t < m->p.fwt ? t : m->p.fwt;
		m->p.fwr = r > m->p.fwr ? r : m->p.fwr;
		m->p.fwb = b > m->p.fwb ? b : m->p.fwb;
	}
	return m;
}

EXPORT void *CreateSFCircle(double r, int threshold, int gradientType)
{
	if (!(r > 0) || gradientType < 0 || gradientType > 1)
		return NULL;
	Model *m = model_new(1, gradientType, threshold);
	int n = r < 0.5 / PI ? 1 : (int)lround(2 * PI * r);
	for (int i = 0; i < n; i++)
		add_feature(m, r * cos(2 * PI * i / n), r * sin(2 * PI * i / n), (int)lround(256.0 * i / n), 0);
	return fit_window(m);
}

EXPORT void *CreateSFSegment(double alpha, int length, int threshold, int gradientType)
{
	if (length <= 0 || gradientType < 0 || gradientType > 1)
		return NULL;
	Model *m = model_new(1, gradientType, threshold);
	double c = cos(alpha * PI / 180), s = sin(alpha * PI / 180);
	for (int i = 0; i < length; i++)
	{
		double t = i - (length - 1) / 2.0;
		add_feature(m, t * c, t * s, (int)lround((alpha + 90) * 256 / 360), 0);
	}
	return fit_window(m);
}

EXPORT void *CreateDuplicateSF(void *sf)
{
	Model *src = model(sf), *m = src ? derive(src) : NULL;
	for (int i = 0; m && i < src->p.nfeat; i++)
		add_feature(m, src->f[i].x, src->f[i].y, src->f[i].dir, src->f[i].cls);
	return m;
}

EXPORT void *CreateTranslatedSF(void *sf, int dx, int dy)
{
	Model *m = CreateDuplicateSF(sf);
	for (int i = 0; m && i < m->p.nfeat; i++)
	{
		m->f[i].x += dx;
		m->f[i].y += dy;
	}
	if (m)
	{
		m->p.fwl += dx;
		m->p.fwr += dx;
		m->p.fwt += dy;
		m->p.fwb += dy;
	}
	return m;
}

typedef struct { double a11, a12, a21, a22; } Matrix;

/* Offsets go through the matrix; a direction, the normal of an edge, goes through its inverse
 * transposed, so that it stays normal to the transformed edge. */
EXPORT void *CreateTransformedSF(void *sf, Matrix t)
{
	Model *m = CreateDuplicateSF(sf);
	double sign = t.a11 * t.a22 - t.a12 * t.a21 < 0 ? -1 : 1;
	for (int i = 0; m && i < m->p.nfeat; i++)
	{
		Feature *f = &m->f[i];
		double x = f->x, y = f->y, nx = cos(f->dir * PI / 128), ny = sin(f->dir * PI / 128);
		f->x = t.a11 * x + t.a12 * y;
		f->y = t.a21 * x + t.a22 * y;
		f->dir = direction(sign * (t.a22 * nx - t.a21 * ny), sign * (t.a11 * ny - t.a12 * nx));
	}
	return m ? fit_window(m) : NULL;
}

EXPORT void *CreateContrastReversedSF(void *sf)
{
	Model *m = CreateDuplicateSF(sf);
	for (int i = 0; m && i < m->p.nfeat; i++)
		m->f[i].dir = (m->f[i].dir + 128) & 255;
	return m;
}

/* numAccus * numPerAccu copies turned from alpha0 to alpha1 degrees, ends included; class k
 * holds copies k * numPerAccu .. (k + 1) * numPerAccu - 1. */
EXPORT void *CreateRSymmetricSF(void *sf, double alpha0, double alpha1, int numAccus, int numPerAccu)
{
	Model *src = model(sf);
	if (!src || numAccus <= 0 || numPerAccu <= 0)
		return NULL;
	Model *m = derive(src);
	int n = numAccus * numPerAccu;
	m->p.classes = numAccus;
	for (int k = 0; k < n; k++)
	{
		double a = n > 1 ? alpha0 + (alpha1 - alpha0) * k / (n - 1) : alpha0;
		double c = cos(a * PI / 180), s = sin(a * PI / 180);
		for (int i = 0; i < src->p.nfeat; i++)
		{
			Feature *f = &src->f[i];
			add_feature(m, c * f->x - s * f->y, s * f->x + c * f->y, f->dir + (int)lround(a * 256 / 360), k / numPerAccu);
		}
	}
	return fit_window(m);
}

EXPORT void *CreateSelectedSF(void *sf, int number)
{
	Model *src = model(sf);
	if (!src || number < 0 || number >= src->p.classes)
		return NULL;
	Model *m = derive(src);
	m->p.classes = 1;
	for (int i = 0; i < src->p.nfeat; i++)
		if (src->f[i].cls == number)
			add_feature(m, src->f[i].x, src->f[i].y, src->f[i].dir, 0);
	return m;
}

EXPORT void *DeleteSFFeatures(void *sf, int left, int top, int right, int bottom)
{
	Model *src = model(sf), *m = src ? derive(src) : NULL;
	for (int i = 0; m && i < src->p.nfeat; i++)
	{
		Feature *f = &src->f[i];
		if (f->x < left || f->x > right || f->y < top || f->y > bottom)
			add_feature(m, f->x, f->y, f->dir, f->cls);
	}
	return m;
}

/* Both feature lists in sf1's window; sf2's classes follow sf1's when they are concatenated. */
static void *combine(void *sf1, void *sf2, int concatenate)
{
	Model *a = model(sf1), *b = model(sf2);
	if (!a || !b || a->p.fwl != b->p.fwl || a->p.fwt != b->p.fwt || a->p.fwr != b->p.fwr || a->p.fwb != b->p.fwb)
		return NULL;
	Model *m = CreateDuplicateSF(a);
	int shift = concatenate ? a->p.classes : 0;
	for (int i = 0; i < b->p.nfeat; i++)
		add_feature(m, b->f[i].x, b->f[i].y, b->f[i].dir, b->f[i].cls + shift);
	m->p.classes = b->p.classes + shift > a->p.classes ? b->p.classes + shift : a->p.classes;
	return m;
}

EXPORT void *MergeSF(void *sf1, void *sf2)
{
	return combine(sf1, sf2, 0);
}

EXPORT void *ConcatenateSF(void *sf1, void *sf2)
{
	return combine(sf1, sf2, 1);
}

EXPORT void *GetSFImage(int classID, void *sf)
{
	Model *m = model(sf);
	if (!m || classID < 0 || classID >= m->p.classes)
		return NULL;
	int w = m->p.fwr - m->p.fwl + 1, h = m->p.fwb - m->p.fwt + 1;
	Img *img = img_new(w, h, 1);
	for (int i = 0; img && i < m->p.nfeat; i++)
	{
		long x = lround(m->f[i].x) - m->p.fwl, y = lround(m->f[i].y) - m->p.fwt;
		if (m->f[i].cls == classID && x >= 0 && x < w && y >= 0 && y < h)
			img->data[y * w + x] = 255;
	}
	return img;
}

EXPORT int SFGradHistogram(void *image, int index, int left, int top, int right, int bottom, int filterType, int *histogram)
{
	Img *img = obj_check(image, T_IMG);
	if (!img_plane(img, index) || filterType < 0 || filterType > 3)
		return 0;
	int n, counts[256] = { 0 };
	Edge *e = edges(img, index, filterType, 0, left, top, right, bottom, &n);
	for (int i = 0; i < n; i++)
		counts[e[i].dir]++;
	for (int i = 0; i < 256; i++)
		histogram[i] = n ? (int)lround(counts[i] * 100.0 * 256 / n) : 0;
	free(e);
	return 1;
}

EXPORT int GetSF2EdgeImage(void *image, int index, void **out)
{
	Img *img = obj_check(image, T_IMG);
	*out = NULL;
	if (!img_plane(img, index))
		return 0;
	int n;
	Edge *e = edges(img, index, model_filter(1), 0, 0, 0, img->w - 1, img->h - 1, &n);
	Img *o = img_new(img->w, img->h, 1);
	for (int i = 0; i < n; i++)
		o->data[e[i].y * img->w + e[i].x] = e[i].mag > 255 ? 255 : (uint8_t)lround(e[i].mag);
	free(e);
	*out = o;
	return 1;
}

/* Each plane: the 3x3 mean (of the pixels inside the image) at every second pixel. */
EXPORT int PyramidFilter(void *image, void **out)
{
	Img *img = obj_check(image, T_IMG);
	*out = NULL;
	if (!img || img->w < 2 || img->h < 2)
		return 0;
	Img *o = img_new(img->w / 2, img->h / 2, img->planes);
	for (int p = 0; p < img->planes; p++)
		for (int y = 0; y < o->h; y++)
			for (int x = 0; x < o->w; x++)
			{
				int sum = 0, count = 0;
				for (int v = 2 * y - 1; v <= 2 * y + 1; v++)
					for (int u = 2 * x - 1; u <= 2 * x + 1; u++)
						if (u >= 0 && u < img->w && v >= 0 && v < img->h)
						{
							sum += img_plane(img, p)[v * img->w + u];
							count++;
						}
				img_plane(o, p)[y * o->w + x] = (uint8_t)((sum + count / 2) / count);
			}
	*out = o;
	return 1;
}
