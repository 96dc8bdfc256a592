// Stand-in for the programmer host's SDK: the driver interface (DataIO.Viper.DriverInterface.Driver).
// Only the types and members that the drivers under src/ use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace DataIO.Viper.DriverInterface.Driver
{
    public interface IOperation
    {
        string Name { get; }
        bool Validate(Collection<DriverValidationError> errors);
    }

    public interface IRun : IOperation
    {
        void Run();
    }

    public interface IDriverOperationQueue
    {
        Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions);
    }

    public class DriverValidationError
    {
        public int Code { get; }
        public string Message { get; }

        public DriverValidationError(int code, string message)
        {
            Code = code;
            Message = message;
        }

        public override string ToString() => $"{Code}: {Message}";
    }

    /// <summary>One step of a job: an operation to run, or a region step on the listed regions.</summary>
    public class DriverOperation
    {
        public DriverOperationType OperationType { get; }
        public IOperation Operation { get; }
        public int[] RegionIds { get; }

        public DriverOperation(DriverOperationType type, IOperation operation = null, int[] regionIds = null)
        {
            OperationType = type;
            Operation = operation;
            RegionIds = regionIds;
        }
    }

    /// <summary>The user's data for one region, placed at StartAddress within that region.</summary>
    public class MemoryRange
    {
        public int MemoryRegionIndex { get; set; }
        public long StartAddress { get; set; }
        public byte[] Data { get; set; }
    }

    /// <summary>
    /// What the host does with a step. The drivers name the same meaning differently; a name's
    /// meaning is its place in the queue, so names with one meaning share one value.
    /// </summary>
    public enum DriverOperationType
    {
        // Run the operation that the step carries: pre and post operations, erase.
        Run = 0, RUN = 0, ExecuteRun = 0, ExecuteOperation = 0, Operation = 0, RunOperation = 0, RunSpi = 0,
        StandardOperation = 0, NewRunInstance = 0, PreTestRun = 0, PostTestRun = 0, ClearStatus = 0,
        CircuitOperation = 0, Erase = 0, ERASE = 0, EraseOperation = 0, ExecuteErase = 0, RunErase = 0,
        RegionOperation = 0, RunPreRunPreOperation = 0,

        // Blank-check the listed regions.
        BlankCheck = 1, BLANK_CHECK = 1, BlankCheckBeforeErase = 1, BlankCheckOperation = 1, BlankCheckRegions = 1,
        CheckProgrammed = 1, ExecuteBlankCheck = 1, FlashBlankCheck = 1, OverrideBlankCheckOperation = 1,
        POWER_UP_KEEP_CONFIG = 1, POWER_UP_WITH_CONFIG = 1, RegionBlankCheckEnabledRegions = 1,
        RegionBlankCheckGlobal = 1, RegionBlankCheckOperation = 1, RegionEnableOperation = 1, RunBlankCheck = 1,
        RunBlankCheckErase = 1, Secure = 1, EnabledCrcV3 = 1, PreScriptEnabledCrc = 1, VerifyErase = 1,
        RegionBceOperation = 1,

        // Program the listed regions from their data.
        Program = 2, Programming = 2, ProgramOperation = 2, ProgramEnabled = 2, ProgramUserCode = 2,
        FlashProgramVerify = 2, MemoryWorkItemProg = 2, RegionProgramEnabledRegions = 2,
        RegionVariableFirmwareDownloadOperation = 2, READ = 2,

        // Verify the listed regions against their data.
        Verify = 3, VERIFY = 3, VerifyOnly = 3, VerifyOperation = 3, VerifyEnabled = 3, ProgramVerify = 3,
        FlashReadVerifyCrc32 = 3, MemoryWorkItemVerify = 3, RegionVerifyEnabledRegions = 3,
        RegionPairCheckEnabledRegions = 3,

        // Read the listed regions back.
        ReadOperation = 4, ReadRegion = 4, MemoryReadWorkItem = 4, CollectStats = 4,

        // Check the CRC-32 of the listed regions against their data.
        FlashCrcState = 5, FlashCrcCheckState = 5, RegionCrc32Operation = 5, SimpleChecksumOperation = 5,
    }

    public enum ExecutionFlowType
    {
        PopulateOperationQueueBybceStatus,
        PopulateOperationQueueBycrcStatus,
        Programming,
        Verification,
        Production,
        Debug,
        ECC,
        NORMAL,
        BLANK_CHECK,
        WriteFlow,
        ReadFlow,
        Job,
        Bce,
        SiteRegionAware,
        SiteRunOnce,
        Run,
        PreRun,
        Program,
        CollectInfo,
        Read,
    }

    public enum ConfigurationAccess
    {
        All,
        Normal,
        ReadWritePersistent,
        ServiceWrench,
        User,
    }

    public enum ConfigurationPresentation
    {
        Combo,
        Hex,
        Hidden,
        RadioVertical,
        Single,
        TextBox,
    }

    /// <summary>Marks an operation property that the user sets for a job.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string displayName, ConfigurationAccess access = ConfigurationAccess.All,
            string description = "", ConfigurationPresentation presentation = ConfigurationPresentation.TextBox)
        {
        }
    }
}
