// Stand-in for the programmer host's SDK: error codes, job operations, exceptions and the logger.
using System;

namespace AlgoFoundation
{
    public enum ErrorCodes
    {
        BAD_ARGUMENT = 1,
        BadArgument,
        COMMAND_FAILED,
        DeviceIdError,
        Device_402_DeviceIsBusy,
        Device_403_DeviceOTPRegionsAlreadyProtected,
        DriverApiInputError,
        EraseFail,
        ErrorOnDeviceResponse,
        ExecuteJobError,
        FatalError,
        FlashOperationFailure,
        FunctionTestFailure,
        GetFlashStatusRegisterFail,
        InconsistentKeywordError,
        InternalError,
        InvalidArguments,
        InvalidConfiguration,
        NoRegionsEnabled,
        OtpLocked,
        ProductionProcessInvalidInput,
        Production_Bad_Parameter,
        READ_UNIQUE_ID_FAILED,
        ReadDataFail,
        ReadFailure,
        Register,
        SPI_FLASH_DEVICE_AM_ENTER_FAILURE,
        SPI_FLASH_WRITE_REGISTER_FAILURE,
        SpiCompareFail,
        SpiError,
        SpiOperationFailed,
        SpiWriteFail,
        SysOff,
        TestPerformedWithoutEnabledRegions,
        Timeout,
        VerifyDataFail,
        VerifyFail,
        VerifyFailure,
        WriteFailure,
    }

    public enum ManufacturerList
    {
        GigaDevice,
    }

    public class AlgoVersioning
    {
        public AlgoVersioning(string apiVersion)
        {
        }
    }

    /// <summary>
    /// What the register operations do in a job. The driver sets it, the operations switch on it;
    /// the names that the drivers and operations use for one meaning share one value.
    /// </summary>
    public enum JobOperation
    {
        // Read the registers (the default): flows that neither program nor verify.
        Read = 0, ReadOnly = 0, READONLY = 0, ReadMaster = 0, ReadFromMaster = 0, FlashRead = 0,
        NORMAL_READ = 0, JobOperationNone = 0, NoOp = 0, NoOperation = 0, PairCheckMode = 0,
        JobProcessReadToFile = 0,

        // Write the configured registers, then verify them: job process 0 of a program flow.
        ProgramVerify = 1, Program = 1, ProgrammingAndVerify = 1, Programming = 1, BlankCheckFlash = 1,
        JobOperationProgram = 1, WriteMode = 1, READ = 1, READWRITEMC = 1, JobProcessExecuteWrite = 1,

        // Verify the registers only: job process 1 of a program flow, and flows that verify.
        Verify = 2, VerifyOnly = 2, Verification = 2, OtpBlankCheckAndDataPrepare = 2,
        JobOperationProgramAllRegions = 2, BlankCheck = 2, Blankcheck = 2, WriteVerifyMode = 2, WRITE = 2,
        READWRITEONFLY = 2, JobProcessPgmOnly = 2,
    }
}

namespace AlgoFoundation.v04
{
    internal static class NamespaceMarker
    {
    }
}

namespace AlgoFoundation.v04.HardResetWithTimer
{
    internal static class NamespaceMarker
    {
    }
}

namespace ViperExceptions
{
    using AlgoFoundation;

    /// <summary>Stops a job; the host reports its code and message.</summary>
    public class ViperException : Exception
    {
        public ErrorCodes ErrorCode { get; }

        public ViperException(ErrorCodes errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}

namespace DataIO.Logger
{
    /// <summary>Writes the log to the console.</summary>
    public class DAIOLogger
    {
        private readonly string _name;

        public DAIOLogger(string name)
        {
            _name = name;
        }

        public void Info(string format, params object[] args)
        {
            Console.WriteLine($"[{_name}] " + (args.Length == 0 ? format : string.Format(format, args)));
        }
    }

    public static class DAIOLogManager
    {
        public static DAIOLogger GetCurrentClassLogger()
        {
            var caller = new System.Diagnostics.StackFrame(1).GetMethod()?.DeclaringType;
            return new DAIOLogger(caller?.Name ?? "Driver");
        }
    }
}

namespace DataIO.LumenX.Utilities
{
    internal static class NamespaceMarker
    {
    }
}

namespace DataIO.LumenX.Utilities.Stats
{
    internal static class NamespaceMarker
    {
    }
}

namespace DataIO.Viper.DriverBase
{
    internal static class NamespaceMarker
    {
    }
}

namespace AlgoApi.Drivers
{
    internal static class NamespaceMarker
    {
    }
}
