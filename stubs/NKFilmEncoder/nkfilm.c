/* Stand-in for the native NKFilmEncoder library (not in the repo, can't be had): a small working
   replacement that hands on to Debian's ffmpeg/ffprobe. Called members only (001 src/Tapes/FilmEncoder.cs,
   NativeFilmEncoder): begin/video/audio/finish/abort encode rgb24 bottom-up frames and interleaved
   s16 PCM to an H.264 + AAC mp4; probe and decode_frame read a film back. Return codes as the caller's. */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <math.h>
#include <sys/stat.h>
#include <sys/wait.h>

enum { OK = 0, EArgument = 1, EWrite = 2, EEncode = 3, ETimeout = 4, EProbe = 5 };

typedef struct {
    int width, height, videoFrames, videoCodec;
    double frameRate, durationSeconds, videoSeconds, firstFrameSeconds, lastFrameSeconds;
    int hasAudio, audioCodec, audioSampleRate, audioChannels;
    double audioSeconds;
    int firstFrameDecoded, lastFrameDecoded;
    long long fileBytes;
} FilmProbe;

typedef struct {
    char path[4096], video[4200], pcm[4200], log[4200];
    int width, height, fps, rate, channels, audioBits;
    FILE *ff, *sound;
    long long frames, soundFrames;
} Film;

static int fail(char *err, int len, int code, const char *what) {
    if (err && len > 0) snprintf(err, (size_t)len, "%s", what);
    return code;
}

/* A shell word: the path in single quotes, each quote in it closed and escaped. */
static void quote(char *out, size_t n, const char *s) {
    size_t k = 0;
    out[k++] = '\'';
    for (; *s && k + 5 < n; s++) {
        if (*s == '\'') { memcpy(out + k, "'\\''", 4); k += 4; } else out[k++] = *s;
    }
    out[k++] = '\''; out[k] = 0;
}

/* The last line ffmpeg wrote to its log, as the error. */
static int failLog(char *err, int len, int code, const char *what, const char *log) {
    char line[512] = "", buf[512];
    FILE *f = fopen(log, "r");
    if (f) { while (fgets(buf, sizeof buf, f)) if (buf[0] != '\n') strcpy(line, buf); fclose(f); }
    line[strcspn(line, "\n")] = 0;
    if (err && len > 0) snprintf(err, (size_t)len, "%s%s%s", what, line[0] ? ": " : "", line);
    return code;
}

static int run(const char *cmd) {
    int st = system(cmd);
    return st != -1 && WIFEXITED(st) && WEXITSTATUS(st) == 0;
}

const char *nkfilm_version(void) { return "NKFilmEncoder stand-in (ffmpeg, libx264 + aac)"; }

int nkfilm_begin(const char *path, int width, int height, int fps, int videoBitsPerSecond, double keyFrameSeconds,
                 int audioSampleRate, int audioChannels, int audioBitsPerSecond, double waitSeconds,
                 Film **handle, char *err, int errLen) {
    (void)waitSeconds;
    *handle = NULL;
    if (!path || !*path || width <= 0 || height <= 0 || fps <= 0 || audioSampleRate <= 0 || audioChannels <= 0)
        return fail(err, errLen, EArgument, "bad film format");
    Film *f = calloc(1, sizeof *f);
    snprintf(f->path, sizeof f->path, "%s", path);
    snprintf(f->video, sizeof f->video, "%s.video.mp4", path);
    snprintf(f->pcm, sizeof f->pcm, "%s.sound.raw", path);
    snprintf(f->log, sizeof f->log, "%s.ffmpeg.log", path);
    f->width = width; f->height = height; f->fps = fps;
    f->rate = audioSampleRate; f->channels = audioChannels; f->audioBits = audioBitsPerSecond;
    f->sound = fopen(f->pcm, "wb");
    if (!f->sound) { free(f); return fail(err, errLen, EWrite, "the sound file could not be written"); }
    char out[8500], log[8500], cmd[20000];
    quote(out, sizeof out, f->video); quote(log, sizeof log, f->log);
    /* Rows come bottom-up: vflip stands the picture upright. */
    snprintf(cmd, sizeof cmd,
        "ffmpeg -nostdin -y -v error -f rawvideo -pix_fmt rgb24 -s %dx%d -framerate %d -i - -vf vflip "
        "-c:v libx264 -preset veryfast -b:v %d -maxrate %d -bufsize %d -g %d -pix_fmt yuv420p %s 2>%s",
        width, height, fps, videoBitsPerSecond, videoBitsPerSecond, videoBitsPerSecond * 2,
        (int)fmax(1, keyFrameSeconds * fps), out, log);
    f->ff = popen(cmd, "w");
    if (!f->ff) { fclose(f->sound); remove(f->pcm); free(f); return fail(err, errLen, EEncode, "ffmpeg did not start"); }
    *handle = f;
    return OK;
}

int nkfilm_video(Film *f, const unsigned char *rgb, long long byteCount, char *err, int errLen) {
    if (!f || !rgb || byteCount != (long long)f->width * f->height * 3)
        return fail(err, errLen, EArgument, "a frame of the wrong size");
    if (fwrite(rgb, 1, (size_t)byteCount, f->ff) != (size_t)byteCount)
        return failLog(err, errLen, EEncode, "ffmpeg took no frame", f->log);
    f->frames++;
    return OK;
}

int nkfilm_audio(Film *f, const short *pcm, long long frameCount, char *err, int errLen) {
    if (!f || !pcm || frameCount < 0) return fail(err, errLen, EArgument, "bad sound");
    size_t n = (size_t)frameCount * (size_t)f->channels;
    if (fwrite(pcm, sizeof(short), n, f->sound) != n) return fail(err, errLen, EWrite, "the sound file could not be written");
    f->soundFrames += frameCount;
    return OK;
}

static void cleanup(Film *f) {
    remove(f->video); remove(f->pcm); remove(f->log);
    free(f);
}

int nkfilm_finish(Film *f, char *err, int errLen) {
    if (!f) return fail(err, errLen, EArgument, "no film");
    int code = OK;
    fclose(f->sound);
    int st = pclose(f->ff);
    if (st == -1 || !WIFEXITED(st) || WEXITSTATUS(st) != 0) code = failLog(err, errLen, EEncode, "ffmpeg failed on the picture", f->log);
    else if (f->frames == 0) code = fail(err, errLen, EArgument, "a film with no frames");
    else {
        char video[8500], pcm[8500], out[8500], log[8500], cmd[40000];
        quote(video, sizeof video, f->video); quote(pcm, sizeof pcm, f->pcm);
        quote(out, sizeof out, f->path); quote(log, sizeof log, f->log);
        if (f->soundFrames > 0)
            snprintf(cmd, sizeof cmd,
                "ffmpeg -nostdin -y -v error -i %s -f s16le -ar %d -ac %d -i %s -map 0:v -map 1:a -c:v copy "
                "-c:a aac -b:a %d -movflags +faststart %s 2>%s", video, f->rate, f->channels, pcm, f->audioBits, out, log);
        else
            snprintf(cmd, sizeof cmd, "ffmpeg -nostdin -y -v error -i %s -c:v copy -movflags +faststart %s 2>%s", video, out, log);
        if (!run(cmd)) code = failLog(err, errLen, EWrite, "ffmpeg could not write the film", f->log);
    }
    cleanup(f);
    return code;
}

void nkfilm_abort(Film *f) {
    if (!f) return;
    fclose(f->sound);
    pclose(f->ff);
    remove(f->path);
    cleanup(f);
}

static int fourcc(const char *name) {
    const char *c = strcmp(name, "h264") == 0 ? "avc1" : strcmp(name, "aac") == 0 ? "aac " : name;
    char s[4] = { ' ', ' ', ' ', ' ' };
    for (int i = 0; i < 4 && c[i]; i++) s[i] = c[i];
    return (s[0] << 24) | (s[1] << 16) | (s[2] << 8) | s[3];
}

static double ratio(const char *s) {
    double a = 0, b = 1;
    if (sscanf(s, "%lf/%lf", &a, &b) == 2 && b != 0) return a / b;
    return atof(s);
}

int nkfilm_decode_frame(const char *path, int frameIndex, unsigned char *rgb, long long byteCount, char *err, int errLen) {
    if (!path || frameIndex < 0 || byteCount < 0) return fail(err, errLen, EArgument, "bad frame request");
    char in[8500], cmd[10000];
    quote(in, sizeof in, path);
    snprintf(cmd, sizeof cmd, "ffmpeg -nostdin -v quiet -i %s -map 0:v:0 -vf 'select=eq(n\\,%d)' -fps_mode passthrough "
        "-frames:v 1 -f rawvideo -pix_fmt rgb24 - 2>/dev/null", in, frameIndex);
    FILE *p = popen(cmd, "r");
    if (!p) return fail(err, errLen, EProbe, "ffmpeg did not start");
    long long got = 0;
    unsigned char scratch[65536];
    size_t n;
    /* Without a buffer the frame is only decoded, as probe's check does. */
    while ((n = fread(rgb ? rgb + got : scratch, 1, rgb ? (size_t)fmin((double)(byteCount - got), 65536) : sizeof scratch, p)) > 0) {
        got += (long long)n;
        if (rgb && got >= byteCount) { while (fread(scratch, 1, sizeof scratch, p) > 0) {} break; }
    }
    int st = pclose(p);
    if (st == -1 || !WIFEXITED(st) || WEXITSTATUS(st) != 0 || got == 0) return fail(err, errLen, EProbe, "the frame does not decode");
    if (rgb && got != byteCount) return fail(err, errLen, EArgument, "the frame is not the buffer's size");
    return OK;
}

int nkfilm_probe(const char *path, FilmProbe *info, char *err, int errLen) {
    memset(info, 0, sizeof *info);
    struct stat st;
    if (!path || stat(path, &st) != 0) return fail(err, errLen, EProbe, "no such file");
    info->fileBytes = st.st_size;
    char in[8500], cmd[10000], line[1024];
    quote(in, sizeof in, path);
    int sawVideo = 0;
    /* The first picture stream, then the first sound stream, one key=value a line. */
    for (int audio = 0; audio < 2; audio++) {
        snprintf(cmd, sizeof cmd, "ffprobe -v error -select_streams %s:0 -show_entries stream=codec_name,width,height,"
            "nb_frames,avg_frame_rate,duration,sample_rate,channels -of default=nw=1 %s 2>/dev/null", audio ? "a" : "v", in);
        FILE *p = popen(cmd, "r");
        if (!p) return fail(err, errLen, EProbe, "ffprobe did not start");
        while (fgets(line, sizeof line, p)) {
            line[strcspn(line, "\n")] = 0;
            char *v = strchr(line, '=');
            if (!v) continue;
            *v++ = 0;
            if (!strcmp(line, "codec_name")) { if (audio) { info->hasAudio = 1; info->audioCodec = fourcc(v); } else { sawVideo = 1; info->videoCodec = fourcc(v); } }
            else if (!strcmp(line, "duration")) { if (audio) info->audioSeconds = atof(v); else info->videoSeconds = atof(v); }
            else if (audio && !strcmp(line, "sample_rate")) info->audioSampleRate = atoi(v);
            else if (audio && !strcmp(line, "channels")) info->audioChannels = atoi(v);
            else if (!audio && !strcmp(line, "width")) info->width = atoi(v);
            else if (!audio && !strcmp(line, "height")) info->height = atoi(v);
            else if (!audio && !strcmp(line, "nb_frames")) info->videoFrames = atoi(v);
            else if (!audio && !strcmp(line, "avg_frame_rate")) info->frameRate = ratio(v);
        }
        pclose(p);
    }
    FILE *p;
    /* The whole file's length. */
    snprintf(cmd, sizeof cmd, "ffprobe -v error -show_entries format=duration -of default=nw=1:nk=1 %s 2>/dev/null", in);
    if ((p = popen(cmd, "r"))) { if (fgets(line, sizeof line, p)) info->durationSeconds = atof(line); pclose(p); }
    if (!sawVideo) return fail(err, errLen, EProbe, "no picture in the file");
    snprintf(cmd, sizeof cmd, "ffprobe -v error -select_streams v:0 -show_entries packet=pts_time -of csv=p=0 %s 2>/dev/null", in);
    if ((p = popen(cmd, "r"))) {
        int first = 1;
        while (fgets(line, sizeof line, p)) {
            double t = atof(line);
            if (first || t < info->firstFrameSeconds) info->firstFrameSeconds = t;
            if (first || t > info->lastFrameSeconds) info->lastFrameSeconds = t;
            first = 0;
        }
        pclose(p);
    }
    info->firstFrameDecoded = nkfilm_decode_frame(path, 0, NULL, 0, NULL, 0) == OK;
    info->lastFrameDecoded = info->videoFrames > 0 && nkfilm_decode_frame(path, info->videoFrames - 1, NULL, 0, NULL, 0) == OK;
    return OK;
}
