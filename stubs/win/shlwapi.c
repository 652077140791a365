/*
 * Stand-in for shlwapi.dll under Mono: StrCmpLogicalW, the natural order of Explorer,
 * in which runs of digits compare as numbers and letters ignore case.
 */
#include <stdint.h>
#include <wctype.h>

static int digit(uint16_t c) { return c >= '0' && c <= '9'; }

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
	while (*a && *b) {
		if (digit(*a) && digit(*b)) {
			while (*a == '0') a++;
			while (*b == '0') b++;
			const uint16_t *ea = a, *eb = b;
			while (digit(*ea)) ea++;
			while (digit(*eb)) eb++;
			/* The longer run without leading zeros is the larger number. */
			if (ea - a != eb - b) return ea - a < eb - b ? -1 : 1;
			for (; a < ea; a++, b++)
				if (*a != *b) return *a < *b ? -1 : 1;
			continue;
		}
		wint_t x = towlower(*a), y = towlower(*b);
		if (x != y) return x < y ? -1 : 1;
		a++; b++;
	}
	return *a ? 1 : *b ? -1 : 0;
}
