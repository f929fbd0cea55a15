namespace FwuInterface
{
    /// <summary>
    /// Whether an update can start, and why not. The two updaters name some codes differently; both
    /// names of one code share its value.
    /// </summary>
    public enum PreconditionStatusCode
    {
        Ok = 0,
        OK = Ok,
        SUCCESS = Ok,
        FirmwareIsUpToDate = 1,
        ALREADY_UP_TO_DATE = FirmwareIsUpToDate,
        HeadsetNotDocked = 2,
        DfuModePidNotInFile = 3,
        MissingInformationInFirmwareFile = 4,
        INTERNAL_ERROR = 5,
        FileDoesNotExist = 6,
        UnknownDfuMode = 7,
        CradleNotPresent = 8,
        Busy = 9,
        WRONG_STATE = Busy,
        ErrorDuringInit = 10,
        FAILED_PARSING_EARBUD_CRADLE_FIRMWARE_VERSION = 11,
        FAILED_PARSING_BUD_OR_LANGUAGE_VERSION = 12,
        CannotDetermineFirmwareUpToDate = 13,
        BUILDVECTOR_INVALID = 14,
        INCORRECT_FIRMWARE_FILE = 15,
        INVALID_HEADSET = 16,
        PARAMETER_LIST_ERROR = 17,
        FAILED_READING_FIRMWARE_IMAGE = 18
    }
}
