/*
 * A stand-in written for this project, not the meshoptimizer library. It exports the one function
 * the reduce tool calls, meshopt_simplifyWithAttributes, with that library's C signature, option
 * bits and vertex lock bits, and simplifies on its own terms:
 *
 * - Corners at exactly the same position are welded into one point; each copy keeps its own
 *   attributes (a "wedge"). Points are classed once: free, on a border (one open outline through
 *   it), on an attribute seam (one seam line through it), or fixed (locked by the caller, or where
 *   the surface is too tangled to move safely).
 * - Every point carries an area-weighted quadric of the planes of its triangles, plus planes that
 *   hold borders and seams in place; every wedge carries a quadric of how its attributes vary over
 *   its triangles. A point is only ever collapsed onto a neighbouring point (half-edge collapse), so
 *   no new positions or attribute values are made.
 * - Work runs in passes: each pass scores every allowed collapse, sorts them, and applies the
 *   cheapest ones whose neighbourhoods don't overlap, until the triangle target or the error limit
 *   is reached. Collapses that flip a triangle or would join two surfaces are refused.
 *
 * Options honoured: LockBorder (1), ErrorAbsolute (4), Regularize (16), Permissive (32),
 * RegularizeLight (64). Sparse (2) only speeds up the real library and changes nothing here; Prune
 * (8) is not done. Lock bits: 1 fixes a vertex, 2 keeps a seam vertex on its seam when Permissive
 * is set. Errors are the square root of the mean quadric error, in units of the mesh's largest
 * extent unless ErrorAbsolute is set.
 */
#include <math.h>
#include <stddef.h>
#include <stdlib.h>
#include <string.h>

#if defined(_WIN32)
#define MESHOPT_EXPORT __declspec(dllexport)
#else
#define MESHOPT_EXPORT __attribute__((visibility("default")))
#endif

enum
{
	OptLockBorder = 1,
	OptErrorAbsolute = 4,
	OptRegularize = 16,
	OptPermissive = 32,
	OptRegularizeLight = 64,
};

enum
{
	VertexLock = 1,
	VertexProtect = 2,
};

enum
{
	KindFree,
	KindBorder,
	KindSeam,
	KindFixed,
};

#define NONE 0xffffffffu
/* Quadric layout: a00 a01 a02 a11 a12 a22 b0 b1 b2 c weight. */
#define QSIZE 11
#define BORDER_WEIGHT 4.0

typedef struct
{
	double key, err, len;
	unsigned u, v;
} Candidate;

typedef struct
{
	size_t nv, na, aqsize;
	double* px;
	float* attr;
	unsigned* pos;
	unsigned* ring;
	unsigned char* kind;
	double* pq;
	double* aq;
	unsigned* tri;
	size_t ntri;
	unsigned* off;
	unsigned* adj;
	unsigned* mark;
	unsigned* mark2;
	unsigned stamp;
	unsigned char* touched;
	unsigned* map;
	double regularize;
} Ctx;

static unsigned hash32(unsigned h)
{
	h ^= h >> 16;
	h *= 0x85ebca6bu;
	h ^= h >> 13;
	h *= 0xc2b2ae35u;
	h ^= h >> 16;
	return h;
}

static unsigned float_bits(float f)
{
	unsigned u;
	if (f == 0.f)
		f = 0.f; /* -0 and 0 weld together */
	memcpy(&u, &f, 4);
	return u;
}

static void quadric_add_plane(double* q, double nx, double ny, double nz, double d, double w)
{
	q[0] += w * nx * nx;
	q[1] += w * nx * ny;
	q[2] += w * nx * nz;
	q[3] += w * ny * ny;
	q[4] += w * ny * nz;
	q[5] += w * nz * nz;
	q[6] += w * d * nx;
	q[7] += w * d * ny;
	q[8] += w * d * nz;
	q[9] += w * d * d;
	q[10] += w;
}

static double quadric_eval(const double* q, const double* p)
{
	double x = p[0], y = p[1], z = p[2];
	return q[0] * x * x + q[3] * y * y + q[5] * z * z + 2 * (q[1] * x * y + q[2] * x * z + q[4] * y * z) +
	       2 * (q[6] * x + q[7] * y + q[8] * z) + q[9];
}

static void cross(double* r, const double* a, const double* b)
{
	r[0] = a[1] * b[2] - a[2] * b[1];
	r[1] = a[2] * b[0] - a[0] * b[2];
	r[2] = a[0] * b[1] - a[1] * b[0];
}

static double dot(const double* a, const double* b)
{
	return a[0] * b[0] + a[1] * b[1] + a[2] * b[2];
}

static void sub(double* r, const double* a, const double* b)
{
	r[0] = a[0] - b[0];
	r[1] = a[1] - b[1];
	r[2] = a[2] - b[2];
}

/* Attribute error of one wedge's quadric when its corner moves to p and takes attributes s. */
static double attribute_eval(const Ctx* c, unsigned w, const double* p, const float* s)
{
	const double* q = c->aq + (size_t)w * c->aqsize;
	double e = quadric_eval(q, p), ss = 0;
	for (size_t k = 0; k < c->na; ++k)
	{
		const double* g = q + QSIZE + k * 4;
		e -= 2 * s[k] * (g[0] * p[0] + g[1] * p[1] + g[2] * p[2] + g[3]);
		ss += (double)s[k] * s[k];
	}
	return e + q[10] * ss;
}

/* Returns the corner (0-2) of triangle t at position p, or -1. */
static int corner_at(const Ctx* c, size_t t, unsigned p)
{
	for (int i = 0; i < 3; ++i)
		if (c->pos[c->tri[t * 3 + i]] == p)
			return i;
	return -1;
}

static void build_adjacency(Ctx* c)
{
	memset(c->off, 0, (c->nv + 1) * sizeof(unsigned));
	for (size_t i = 0; i < c->ntri * 3; ++i)
		c->off[c->pos[c->tri[i]] + 1]++;
	for (size_t v = 0; v < c->nv; ++v)
		c->off[v + 1] += c->off[v];
	unsigned* fill = c->map; /* borrowed as a cursor; map is reset below */
	memcpy(fill, c->off, c->nv * sizeof(unsigned));
	for (size_t t = 0; t < c->ntri; ++t)
		for (int i = 0; i < 3; ++i)
			c->adj[fill[c->pos[c->tri[t * 3 + i]]]++] = (unsigned)t;
	for (size_t v = 0; v < c->nv; ++v)
		c->map[v] = NONE;
}

/*
 * Checks whether point u may collapse onto neighbouring point v. On success fills c->map for u's
 * live wedges and returns 1 with the error and the ordering key; the caller resets c->map.
 */
static int evaluate(Ctx* c, unsigned u, unsigned v, double* err, double* key, int* removed)
{
	int kind = c->kind[u];
	if (kind == KindFixed)
		return 0;
	unsigned shared[2];
	int nshared = 0;
	for (unsigned i = c->off[u]; i < c->off[u + 1]; ++i)
		if (corner_at(c, c->adj[i], v) >= 0)
		{
			if (nshared == 2)
				return 0;
			shared[nshared++] = c->adj[i];
		}
	if (kind == KindBorder && nshared != 1)
		return 0;
	if (kind == KindFree && nshared != 2)
		return 0;
	if (kind == KindSeam)
	{
		if (nshared != 2 || (c->kind[v] != KindSeam && c->kind[v] != KindFixed))
			return 0;
		unsigned w0 = c->tri[shared[0] * 3 + corner_at(c, shared[0], u)];
		unsigned w1 = c->tri[shared[1] * 3 + corner_at(c, shared[1], u)];
		if (w0 == w1)
			return 0; /* not along the seam */
	}

	/* Links: the points next to both u and v must be exactly the far corners of the shared
	 * triangles, otherwise the collapse would glue two surfaces together. */
	unsigned s1 = ++c->stamp, s2 = ++c->stamp;
	for (unsigned i = c->off[v]; i < c->off[v + 1]; ++i)
		for (int k = 0; k < 3; ++k)
			c->mark[c->pos[c->tri[c->adj[i] * 3 + k]]] = s1;
	int common = 0;
	for (unsigned i = c->off[u]; i < c->off[u + 1]; ++i)
		for (int k = 0; k < 3; ++k)
		{
			unsigned p = c->pos[c->tri[c->adj[i] * 3 + k]];
			if (p == u || p == v || c->mark2[p] == s2)
				continue;
			c->mark2[p] = s2;
			if (c->mark[p] == s1)
				common++;
		}
	if (common != nshared)
		return 0;

	/* Flips, and the worst triangle shape after the move (for regularizing). */
	const double* pv = c->px + (size_t)v * 3;
	double qmin = 1;
	for (unsigned i = c->off[u]; i < c->off[u + 1]; ++i)
	{
		size_t t = c->adj[i];
		if (corner_at(c, t, v) >= 0)
			continue;
		const double* p[3];
		const double* pn[3];
		for (int k = 0; k < 3; ++k)
		{
			unsigned w = c->tri[t * 3 + k];
			p[k] = c->px + (size_t)w * 3;
			pn[k] = c->pos[w] == u ? pv : p[k];
		}
		double e1[3], e2[3], e3[3], n0[3], n1[3];
		sub(e1, p[1], p[0]);
		sub(e2, p[2], p[0]);
		cross(n0, e1, e2);
		sub(e1, pn[1], pn[0]);
		sub(e2, pn[2], pn[0]);
		sub(e3, pn[2], pn[1]);
		cross(n1, e1, e2);
		double l0 = sqrt(dot(n0, n0)), l1 = sqrt(dot(n1, n1));
		if (l0 > 1e-20 && dot(n0, n1) <= 0.25 * l0 * l1)
			return 0;
		double edges = dot(e1, e1) + dot(e2, e2) + dot(e3, e3);
		double q = edges > 0 ? 2 * sqrt(3.0) * l1 / edges : 0;
		if (q < qmin)
			qmin = q;
	}

	/* Where each of u's wedges goes: the wedge of v it shares a triangle with, else the nearest
	 * wedge of v by attributes (only when seams may be crossed). */
	double total = quadric_eval(c->pq + (size_t)u * QSIZE, pv);
	unsigned w = u;
	do
	{
		unsigned target = NONE;
		int live = 0;
		for (unsigned i = c->off[u]; i < c->off[u + 1] && target == NONE; ++i)
		{
			size_t t = c->adj[i];
			int a = -1;
			for (int k = 0; k < 3; ++k)
				if (c->tri[t * 3 + k] == w)
					a = k;
			if (a < 0)
				continue;
			live = 1;
			int b = corner_at(c, t, v);
			if (b >= 0)
				target = c->tri[t * 3 + b];
		}
		if (live && target == NONE)
		{
			if (kind == KindSeam)
				goto refuse;
			double best = INFINITY;
			for (unsigned i = c->off[v]; i < c->off[v + 1]; ++i)
			{
				unsigned x = c->tri[c->adj[i] * 3 + corner_at(c, c->adj[i], v)];
				double d = 0;
				for (size_t k = 0; k < c->na; ++k)
				{
					double g = (double)c->attr[(size_t)x * c->na + k] - c->attr[(size_t)w * c->na + k];
					d += g * g;
				}
				if (d < best)
					best = d, target = x;
			}
		}
		if (live)
		{
			c->map[w] = target;
			if (c->na)
				total += attribute_eval(c, w, pv, c->attr + (size_t)target * c->na);
		}
		w = c->ring[w];
	} while (w != u);

	double weight = c->pq[(size_t)u * QSIZE + 10];
	if (weight > 0)
		total /= weight;
	*err = sqrt(total > 0 ? total : 0);
	*key = *err + c->regularize * (1 - qmin);
	*removed = nshared;
	return 1;

refuse:
	w = u;
	do
	{
		c->map[w] = NONE;
		w = c->ring[w];
	} while (w != u);
	return 0;
}

static void reset_map(Ctx* c, unsigned u)
{
	unsigned w = u;
	do
	{
		c->map[w] = NONE;
		w = c->ring[w];
	} while (w != u);
}

static int compare_candidates(const void* a, const void* b)
{
	const Candidate* x = (const Candidate*)a;
	const Candidate* y = (const Candidate*)b;
	if (x->key != y->key)
		return x->key < y->key ? -1 : 1;
	if (x->len != y->len)
		return x->len < y->len ? -1 : 1;
	if (x->u != y->u)
		return x->u < y->u ? -1 : 1;
	return x->v < y->v ? -1 : x->v > y->v;
}

typedef struct
{
	unsigned a, b, wa, wb;
	int count, seam;
} Edge;

/* Counts triangles per welded edge and marks edges whose two sides use different wedges. */
static Edge* count_edges(const Ctx* c, size_t* capacity)
{
	size_t cap = 16;
	while (cap < c->ntri * 6)
		cap *= 2;
	Edge* table = (Edge*)malloc(cap * sizeof(Edge));
	if (!table)
		return NULL;
	for (size_t i = 0; i < cap; ++i)
		table[i].a = NONE;
	for (size_t t = 0; t < c->ntri; ++t)
		for (int k = 0; k < 3; ++k)
		{
			unsigned wa = c->tri[t * 3 + k], wb = c->tri[t * 3 + (k + 1) % 3];
			unsigned a = c->pos[wa], b = c->pos[wb];
			if (a == b)
				continue;
			if (a > b)
			{
				unsigned s = a;
				a = b, b = s;
				s = wa, wa = wb, wb = s;
			}
			size_t h = hash32(a * 0x9e3779b1u ^ hash32(b)) & (cap - 1);
			while (table[h].a != NONE && (table[h].a != a || table[h].b != b))
				h = (h + 1) & (cap - 1);
			Edge* e = &table[h];
			if (e->a == NONE)
			{
				e->a = a, e->b = b, e->wa = wa, e->wb = wb, e->count = 1, e->seam = 0;
			}
			else
			{
				e->count++;
				if (e->wa != wa || e->wb != wb)
					e->seam = 1;
			}
		}
	*capacity = cap;
	return table;
}

static Edge* find_edge(Edge* table, size_t cap, unsigned a, unsigned b)
{
	if (a > b)
	{
		unsigned s = a;
		a = b, b = s;
	}
	size_t h = hash32(a * 0x9e3779b1u ^ hash32(b)) & (cap - 1);
	while (table[h].a != NONE && (table[h].a != a || table[h].b != b))
		h = (h + 1) & (cap - 1);
	return table[h].a == NONE ? NULL : &table[h];
}

static size_t simplify(Ctx* c, const float* positions, size_t positions_stride, const float* attributes,
    size_t attributes_stride, const float* weights, const unsigned char* lock, size_t target, float target_error,
    unsigned options, float* result_error)
{
	size_t nv = c->nv, na = c->na;
	size_t pstride = positions_stride / sizeof(float), astride = attributes_stride / sizeof(float);

	/* Positions scaled into a unit box, so errors are relative to the largest extent. */
	unsigned char* used = c->touched;
	memset(used, 0, nv);
	for (size_t i = 0; i < c->ntri * 3; ++i)
		used[c->tri[i]] = 1;
	double lo[3] = {INFINITY, INFINITY, INFINITY}, hi[3] = {-INFINITY, -INFINITY, -INFINITY};
	for (size_t v = 0; v < nv; ++v)
		if (used[v])
			for (int k = 0; k < 3; ++k)
			{
				double x = positions[v * pstride + k];
				lo[k] = x < lo[k] ? x : lo[k];
				hi[k] = x > hi[k] ? x : hi[k];
			}
	double extent = 0;
	for (int k = 0; k < 3; ++k)
		if (hi[k] - lo[k] > extent)
			extent = hi[k] - lo[k];
	double scale = extent > 0 ? extent : 1;
	for (size_t v = 0; v < nv; ++v)
		for (int k = 0; k < 3; ++k)
			c->px[v * 3 + k] = used[v] ? (positions[v * pstride + k] - lo[k]) / scale : 0;
	for (size_t v = 0; v < nv; ++v)
		for (size_t k = 0; k < na; ++k)
			c->attr[v * na + k] = attributes[v * astride + k] * weights[k];

	/* Weld used vertices at exactly equal positions; ring links the wedges of one point. */
	size_t cap = 16;
	while (cap < nv * 2)
		cap *= 2;
	unsigned* table = (unsigned*)malloc(cap * sizeof(unsigned));
	if (!table)
		return 0;
	memset(table, 0xff, cap * sizeof(unsigned));
	for (size_t v = 0; v < nv; ++v)
	{
		c->pos[v] = (unsigned)v;
		c->ring[v] = (unsigned)v;
		if (!used[v])
			continue;
		const float* p = positions + v * pstride;
		unsigned h = hash32(float_bits(p[0]) ^ hash32(float_bits(p[1]) ^ hash32(float_bits(p[2])))) & (cap - 1);
		for (;;)
		{
			unsigned o = table[h];
			if (o == NONE)
			{
				table[h] = (unsigned)v;
				break;
			}
			const float* q = positions + (size_t)o * pstride;
			if (q[0] == p[0] && q[1] == p[1] && q[2] == p[2])
			{
				c->pos[v] = o;
				c->ring[v] = c->ring[o];
				c->ring[o] = (unsigned)v;
				break;
			}
			h = (h + 1) & (cap - 1);
		}
	}
	free(table);

	/* Drop triangles that are already degenerate at point level. */
	size_t live = 0;
	for (size_t t = 0; t < c->ntri; ++t)
	{
		unsigned a = c->tri[t * 3], b = c->tri[t * 3 + 1], d = c->tri[t * 3 + 2];
		if (c->pos[a] == c->pos[b] || c->pos[b] == c->pos[d] || c->pos[a] == c->pos[d])
			continue;
		c->tri[live * 3] = a, c->tri[live * 3 + 1] = b, c->tri[live * 3 + 2] = d;
		live++;
	}
	c->ntri = live;

	size_t ecap = 0;
	Edge* edges = count_edges(c, &ecap);
	if (!edges)
		return 0;

	/* Plane quadrics per point, attribute quadrics per wedge, border and seam planes. */
	memset(c->pq, 0, nv * QSIZE * sizeof(double));
	if (na)
		memset(c->aq, 0, nv * c->aqsize * sizeof(double));
	for (size_t t = 0; t < c->ntri; ++t)
	{
		unsigned w[3] = {c->tri[t * 3], c->tri[t * 3 + 1], c->tri[t * 3 + 2]};
		const double* p[3] = {c->px + w[0] * 3, c->px + w[1] * 3, c->px + w[2] * 3};
		double e1[3], e2[3], n[3];
		sub(e1, p[1], p[0]);
		sub(e2, p[2], p[0]);
		cross(n, e1, e2);
		double nn = dot(n, n), len = sqrt(nn);
		if (len <= 1e-30)
			continue;
		double area = len * 0.5, un[3] = {n[0] / len, n[1] / len, n[2] / len};
		double d = -dot(un, p[0]);
		for (int k = 0; k < 3; ++k)
			quadric_add_plane(c->pq + (size_t)c->pos[w[k]] * QSIZE, un[0], un[1], un[2], d, area);
		for (int k = 0; k < 3; ++k)
		{
			unsigned a = c->pos[w[k]], b = c->pos[w[(k + 1) % 3]];
			Edge* e = find_edge(edges, ecap, a, b);
			if (!e || !(e->count == 1 || (e->count == 2 && e->seam)))
				continue;
			double ed[3], m[3];
			sub(ed, p[(k + 1) % 3], p[k]);
			cross(m, ed, un);
			double ml = sqrt(dot(m, m));
			if (ml <= 1e-30)
				continue;
			m[0] /= ml, m[1] /= ml, m[2] /= ml;
			double md = -dot(m, p[k]), wgt = dot(ed, ed) * BORDER_WEIGHT;
			quadric_add_plane(c->pq + (size_t)a * QSIZE, m[0], m[1], m[2], md, wgt);
			quadric_add_plane(c->pq + (size_t)b * QSIZE, m[0], m[1], m[2], md, wgt);
		}
		if (!na)
			continue;
		/* Gradient of each attribute over the triangle: s(x) = g.x + d. */
		double g2[3], g3[3];
		cross(g2, e2, n);
		cross(g3, n, e1);
		for (int k = 0; k < 3; ++k)
			g2[k] /= nn, g3[k] /= nn;
		for (size_t k = 0; k < na; ++k)
		{
			double s0 = c->attr[w[0] * na + k], s1 = c->attr[w[1] * na + k], s2 = c->attr[w[2] * na + k];
			double g[3] = {(s1 - s0) * g2[0] + (s2 - s0) * g3[0], (s1 - s0) * g2[1] + (s2 - s0) * g3[1],
			    (s1 - s0) * g2[2] + (s2 - s0) * g3[2]};
			double gd = s0 - dot(g, p[0]);
			for (int j = 0; j < 3; ++j)
			{
				double* q = c->aq + (size_t)w[j] * c->aqsize;
				q[0] += area * g[0] * g[0];
				q[1] += area * g[0] * g[1];
				q[2] += area * g[0] * g[2];
				q[3] += area * g[1] * g[1];
				q[4] += area * g[1] * g[2];
				q[5] += area * g[2] * g[2];
				q[6] += area * gd * g[0];
				q[7] += area * gd * g[1];
				q[8] += area * gd * g[2];
				q[9] += area * gd * gd;
				double* gq = q + QSIZE + k * 4;
				gq[0] += area * g[0];
				gq[1] += area * g[1];
				gq[2] += area * g[2];
				gq[3] += area * gd;
			}
		}
		for (int j = 0; j < 3; ++j)
			c->aq[(size_t)w[j] * c->aqsize + 10] += area;
	}

	/* Class each point. */
	int* borders = (int*)calloc(nv, sizeof(int));
	int* seams = (int*)calloc(nv, sizeof(int));
	unsigned char* tangled = (unsigned char*)calloc(nv, 1);
	if (!borders || !seams || !tangled)
	{
		free(borders), free(seams), free(tangled), free(edges);
		return 0;
	}
	for (size_t i = 0; i < ecap; ++i)
	{
		Edge* e = &edges[i];
		if (e->a == NONE)
			continue;
		if (e->count == 1)
			borders[e->a]++, borders[e->b]++;
		else if (e->count > 2)
			tangled[e->a] = tangled[e->b] = 1;
		else if (e->seam)
			seams[e->a]++, seams[e->b]++;
	}
	for (size_t v = 0; v < nv; ++v)
	{
		if (c->pos[v] != v)
			continue;
		int locked = 0, protect = 0, multi = c->ring[v] != v;
		unsigned w = (unsigned)v;
		do
		{
			if (lock)
				locked |= lock[w] & VertexLock, protect |= lock[w] & VertexProtect;
			w = c->ring[w];
		} while (w != v);
		int kind = KindFree;
		if (locked || tangled[v] || (borders[v] != 0 && borders[v] != 2) || ((options & OptLockBorder) && borders[v]))
			kind = KindFixed;
		else if (multi && (!(options & OptPermissive) || protect))
			kind = borders[v] == 0 && seams[v] == 2 ? KindSeam : KindFixed;
		else if (borders[v] == 2)
			kind = KindBorder;
		c->kind[v] = (unsigned char)kind;
	}
	free(borders), free(seams), free(tangled), free(edges);

	double limit = (options & OptErrorAbsolute) ? target_error / scale : target_error;
	int sorted_by_error = c->regularize == 0;
	double reached = 0;
	Candidate* cands = (Candidate*)malloc(c->ntri * 3 * sizeof(Candidate) + sizeof(Candidate));
	if (!cands)
		return 0;
	for (size_t v = 0; v < nv; ++v)
		c->map[v] = NONE;

	while (c->ntri * 3 > target)
	{
		build_adjacency(c);
		size_t ncand = 0;
		for (size_t t = 0; t < c->ntri; ++t)
			for (int k = 0; k < 3; ++k)
			{
				unsigned a = c->pos[c->tri[t * 3 + k]], b = c->pos[c->tri[t * 3 + (k + 1) % 3]];
				if (c->kind[a] == KindFixed && c->kind[b] == KindFixed)
					continue;
				/* An inner edge is met from both its triangles; score it from one. */
				int count = 0;
				for (unsigned i = c->off[a]; i < c->off[a + 1]; ++i)
					count += corner_at(c, c->adj[i], b) >= 0;
				if (count == 2 && a > b)
					continue;
				Candidate best;
				int found = 0;
				for (int dir = 0; dir < 2; ++dir)
				{
					unsigned u = dir ? b : a, v = dir ? a : b;
					double err, key;
					int removed;
					if (!evaluate(c, u, v, &err, &key, &removed))
						continue;
					reset_map(c, u);
					if (!found || key < best.key)
					{
						double d[3];
						sub(d, c->px + (size_t)u * 3, c->px + (size_t)v * 3);
						best.key = key, best.err = err, best.len = dot(d, d), best.u = u, best.v = v;
						found = 1;
					}
				}
				if (found)
					cands[ncand++] = best;
			}
		if (!ncand)
			break;
		qsort(cands, ncand, sizeof(Candidate), compare_candidates);

		memset(c->touched, 0, nv);
		size_t collapses = 0, count = c->ntri;
		for (size_t i = 0; i < ncand && count * 3 > target; ++i)
		{
			Candidate* cd = &cands[i];
			if (cd->err > limit)
			{
				if (sorted_by_error)
					break;
				continue;
			}
			unsigned u = cd->u, v = cd->v;
			if (c->touched[u] || c->touched[v])
				continue;
			double err, key;
			int removed;
			if (!evaluate(c, u, v, &err, &key, &removed))
				continue;
			/* Move u's wedges onto v's and hand their quadrics over. */
			unsigned w = u;
			do
			{
				unsigned target_wedge = c->map[w];
				if (target_wedge != NONE && na)
				{
					double* from = c->aq + (size_t)w * c->aqsize;
					double* to = c->aq + (size_t)target_wedge * c->aqsize;
					for (size_t k = 0; k < c->aqsize; ++k)
						to[k] += from[k];
				}
				w = c->ring[w];
			} while (w != u);
			for (size_t k = 0; k < QSIZE; ++k)
				c->pq[(size_t)v * QSIZE + k] += c->pq[(size_t)u * QSIZE + k];
			for (unsigned j = c->off[u]; j < c->off[u + 1]; ++j)
				for (int k = 0; k < 3; ++k)
				{
					unsigned* corner = &c->tri[c->adj[j] * 3 + k];
					c->touched[c->pos[*corner]] = 1;
					if (c->pos[*corner] == u)
						*corner = c->map[*corner];
				}
			reset_map(c, u);
			c->touched[v] = 1;
			count -= (size_t)removed;
			collapses++;
			if (err > reached)
				reached = err;
		}

		/* Keep only triangles that still span three points. */
		size_t kept = 0;
		for (size_t t = 0; t < c->ntri; ++t)
		{
			unsigned a = c->tri[t * 3], b = c->tri[t * 3 + 1], d = c->tri[t * 3 + 2];
			if (c->pos[a] == c->pos[b] || c->pos[b] == c->pos[d] || c->pos[a] == c->pos[d])
				continue;
			c->tri[kept * 3] = a, c->tri[kept * 3 + 1] = b, c->tri[kept * 3 + 2] = d;
			kept++;
		}
		c->ntri = kept;
		if (!collapses)
			break;
	}
	free(cands);

	if (result_error)
		*result_error = (float)((options & OptErrorAbsolute) ? reached * scale : reached);
	return c->ntri * 3;
}

MESHOPT_EXPORT size_t meshopt_simplifyWithAttributes(unsigned int* destination, const unsigned int* indices,
    size_t index_count, const float* vertex_positions, size_t vertex_count, size_t vertex_positions_stride,
    const float* vertex_attributes, size_t vertex_attributes_stride, const float* attribute_weights,
    size_t attribute_count, const unsigned char* vertex_lock, size_t target_index_count, float target_error,
    unsigned int options, float* result_error)
{
	if (result_error)
		*result_error = 0;
	if (index_count % 3 != 0 || target_index_count >= index_count || vertex_count == 0 || vertex_count >= NONE)
	{
		memmove(destination, indices, index_count * sizeof(unsigned int));
		return index_count;
	}
	Ctx c;
	memset(&c, 0, sizeof(c));
	c.nv = vertex_count;
	c.na = vertex_attributes ? attribute_count : 0;
	c.aqsize = QSIZE + 4 * c.na;
	c.ntri = index_count / 3;
	c.regularize = (options & OptRegularize) ? 1e-2 : (options & OptRegularizeLight) ? 1e-3 : 0;
	c.px = (double*)malloc(vertex_count * 3 * sizeof(double));
	c.attr = (float*)malloc(vertex_count * (c.na ? c.na : 1) * sizeof(float));
	c.pos = (unsigned*)malloc(vertex_count * sizeof(unsigned));
	c.ring = (unsigned*)malloc(vertex_count * sizeof(unsigned));
	c.kind = (unsigned char*)malloc(vertex_count);
	c.pq = (double*)malloc(vertex_count * QSIZE * sizeof(double));
	c.aq = c.na ? (double*)malloc(vertex_count * c.aqsize * sizeof(double)) : NULL;
	c.tri = (unsigned*)malloc(index_count * sizeof(unsigned));
	c.off = (unsigned*)malloc((vertex_count + 1) * sizeof(unsigned));
	c.adj = (unsigned*)malloc(index_count * sizeof(unsigned));
	c.mark = (unsigned*)calloc(vertex_count, sizeof(unsigned));
	c.mark2 = (unsigned*)calloc(vertex_count, sizeof(unsigned));
	c.touched = (unsigned char*)malloc(vertex_count);
	c.map = (unsigned*)malloc(vertex_count * sizeof(unsigned));
	size_t result = 0;
	int ok = c.px && c.attr && c.pos && c.ring && c.kind && c.pq && (c.aq || !c.na) && c.tri && c.off && c.adj &&
	         c.mark && c.mark2 && c.touched && c.map;
	if (ok)
	{
		memcpy(c.tri, indices, index_count * sizeof(unsigned int));
		result = simplify(&c, vertex_positions, vertex_positions_stride, vertex_attributes, vertex_attributes_stride,
		    attribute_weights, vertex_lock, target_index_count, target_error, options, result_error);
		ok = result > 0 || c.ntri == 0;
	}
	if (ok)
		memcpy(destination, c.tri, result * sizeof(unsigned int));
	else
	{
		memmove(destination, indices, index_count * sizeof(unsigned int));
		result = index_count;
	}
	free(c.px), free(c.attr), free(c.pos), free(c.ring), free(c.kind), free(c.pq), free(c.aq), free(c.tri);
	free(c.off), free(c.adj), free(c.mark), free(c.mark2), free(c.touched), free(c.map);
	return result;
}
