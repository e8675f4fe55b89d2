/* Stand-in for the native downloader ThunderDownloadingDll, which can't be had here.
 * It holds only the five functions that mainForm calls and hands the HTTP work to libcurl:
 * one download task at a time, run on its own thread into savePath/fileName. */
#include <curl/curl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

static CURL *curl;
static FILE *file;
static pthread_t worker;
static int running, finished;
static volatile int64_t total, done;
static int64_t lastDone;
static double lastTime;

static double Now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

/* NUL-ended UTF-16 from the caller to UTF-8 */
static void Utf16ToUtf8(const uint16_t *s, char *out, size_t size)
{
    size_t n = 0;
    for (; *s && n + 5 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) out[n++] = c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = 0;
}

static int Progress(void *p, curl_off_t dltotal, curl_off_t dlnow, curl_off_t ultotal, curl_off_t ulnow)
{
    total = dltotal;
    done = dlnow;
    return !running;
}

static void *Download(void *p)
{
    if (curl_easy_perform(curl) == CURLE_OK) {
        fflush(file);
        finished = 1;
    }
    return NULL;
}

int InitXLDownload(void)
{
    return curl_global_init(CURL_GLOBAL_DEFAULT) == CURLE_OK;
}

int CreateAndStartXLTask(const uint16_t *taskUrl, const uint16_t *fileName, const uint16_t *savePath)
{
    char url[4096], name[1024], path[4096], full[5200];
    if (running || !(curl = curl_easy_init()))
        return 0;
    Utf16ToUtf8(taskUrl, url, sizeof url);
    Utf16ToUtf8(fileName, name, sizeof name);
    Utf16ToUtf8(savePath, path, sizeof path);
    snprintf(full, sizeof full, "%s/%s", path, name);
    if (!(file = fopen(full, "wb"))) {
        curl_easy_cleanup(curl);
        return 0;
    }
    curl_easy_setopt(curl, CURLOPT_URL, url);
    curl_easy_setopt(curl, CURLOPT_WRITEDATA, file);
    curl_easy_setopt(curl, CURLOPT_FOLLOWLOCATION, 1L);
    curl_easy_setopt(curl, CURLOPT_FAILONERROR, 1L);
    curl_easy_setopt(curl, CURLOPT_NOPROGRESS, 0L);
    curl_easy_setopt(curl, CURLOPT_XFERINFOFUNCTION, Progress);
    total = done = lastDone = finished = 0;
    lastTime = Now();
    running = 1;
    if (pthread_create(&worker, NULL, Download, NULL)) {
        running = 0;
        fclose(file);
        curl_easy_cleanup(curl);
        return 0;
    }
    return 1;
}

int QureyXLTaskInfo(int64_t *totalSize, float *percent, int *speed)
{
    double now = Now();
    int64_t got = done;
    *totalSize = total;
    *percent = finished ? 1.0f : total > 0 ? (float)got / total * 0.999f : 0.0f;
    *speed = now > lastTime ? (int)((got - lastDone) / (now - lastTime)) : 0;
    lastDone = got;
    lastTime = now;
    return running;
}

int DeleteXLTask(void)
{
    if (!running)
        return 0;
    running = 0;
    pthread_join(worker, NULL);
    fclose(file);
    curl_easy_cleanup(curl);
    return 1;
}

int UnInitXLDownload(void)
{
    curl_global_cleanup();
    return 1;
}
