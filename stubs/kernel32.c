/* Stand-in for Windows' kernel32, built into libkernel32.so: the one call the plug-in makes,
   GetPrivateProfileString, which reads key=value under [section] of an INI file. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
	char *e;

	while (isspace((unsigned char)*s))
		s++;
	e = s + strlen(s);
	while (e > s && isspace((unsigned char)e[-1]))
		*--e = 0;
	return s;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buffer, int size, const char *file)
{
	char line[1024], *s, *eq;
	const char *value = def;
	int in = 0, n;
	FILE *f = fopen(file, "r");

	while (f && fgets(line, sizeof line, f))
	{
		s = trim(line);
		if (*s == '[')
		{
			s[strcspn(s, "]")] = 0;
			in = !strcasecmp(trim(s + 1), section);
		}
		else if (in && (eq = strchr(s, '=')))
		{
			*eq = 0;
			if (!strcasecmp(trim(s), key))
			{
				value = trim(eq + 1);
				break;
			}
		}
	}
	n = strlen(value);
	if (n > size - 1)
		n = size - 1;
	memcpy(buffer, value, n);
	buffer[n] = 0;
	if (f)
		fclose(f);
	return n;
}
