/*
 * Stand-in for the Windows desktop's User32.dll (mouse and keyboard), built as libUser32.so,
 * which Mono loads for DllImport("User32.dll"). The cursor is kept in memory and starts at 0,0;
 * a key reads as held down when its decimal code is listed in the environment variable
 * USER32_KEYS_DOWN and as toggled on when listed in USER32_KEYS_TOGGLED (comma separated).
 */
#include <stdlib.h>
#include <string.h>

typedef struct
{
	int x, y;
} POINT;

static POINT cursor;

void SetCursorPos(int x, int y)
{
	cursor.x = x;
	cursor.y = y;
}

void GetCursorPos(POINT *p)
{
	*p = cursor;
}

static int listed(const char *var, int vk)
{
	const char *s = getenv(var);
	while (s != NULL && *s != '\0')
	{
		char *end;
		long v = strtol(s, &end, 10);
		if (end != s && v == vk) return 1;
		s = strchr(end, ',');
		if (s != NULL) s++;
	}
	return 0;
}

unsigned char GetKeyState(unsigned char vk)
{
	return (listed("USER32_KEYS_DOWN", vk) ? 0x80 : 0) | (listed("USER32_KEYS_TOGGLED", vk) ? 0x01 : 0);
}
