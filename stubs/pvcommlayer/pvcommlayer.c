/*
 * Stand-in for pvcommlayer.dll, the native communication layer that pvkioskcore drives
 * through P/Invoke (src/PVCommunicationLayer.cs). It serves no page and talks to no device:
 * it keeps what it is told, answers with the page shipped in the sandbox folder, and raises
 * only the DidFinishInitialize and DidFinishLoadFile callbacks, which answer the program's
 * own calls. The other callbacks come from the web page in the real installation.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define PVCOMMLAYER_API __declspec(dllexport)
#else
#define PVCOMMLAYER_API
#endif

typedef void (*CBVoid)(void);
typedef void (*CBDidFinishInitialize)(int result);
typedef void (*CBDidFinishLoadFile)(int result);
typedef void (*CBDidClickSetupPVMSLink)(const char *url);

static const char kIndexPage[] = "\\resources\\public\\index.html";

typedef struct
{
    CBDidFinishInitialize didFinishInitialize;
    CBDidFinishLoadFile didFinishLoadFile;
    CBVoid didCloseYpvcFile;
    CBVoid didClickSystemMonitorWidget;
    CBDidClickSetupPVMSLink didClickSetupPVMSLink;
    CBVoid didClickDisklavierWidget;
    CBVoid didTriggerScreenLock;
    CBVoid didUnlockScreen;
    CBVoid didTriggerReloadController;
    char *url;                  /* page in the sandbox folder, no terminating zero */
    unsigned int sizeUrl;
    char *controllerName;       /* no terminating zero */
    unsigned int sizeControllerName;
    char *code;                 /* pass code of the loaded file, zero-terminated; NULL if none */
    int codeType;
    unsigned char isFullScreen;
    int fullScreenCodeType;
} PVCommLayer;

/* Replaces a kept buffer with a copy of size bytes of text. */
static void Keep(char **kept, unsigned int *sizeKept, const char *text, unsigned int size)
{
    free(*kept);
    *kept = malloc(size + 1);
    memcpy(*kept, text, size);
    (*kept)[size] = '\0';
    if (sizeKept != NULL)
    {
        *sizeKept = size;
    }
}

PVCOMMLAYER_API void *PVCommLayerCreateInstance(const char *platform)
{
    (void)platform;
    return calloc(1, sizeof(PVCommLayer));
}

PVCOMMLAYER_API void PVCommLayerReleaseInstance(void *lib)
{
    PVCommLayer *layer = lib;
    free(layer->url);
    free(layer->controllerName);
    free(layer->code);
    free(layer);
}

PVCOMMLAYER_API void PVCommLayerStart(void *lib, const char *configFilePath)
{
    PVCommLayer *layer = lib;
    /* The sandbox folder is the one that holds the config file. */
    const char *end = configFilePath + strlen(configFilePath);
    while (end > configFilePath && end[-1] != '\\' && end[-1] != '/')
    {
        end--;
    }
    size_t sizeDir = end > configFilePath ? (size_t)(end - 1 - configFilePath) : 0;
    free(layer->url);
    layer->sizeUrl = (unsigned int)(sizeDir + strlen(kIndexPage));
    layer->url = malloc(layer->sizeUrl);
    memcpy(layer->url, configFilePath, sizeDir);
    memcpy(layer->url + sizeDir, kIndexPage, strlen(kIndexPage));
    if (layer->didFinishInitialize != NULL)
    {
        layer->didFinishInitialize(0);
    }
}

PVCOMMLAYER_API int PVCommLayerStop(void *lib)
{
    (void)lib;
    return 0;
}

PVCOMMLAYER_API void PVCommLayerSetCBDidFinishInitialize(void *lib, CBDidFinishInitialize cb)
{
    ((PVCommLayer *)lib)->didFinishInitialize = cb;
}

PVCOMMLAYER_API void PVCommLayerSetCBDidFinishLoadFile(void *lib, CBDidFinishLoadFile cb)
{
    ((PVCommLayer *)lib)->didFinishLoadFile = cb;
}

PVCOMMLAYER_API void PVCommLayerSetCBDidCloseYpvcFile(void *lib, CBVoid cb)
{
    ((PVCommLayer *)lib)->didCloseYpvcFile = cb;
}

PVCOMMLAYER_API void PVCommLayerSetCBDidClickSystemMonitorWidget(void *lib, CBVoid cb)
{
    ((PVCommLayer *)lib)->didClickSystemMonitorWidget = cb;
}

PVCOMMLAYER_API void PVCommLayerSetCBDidClickSetupPVMSLink(void *lib, CBDidClickSetupPVMSLink cb)
{
    ((PVCommLayer *)lib)->didClickSetupPVMSLink = cb;
}

PVCOMMLAYER_API void PVCommLayerSetCBDidTriggerScreenLock(void *lib, CBVoid cb)
{
    ((PVCommLayer *)lib)->didTriggerScreenLock = cb;
}

PVCOMMLAYER_API void PVCommLayerSetCBDidUnlockScreen(void *lib, CBVoid cb)
{
    ((PVCommLayer *)lib)->didUnlockScreen = cb;
}

PVCOMMLAYER_API void PVCommLayerSetCBDidTriggerReloadController(void *lib, CBVoid cb)
{
    ((PVCommLayer *)lib)->didTriggerReloadController = cb;
}

PVCOMMLAYER_API void PVCommLayerSetCBDidClickDisklavierWidget(void *lib, CBVoid cb)
{
    ((PVCommLayer *)lib)->didClickDisklavierWidget = cb;
}

PVCOMMLAYER_API unsigned char PVCommLayerCheckCurrentlyLoadedFilePassCode(void *lib, const char *code, int codeType)
{
    PVCommLayer *layer = lib;
    return layer->code != NULL && codeType == layer->codeType && strcmp(code, layer->code) == 0;
}

PVCOMMLAYER_API void PVCommLayerLoadYpvcFile(void *lib, const char *controllerFilePath, int sizeControllerFilePath,
    const char *controllerFileName, int sizeControllerFileName, const char *code, int codeType, int isEmulationMode)
{
    PVCommLayer *layer = lib;
    (void)controllerFilePath;
    (void)sizeControllerFilePath;
    (void)isEmulationMode;
    Keep(&layer->controllerName, &layer->sizeControllerName, controllerFileName, (unsigned int)sizeControllerFileName);
    Keep(&layer->code, NULL, code, (unsigned int)strlen(code));
    layer->codeType = codeType;
    if (layer->didFinishLoadFile != NULL)
    {
        layer->didFinishLoadFile(1);
    }
}

PVCOMMLAYER_API void PVCommLayerLoadSharedControllerFileData(void *lib, const char *sharedMemoryName, int sizeSharedMemoryName,
    uint64_t sharedMemorySize)
{
    PVCommLayer *layer = lib;
    (void)sharedMemorySize;
    Keep(&layer->controllerName, &layer->sizeControllerName, sharedMemoryName, (unsigned int)sizeSharedMemoryName);
    /* The stand-in does not read the controller data: it treats it as loaded with an empty
       Power User pass code, as the auto-load form with Empty and 2 does. */
    Keep(&layer->code, NULL, "", 0);
    layer->codeType = 2;
    if (layer->didFinishLoadFile != NULL)
    {
        layer->didFinishLoadFile(1);
    }
}

PVCOMMLAYER_API unsigned int PVCommLayerGetSizeControllerName(void *lib)
{
    return ((PVCommLayer *)lib)->sizeControllerName;
}

PVCOMMLAYER_API void PVCommLayerGetControllerName(void *lib, char *outResult)
{
    PVCommLayer *layer = lib;
    memcpy(outResult, layer->controllerName, layer->sizeControllerName);
}

/* The viewers get the same page as the web server: the stand-in serves no other. */
PVCOMMLAYER_API unsigned int PVCommLayerGetSizeUrlForPVWebServer(void *lib)
{
    return ((PVCommLayer *)lib)->sizeUrl;
}

PVCOMMLAYER_API void PVCommLayerGetUrlForPVWebServer(void *lib, char *outResult)
{
    PVCommLayer *layer = lib;
    memcpy(outResult, layer->url, layer->sizeUrl);
}

PVCOMMLAYER_API unsigned int PVCommLayerGetSizeUrlForPVMSViewer(void *lib)
{
    return PVCommLayerGetSizeUrlForPVWebServer(lib);
}

PVCOMMLAYER_API void PVCommLayerGetUrlForPVMSViewer(void *lib, char *outResult)
{
    PVCommLayerGetUrlForPVWebServer(lib, outResult);
}

PVCOMMLAYER_API unsigned int PVCommLayerGetSizeUrlForDisklavierViewer(void *lib)
{
    return PVCommLayerGetSizeUrlForPVWebServer(lib);
}

PVCOMMLAYER_API void PVCommLayerGetUrlForDisklavierViewer(void *lib, char *outResult)
{
    PVCommLayerGetUrlForPVWebServer(lib, outResult);
}

PVCOMMLAYER_API unsigned char PVCommLayerShouldTransitionToFullScreenMode(void *lib)
{
    (void)lib;
    return 0;
}

PVCOMMLAYER_API void PVCommLayerSetFullScreenMode(void *lib, unsigned char isFullScreen, int codeType)
{
    PVCommLayer *layer = lib;
    layer->isFullScreen = isFullScreen;
    layer->fullScreenCodeType = codeType;
}
