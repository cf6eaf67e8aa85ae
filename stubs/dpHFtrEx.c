/*
 * Stand-in for the native feature extractor dpHFtrEx.dll.
 * It is not a fingerprint engine: it judges an image of 8-bit grey pixels by their mean and
 * spread, and its features are the means of equal runs of pixels. Only the functions that the
 * library's DllImports declare are here; each returns 0 for success.
 */
#include <stdint.h>

enum { FT_PRE_REG_FTR = 0, FT_VER_FTR = 2 };
enum { FT_GOOD_IMG = 0, FT_IMG_TOO_LIGHT = 1, FT_IMG_TOO_DARK = 2, FT_LOW_CONTRAST = 4 };
enum { FT_GOOD_FTR = 0, FT_UNKNOWN_FTR_QUALITY = 3, FT_AREA_TOO_SMALL = 4 };

/* Mean grey level above which an image is too light, and below which it is too dark. */
#define TOO_LIGHT 215
#define TOO_DARK 40
/* Smallest standard deviation of the grey levels that still has contrast. */
#define MIN_SPREAD 16

static intptr_t lastContext;

int FX_init(void) { return 0; }

int FX_terminate(void) { return 0; }

int FX_createContext(intptr_t *fxContext)
{
    *fxContext = ++lastContext;
    return 0;
}

/* Contexts hold nothing, so closing one, a zero one or a closed one, changes nothing. */
int FX_closeContext(intptr_t fxContext) { return 0; }

int FX_getFeaturesLen(int featureSetPurpose, int *recommendedFeatureSetSize, int *minimumFeatureSetSize)
{
    if (featureSetPurpose == FT_PRE_REG_FTR) {
        *recommendedFeatureSetSize = 400;
        *minimumFeatureSetSize = 300;
    } else if (featureSetPurpose == FT_VER_FTR) {
        *recommendedFeatureSetSize = 200;
        *minimumFeatureSetSize = 150;
    } else {
        return -1;
    }
    return 0;
}

/*
 * An image that is too light, too dark or without contrast gets its image quality and no
 * feature set; its feature quality stays unknown, so that the image quality is what the caller
 * is told. An image with fewer pixels than the feature set has bytes is an area too small.
 */
int FX_extractFeatures(intptr_t fxContext, int32_t imageSize, const uint8_t *image, int featureSetPurpose,
                       int32_t featureSetSize, uint8_t *featureSet, int *imageQuality, int *featuresQuality,
                       int *featureSetCreated)
{
    int64_t sum = 0, squares = 0, mean, variance;
    int32_t i, j, run;

    *featureSetCreated = 0;
    if (imageSize <= 0 || featureSetSize <= 0)
        return -1;

    for (i = 0; i < imageSize; i++) {
        sum += image[i];
        squares += image[i] * image[i];
    }
    mean = sum / imageSize;
    variance = squares / imageSize - mean * mean;

    *imageQuality = mean > TOO_LIGHT ? FT_IMG_TOO_LIGHT
                  : mean < TOO_DARK ? FT_IMG_TOO_DARK
                  : variance < MIN_SPREAD * MIN_SPREAD ? FT_LOW_CONTRAST : FT_GOOD_IMG;
    if (imageSize < featureSetSize) {
        *featuresQuality = FT_AREA_TOO_SMALL;
        return 0;
    }
    if (*imageQuality != FT_GOOD_IMG) {
        *featuresQuality = FT_UNKNOWN_FTR_QUALITY;
        return 0;
    }

    run = imageSize / featureSetSize;
    for (i = 0; i < featureSetSize; i++) {
        sum = 0;
        for (j = 0; j < run; j++)
            sum += image[i * run + j];
        featureSet[i] = (uint8_t)(sum / run);
    }
    *featuresQuality = FT_GOOD_FTR;
    *featureSetCreated = 1;
    return 0;
}
