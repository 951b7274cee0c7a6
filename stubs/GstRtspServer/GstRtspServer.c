/*
 * Stand-in for the native GstRtspServer library (the GStreamer-based RTSP server that
 * Camera.GstLiveStreamerAndEncoder P/Invokes through GstRtspServerWrapper in ServerWrapper.cs).
 * The real library is not in the repo. This plain stand-in streams nothing: it exports the same
 * functions with the same struct layouts, keeps the mounts and launch strings, the users, the port
 * and the started state it is given, answers GetConnectedClients with its (empty) client list,
 * probes nothing, finds no Media Foundation devices or encoders, and returns the codes the callers
 * treat as success.
 *
 * Build: gcc -shared -fPIC -O2 -o libGstRtspServer.so GstRtspServer.c -lpthread
 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

/* ConnectedCient (GstReferencesAndUtil.cs): ByValTStr 20, Int32, ByValTStr 200. */
typedef struct
{
    char IpAddress[20];
    int32_t Port;
    char RtpInfoString[200];
} ConnectedClient;

/* RtspUserCredentials: two ANSI string pointers. */
typedef struct
{
    const char *UserName;
    const char *Password;
} RtspUserCredentials;

/* ServerInitializationResult: four int flags, MfCameraDevice pointer and count. */
typedef struct
{
    int32_t hasHW;
    int32_t hasH264;
    int32_t hasH265;
    int32_t hasWin10CaptureApi;
    void *Devices;
    int32_t DeviceCount;
} ServerInitializationResult;

/* MediaProbeInfo: int flags, two ByValTStr 128, then seven ints. */
typedef struct
{
    int32_t HasVideo;
    int32_t HasAudio;
    char VideoEncoder[128];
    char AudioEncoder[128];
    int32_t Width;
    int32_t Height;
    int32_t FramerateN;
    int32_t FramerateD;
    int32_t AudioSampleRate;
    int32_t AudioChannels;
    int32_t Result;
} MediaProbeInfo;

typedef struct
{
    uint32_t Data1;
    uint16_t Data2;
    uint16_t Data3;
    uint8_t Data4[8];
} Guid;

/* StreamSetupParams: sequential, ANSI strings, bools pinned to one byte (U1). */
typedef struct
{
    int32_t DeviceType;
    uint8_t IsTrial;
    uint8_t IsResize;
    int32_t ResizeWidth;
    int32_t ResizeHeight;
    int32_t EncodingInterval;
    uint8_t IsCrop;
    int32_t CropWidth;
    int32_t CropHeight;
    int32_t CropX;
    int32_t CropY;
    int32_t Framerate;
    uint8_t IsRotation;
    int32_t RotationAngle;
    uint8_t IsFlip;
    int32_t GOPSize;
    int32_t BitrateKb;
    uint8_t IsMouse;
    uint8_t IsTimestamp;
    int32_t Encoder;
    uint8_t AllowMfSoftwareEncoder;
    uint8_t IsOverlayText;
    const char *OverlayText;
    uint32_t OverlayColorCodeArgb;
    uint8_t IsAudio;
    const char *AudioPipeline;
    int32_t MonitorNum;
    uint8_t IsWebcamUseEncoder;
    Guid WebCamMediaType;
    const char *WebcamDevicePath;
    int32_t WebcamPin;
    int32_t WebcamPinIndex;
    void *HwndWindow;
    int32_t HwndWindowWidth;
    int32_t HwndWindowHeight;
    uint8_t UseUwpForScreenDevice;
    int32_t RtpAggregateMode;
    int32_t VideoTimestampStrategy;
    uint8_t DisableUwpBorders;
    uint8_t UseOpenh264;
} StreamSetupParams;

typedef void (*Callback)(void);
typedef void (*LogCallback)(uint8_t level, const char *text);

typedef struct
{
    char *Name;
    char *Launch;
} Mount;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Mount *mounts;
static int mountCount;
static RtspUserCredentials *users;
static int userCount;
static int port;
static int started;
static int gstDebugLog;
static Callback onAction;
static Callback onBandwidthLow;
static LogCallback logCallback;
static ConnectedClient *clients;
static int clientCount;
static ServerInitializationResult initResult;
static MediaProbeInfo probeInfo;

static char *copy(const char *text)
{
    return strdup(text != NULL ? text : "");
}

static int find_mount(const char *name)
{
    for (int i = 0; i < mountCount; i++)
    {
        if (strcmp(mounts[i].Name, name) == 0)
        {
            return i;
        }
    }
    return -1;
}

/* Keeps the mount, replacing the launch string of one with the same name. */
static void keep_mount(const char *name, const char *launch)
{
    pthread_mutex_lock(&lock);
    int i = find_mount(name != NULL ? name : "");
    if (i >= 0)
    {
        free(mounts[i].Launch);
        mounts[i].Launch = copy(launch);
    }
    else
    {
        mounts = realloc(mounts, sizeof(Mount) * (mountCount + 1));
        mounts[mountCount].Name = copy(name);
        mounts[mountCount].Launch = copy(launch);
        mountCount++;
    }
    pthread_mutex_unlock(&lock);
}

/* Returns 0: the code the callers read as a started (software encoded) stream. */
int AddAppsrcStream(const char *streamName, StreamSetupParams inputParams)
{
    keep_mount(streamName, inputParams.IsAudio ? inputParams.AudioPipeline : "appsrc");
    return 0;
}

void AddStream(const char *streamName, const char *pipeline)
{
    keep_mount(streamName, pipeline);
}

void RemoveStream(const char *streamName)
{
    pthread_mutex_lock(&lock);
    int i = find_mount(streamName != NULL ? streamName : "");
    if (i >= 0)
    {
        free(mounts[i].Name);
        free(mounts[i].Launch);
        mounts[i] = mounts[mountCount - 1];
        mountCount--;
    }
    pthread_mutex_unlock(&lock);
}

void StartServer(int rtspPort, Callback action, Callback bandwidthLow, int key)
{
    (void)key;
    pthread_mutex_lock(&lock);
    port = rtspPort;
    onAction = action;
    onBandwidthLow = bandwidthLow;
    started = 1;
    pthread_mutex_unlock(&lock);
}

/* The list stays valid until the next call; no client ever connects to the stand-in. */
void GetConnectedClients(ConnectedClient **connectedClients, int *length)
{
    pthread_mutex_lock(&lock);
    *connectedClients = clients;
    *length = clientCount;
    pthread_mutex_unlock(&lock);
}

void StopServer(void)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < mountCount; i++)
    {
        free(mounts[i].Name);
        free(mounts[i].Launch);
    }
    free(mounts);
    mounts = NULL;
    mountCount = 0;
    started = 0;
    onAction = NULL;
    onBandwidthLow = NULL;
    pthread_mutex_unlock(&lock);
}

void SetLogCallback(LogCallback callback)
{
    logCallback = callback;
}

/* No Media Foundation here: no hardware encoder, no H.264/H.265 MFT, no capture API, no devices. */
ServerInitializationResult *InitializeServer(int tryInitializeMf)
{
    (void)tryInitializeMf;
    memset(&initResult, 0, sizeof(initResult));
    return &initResult;
}

int RefreshDisplays(void)
{
    return 0;
}

int RefreshCameras(void)
{
    return 0;
}

/* Probes nothing: a successful result that reports neither video nor audio. */
MediaProbeInfo *ProbeUrl(const char *url)
{
    (void)url;
    memset(&probeInfo, 0, sizeof(probeInfo));
    return &probeInfo;
}

void SetRtspUsers(const RtspUserCredentials *credentials, int numOfUsers)
{
    pthread_mutex_lock(&lock);
    for (int i = 0; i < userCount; i++)
    {
        free((char *)users[i].UserName);
        free((char *)users[i].Password);
    }
    free(users);
    users = NULL;
    userCount = 0;
    if (credentials != NULL && numOfUsers > 0)
    {
        users = calloc(numOfUsers, sizeof(RtspUserCredentials));
        for (int i = 0; i < numOfUsers; i++)
        {
            users[i].UserName = copy(credentials[i].UserName);
            users[i].Password = copy(credentials[i].Password);
        }
        userCount = numOfUsers;
    }
    pthread_mutex_unlock(&lock);
}

void EnableGstDebugLog(int enable)
{
    gstDebugLog = enable;
}
