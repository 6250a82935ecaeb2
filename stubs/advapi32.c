/* Stand-in for the Windows event log of advapi32.dll, for machines without Windows: not Windows code.
   OpenEventLog opens <name>.evt in the folder named by EVENTLOG_DIR; BackupEventLog copies it to the
   backup file, which must not exist yet; CloseEventLog closes it. The build compiles this file into
   libadvapi32.so beside the binaries, where Mono looks for advapi32.dll first. */
#include <stdio.h>
#include <stdlib.h>

void *OpenEventLog(const char *server, const char *sourceName)
{
    const char *dir = getenv("EVENTLOG_DIR");
    char path[4096];

    if (dir == NULL || sourceName == NULL)
        return NULL;
    snprintf(path, sizeof path, "%s/%s.evt", dir, sourceName);
    return fopen(path, "rb");
}

int BackupEventLog(void *eventLog, const char *backupFile)
{
    char buffer[4096];
    size_t count;
    FILE *backup;

    if (eventLog == NULL || (backup = fopen(backupFile, "wbx")) == NULL)
        return 0;
    rewind(eventLog);
    while ((count = fread(buffer, 1, sizeof buffer, eventLog)) > 0)
        fwrite(buffer, 1, count, backup);
    return fclose(backup) == 0;
}

int CloseEventLog(void *eventLog)
{
    return eventLog != NULL && fclose(eventLog) == 0;
}
