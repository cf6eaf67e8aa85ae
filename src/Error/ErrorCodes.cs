/*
 * Failure kinds that SDKException carries and the tests assert against.
 */
namespace DPFP.Error
{
    public enum ErrorCodes
    {
        DP_FAILURE,
        DP_NO_MEMORY,
        DP_INVALID_PARAMETER,
        DP_INVALID_FEATURESET,
        DP_NOT_ENOUGH_FEATURES,
    }
}
