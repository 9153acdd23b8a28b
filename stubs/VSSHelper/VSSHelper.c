/*
 * Stand-in for VSSHelper.dll, the native helper over Windows' volume shadow copy.
 * Volume shadow copy is Windows' own and is not rebuilt: here a snapshot is a
 * symbolic link to the drive, numbered per snapshot, in a folder under the temp
 * dir, so files read through it are the live files, not a frozen copy.
 * Strings cross as UTF-16, as Snapshot.cs declares them (CharSet.Unicode).
 */
#include <errno.h>
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define E_FAIL ((int)0x80004005)
#define E_PATH_NOT_FOUND ((int)0x80070003)

typedef struct
{
	char drive[4096];
	char entry[4096];		/* the link; empty until Prepare made it */
	uint16_t root[4096];	/* entry and '/', in UTF-16 */
} Snapshot;

static unsigned counter;

/* Converts between encodings; out is zeroed and keeps room for its terminator. */
static void Convert(const char *to, const char *from, const void *in, size_t inBytes, void *out, size_t outBytes)
{
	iconv_t cd = iconv_open(to, from);
	char *src = (char *)in, *dst = out;
	size_t left = outBytes - sizeof(uint16_t);

	iconv(cd, &src, &inBytes, &dst, &left);
	iconv_close(cd);
}

Snapshot *NewSnapshot(const uint16_t *drive)
{
	Snapshot *snapshot = calloc(1, sizeof(Snapshot));
	size_t length = 0;

	while (drive[length] != 0)
		length++;
	Convert("UTF-8", "UTF-16LE", drive, length * sizeof(uint16_t), snapshot->drive, sizeof(snapshot->drive));
	return snapshot;
}

void DestroySnapshot(Snapshot *snapshot)
{
	if (snapshot->entry[0] != 0)
		unlink(snapshot->entry);
	free(snapshot);
}

int Prepare(Snapshot *snapshot)
{
	struct stat info;
	char folder[4096], root[4200];
	const char *temp = getenv("TMPDIR");
	int made;

	if (stat(snapshot->drive, &info) != 0 || !S_ISDIR(info.st_mode))
		return E_PATH_NOT_FOUND;

	snprintf(folder, sizeof(folder), "%s/VSSHelper", temp != NULL && temp[0] != 0 ? temp : "/tmp");
	mkdir(folder, 0777);

	/* another process may have taken a number already: take the next one */
	do
	{
		snprintf(snapshot->entry, sizeof(snapshot->entry), "%s/Snapshot%u", folder, ++counter);
		made = symlink(snapshot->drive, snapshot->entry) == 0;
	}
	while (!made && errno == EEXIST);

	if (!made)
	{
		snapshot->entry[0] = 0;
		return E_FAIL;
	}

	snprintf(root, sizeof(root), "%s/", snapshot->entry);
	Convert("UTF-16LE", "UTF-8", root, strlen(root), snapshot->root, sizeof(snapshot->root));
	return 0;
}

const uint16_t *GetVolumeRoot(Snapshot *snapshot)
{
	return snapshot->root;
}
