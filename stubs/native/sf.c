/* Stand-in for the native SF library, which can't be had here: models of a shape made of
 * gradient features, their search by voting, and their files. */
#include <stdlib.h>
#include "sf.h"

/* One feature: offset from the hot spot, direction in 256 steps a full turn, class. */
typedef struct { double x, y; int dir, cls; } Feature;

typedef struct
{
	Obj hdr;
	Feature *f;
	uint16_t *comment;
} Model;

void model_free(void *model)
{
	Model *m = model;
	free(m->f);
	free(m->comment);
}
