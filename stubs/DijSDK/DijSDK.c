/* Stands in for the Jenoptik DijSDK camera library (DijSDK.dll): without a valid camera key nothing works, and it accepts no key. */
#include <stdint.h>

#define E_OK 0
#define E_DIJSDK_INIT_NOT_CALLED -502
#define E_CAMERA_KEY_MGR_INVALID_KEY_CHAR -5001

typedef int32_t err_t;
typedef void *handle_t;

/* The licence check: every key is refused, so the SDK is never initialised. */
err_t DijSDK_Init(const void *keys, uint32_t numKeys) { return E_CAMERA_KEY_MGR_INVALID_KEY_CHAR; }

/* Everything else needs an initialised SDK. */
err_t DijSDK_Exit(void) { return E_DIJSDK_INIT_NOT_CALLED; }
err_t DijSDK_FindCameras(void *guids, uint32_t *numGuids, const char *mask) { return E_DIJSDK_INIT_NOT_CALLED; }
err_t DijSDK_OpenCamera(const void *guid, handle_t *camera) { return E_DIJSDK_INIT_NOT_CALLED; }
err_t DijSDK_CloseCamera(handle_t camera) { return E_DIJSDK_INIT_NOT_CALLED; }
err_t DijSDK_StartAcquisition(handle_t camera, uint32_t mode) { return E_DIJSDK_INIT_NOT_CALLED; }
err_t DijSDK_AbortAcquisition(handle_t camera) { return E_DIJSDK_INIT_NOT_CALLED; }
err_t DijSDK_GetImage(handle_t camera, handle_t *image, void **data, int32_t timeout) { return E_DIJSDK_INIT_NOT_CALLED; }
err_t DijSDK_ReleaseImage(handle_t image) { return E_DIJSDK_INIT_NOT_CALLED; }
err_t DijSDK_HasParameter(handle_t h, intptr_t id) { return E_DIJSDK_INIT_NOT_CALLED; }
err_t DijSDK_GetParameterSpec(handle_t h, intptr_t id, int *type, int *access, int *dim, int *valueType, int *values, int *numValues) { return E_DIJSDK_INIT_NOT_CALLED; }
err_t DijSDK_GetIntParameter(handle_t h, intptr_t id, int32_t *values, uint32_t num, uint32_t query) { return E_DIJSDK_INIT_NOT_CALLED; }
err_t DijSDK_SetIntParameter(handle_t h, intptr_t id, uint32_t value) { return E_DIJSDK_INIT_NOT_CALLED; }
err_t DijSDK_GetDoubleParameter(handle_t h, intptr_t id, double *values, uint32_t num, uint32_t query) { return E_DIJSDK_INIT_NOT_CALLED; }
err_t DijSDK_SetDoubleParameter(handle_t h, intptr_t id, double value) { return E_DIJSDK_INIT_NOT_CALLED; }
err_t DijSDK_SetDoubleParameterArray(handle_t h, intptr_t id, const double *values, uint32_t num) { return E_DIJSDK_INIT_NOT_CALLED; }
err_t DijSDK_GetStringParameter(handle_t h, intptr_t id, char *text, uint32_t len) { return E_DIJSDK_INIT_NOT_CALLED; }
