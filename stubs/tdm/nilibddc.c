/*
 * Stand-in for NI's TDM C DLL (nilibddc.dll): the DDC_ functions that TdmsWrapper declares for writing.
 * It keeps the groups, channels, properties and values it is given and writes them at DDC_SaveFile
 * into the file named at DDC_CreateFile, as text, one item per line:
 *
 *   TDMS-STUB 1
 *   file <type>|<application>|<version>|<title>|<author>
 *   group <group index>|<name>|<description>
 *   channel <group index>|<channel index>|<name>|<description>|<units>|<data type>
 *   property <channel index>|<name>=<value>            (timestamps as yyyy-mm-ddThh:mm:ss.mmm)
 *   values <channel index>|<count>:<value> <value> ...
 *
 * Built by the tests' project with gcc as "TDM C DLL\dev\bin\32-bit\nilibddc.dll.so" beside the tests,
 * the name under which the .NET runtime looks for TdmsWrapper's DllImport on Linux.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_ITEMS 256
#define ERR_INVALID_ARGUMENT (-6202)
#define ERR_FILE_WRITE (-6203)
#define ERR_TOO_MANY (-6204)

typedef struct { char *text; size_t length, capacity; } buffer_t;

typedef struct channel {
    int index, group, type;
    char *name, *description, *units;
    buffer_t properties;
    buffer_t values;
    long count;
} channel_t;

typedef struct group { int index; char *name, *description; struct file *file; } group_t;

typedef struct file {
    char *path, *header;
    group_t groups[MAX_ITEMS];
    channel_t channels[MAX_ITEMS];
    int group_count, channel_count;
} file_t;

static char *copy(const char *s) { return strdup(s ? s : ""); }

static void append(buffer_t *b, const char *text)
{
    size_t n = strlen(text);
    if (b->length + n + 1 > b->capacity) {
        b->capacity = (b->length + n + 1) * 2;
        b->text = realloc(b->text, b->capacity);
    }
    memcpy(b->text + b->length, text, n + 1);
    b->length += n;
}

int DDC_CreateFile(const char *path, const char *type, const char *application, const char *version,
                   const char *title, const char *author, file_t **file)
{
    if (!path || !file) return ERR_INVALID_ARGUMENT;
    file_t *f = calloc(1, sizeof(file_t));
    char header[4096];
    snprintf(header, sizeof header, "%s|%s|%s|%s|%s", type ? type : "", application ? application : "",
             version ? version : "", title ? title : "", author ? author : "");
    f->path = copy(path);
    f->header = copy(header);
    *file = f;
    return 0;
}

int DDC_AddChannelGroup(file_t *file, const char *name, const char *description, group_t **group)
{
    if (!file || !group) return ERR_INVALID_ARGUMENT;
    if (file->group_count >= MAX_ITEMS) return ERR_TOO_MANY;
    group_t *g = &file->groups[file->group_count];
    g->index = file->group_count++;
    g->name = copy(name);
    g->description = copy(description);
    g->file = file;
    *group = g;
    return 0;
}

int DDC_AddChannel(group_t *group, int type, const char *name, const char *description, const char *units, channel_t **channel)
{
    if (!group || !channel) return ERR_INVALID_ARGUMENT;
    file_t *f = group->file;
    if (f->channel_count >= MAX_ITEMS) return ERR_TOO_MANY;
    channel_t *c = &f->channels[f->channel_count];
    memset(c, 0, sizeof *c);
    c->index = f->channel_count++;
    c->group = group->index;
    c->type = type;
    c->name = copy(name);
    c->description = copy(description);
    c->units = copy(units);
    *channel = c;
    return 0;
}

static int property(channel_t *channel, const char *name, const char *value)
{
    if (!channel || !name) return ERR_INVALID_ARGUMENT;
    char line[4096];
    snprintf(line, sizeof line, "property %d|%s=%s\n", channel->index, name, value);
    append(&channel->properties, line);
    return 0;
}

int DDC_CreateChannelPropertyDouble(channel_t *channel, const char *name, double value)
{
    char text[64];
    snprintf(text, sizeof text, "%.17g", value);
    return property(channel, name, text);
}

int DDC_CreateChannelPropertyString(channel_t *channel, const char *name, const char *value)
{
    return property(channel, name, value ? value : "");
}

int DDC_CreateChannelPropertyInt32(channel_t *channel, const char *name, int value)
{
    char text[32];
    snprintf(text, sizeof text, "%d", value);
    return property(channel, name, text);
}

int DDC_CreateChannelPropertyTimestampComponents(channel_t *channel, const char *name, unsigned year, unsigned month,
                                                 unsigned day, unsigned hour, unsigned minute, unsigned second, double millisecond)
{
    char text[64];
    snprintf(text, sizeof text, "%04u-%02u-%02uT%02u:%02u:%02u.%03d", year, month, day, hour, minute, second, (int)millisecond);
    return property(channel, name, text);
}

static int append_values(channel_t *channel, int count, const void *values, int kind)
{
    if (!channel || count < 0 || (count > 0 && !values)) return ERR_INVALID_ARGUMENT;
    char text[64];
    for (int i = 0; i < count; i++) {
        if (kind == 0) snprintf(text, sizeof text, " %.17g", ((const double *)values)[i]);
        else if (kind == 1) snprintf(text, sizeof text, " %d", ((const short *)values)[i]);
        else snprintf(text, sizeof text, " %u", ((const unsigned char *)values)[i]);
        append(&channel->values, text);
    }
    channel->count += count;
    return 0;
}

/* TdmsWrapper declares one entry point for double, short and byte arrays: the channel's data type tells them apart. */
int DDC_AppendDataValues(channel_t *channel, const void *values, int count)
{
    if (!channel) return ERR_INVALID_ARGUMENT;
    int kind = channel->type == 10 ? 0 : channel->type == 2 ? 1 : 2;
    return append_values(channel, count, values, kind);
}

int DDC_SaveFile(file_t *file)
{
    if (!file) return ERR_INVALID_ARGUMENT;
    FILE *out = fopen(file->path, "w");
    if (!out) return ERR_FILE_WRITE;
    fprintf(out, "TDMS-STUB 1\nfile %s\n", file->header);
    for (int i = 0; i < file->group_count; i++)
        fprintf(out, "group %d|%s|%s\n", i, file->groups[i].name, file->groups[i].description);
    for (int i = 0; i < file->channel_count; i++) {
        channel_t *c = &file->channels[i];
        fprintf(out, "channel %d|%d|%s|%s|%s|%d\n", c->group, c->index, c->name, c->description, c->units, c->type);
        if (c->properties.text) fputs(c->properties.text, out);
        fprintf(out, "values %d|%ld:%s\n", c->index, c->count, c->values.text ? c->values.text : "");
    }
    return fclose(out) == 0 ? 0 : ERR_FILE_WRITE;
}

int DDC_CloseFile(file_t *file)
{
    if (!file) return ERR_INVALID_ARGUMENT;
    for (int i = 0; i < file->channel_count; i++) {
        channel_t *c = &file->channels[i];
        free(c->name); free(c->description); free(c->units); free(c->properties.text); free(c->values.text);
    }
    for (int i = 0; i < file->group_count; i++) { free(file->groups[i].name); free(file->groups[i].description); }
    free(file->path); free(file->header); free(file);
    return 0;
}

const char *DDC_GetLibraryErrorDescription(int error)
{
    switch (error) {
    case ERR_INVALID_ARGUMENT: return "An invalid argument was passed to the library.";
    case ERR_FILE_WRITE: return "The file could not be written.";
    case ERR_TOO_MANY: return "Too many groups or channels.";
    default: return "Unknown error.";
    }
}
