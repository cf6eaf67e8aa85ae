/*
 * Stand-in for the native matcher dpHMatch.dll. It is not a fingerprint engine: its template is
 * the per-byte mean of the enrollment feature sets, made only when the sets lie close enough to
 * that mean to come from one finger. Only the functions that the library's DllImports declare
 * are here; each returns 0 for success.
 */
#include <stdint.h>
#include <string.h>

enum { FT_REG_FTR = 1 };

/* Feature sets needed for one template. */
#define PRE_REG_FEATURES 4
/* Largest mean absolute difference, per byte, of the sets from their mean. */
#define MAX_DIFFERENCE 16

typedef struct { int32_t numPreRegFeatures; } MC_SETTINGS;

static intptr_t lastContext;

int MC_init(void) { return 0; }

int MC_terminate(void) { return 0; }

int MC_createContext(intptr_t *mcContext)
{
    *mcContext = ++lastContext;
    return 0;
}

/* Contexts hold nothing, so closing one, a zero one or a closed one, changes nothing. */
int MC_closeContext(intptr_t mcContext) { return 0; }

int MC_getFeaturesLen(int templateType, int32_t algorithm, int *recommendedTemplateSize, int *minimumTemplateSize)
{
    if (templateType != FT_REG_FTR)
        return -1;
    *recommendedTemplateSize = 400;
    *minimumTemplateSize = 300;
    return 0;
}

int MC_getSettings(MC_SETTINGS *mcSettings)
{
    mcSettings->numPreRegFeatures = PRE_REG_FEATURES;
    return 0;
}

int MC_generateRegFeatures(intptr_t mcContext, int32_t reserved0, int32_t numFeatureSets, int32_t featureSetSize,
                           const uint8_t *const *featureSets, int32_t templateSize, uint8_t *templatePt,
                           int32_t reserved1, int32_t *templateCreated)
{
    int32_t i, j, size = featureSetSize < templateSize ? featureSetSize : templateSize;
    int64_t sum, difference = 0;

    *templateCreated = 0;
    if (numFeatureSets <= 0 || size <= 0)
        return -1;

    memset(templatePt, 0, templateSize);
    for (j = 0; j < size; j++) {
        sum = 0;
        for (i = 0; i < numFeatureSets; i++)
            sum += featureSets[i][j];
        templatePt[j] = (uint8_t)(sum / numFeatureSets);
        for (i = 0; i < numFeatureSets; i++)
            difference += featureSets[i][j] > templatePt[j] ? featureSets[i][j] - templatePt[j]
                                                            : templatePt[j] - featureSets[i][j];
    }
    *templateCreated = difference <= (int64_t)MAX_DIFFERENCE * numFeatureSets * size;
    return 0;
}
