/*
 * Lists the possible outcomes of a smart card repair, each tagged with a readable message through
 * a StringValue attribute, with numeric values from -1 to 4.
 */
using HSUtils;

namespace SmartCardRepairDetails
{
    public enum SmartCardRepairStatus
    {
        /// <summary>
        /// An unset field of this enum defaults to zero, which is UNSUPPORTED, not UNKNOWN.
        /// </summary>
        [HSUtils.StringValue("Unknown status for Smart Card repair")]
        UNKNOWN = -1,

        [HSUtils.StringValue("Smart Card repair is unsupported for the target Smart Card")]
        UNSUPPORTED = 0,

        [HSUtils.StringValue("Internal error while attempting to repair target Smart Card")]
        ERROR = 1,

        [HSUtils.StringValue("Target Smart Card does not require a repair operation")]
        REPAIRE_NOT_REQUIRED = 2,

        [HSUtils.StringValue("Target Smart Card successfully repaired")]
        REPAIRED = 3,

        [HSUtils.StringValue("Uable to repair the target Smart Card")]
        UNABLE_TO_REPAIR = 4,
    }
}
