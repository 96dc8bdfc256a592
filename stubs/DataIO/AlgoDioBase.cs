// Stand-in for the programmer host's SDK: the driver base (AlgoDioBase) that every driver derives
// from, its settings, and the wrappers that CollectDeviceInfo serialises.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlgoApi;
using AlgoFoundation;
using AlgoDioBase.StdOperations;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoDioBase
{
    /// <summary>JobBceProcessEnum: 4 blank check, erase, blank check; 3 erase, blank check; 2 blank check; 1 erase.</summary>
    public enum ProcessJobFlow
    {
        BECV = 4,
        BEC = 3,
        EC = 2,
        BE = 1,
    }

    /// <summary>The same JobBceProcessEnum values under the names of the 32C driver.</summary>
    public enum BaseJobBceProcessEnum
    {
        BlankCheckWriteVerify = 4,
        BlankCheckWrite = 3,
        BlankCheckGlobal = 2,
        BlankCheckOnly = 1,
    }

    public enum AlgoErrorCodes
    {
        Warning = 200,
    }

    /// <summary>The SPI settings that the operations and regions share.</summary>
    public class StdSpiAlgorithmSettings
    {
        public JobOperation JobOperation { get; set; }
        public int DutId { get; set; }
        public uint PageSize { get; set; }
        public uint OtpPageSize { get; set; }
        public long NumUserPages { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public uint DataWidth { get; set; }
        public uint DataMode { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public long InitTimeoutMs { get; set; }
        public long BusyTimeoutMs { get; set; }
        public long EraseTimeoutMs { get; set; }
        public byte[] ChipId { get; set; }
        public byte BlankState { get; set; } = 0xFF;
        public byte[] UniqueId { get; set; } = new byte[16];
        public byte StatusRegisterMask { get; set; }
        public int StatusRegisterCount { get; set; }
        public byte[] StatusRegisterBeforeProgramming { get; set; } = new byte[3];
        public byte[] StatusRegisterAfterProgramming { get; set; } = new byte[3];
        public long ProgrammedBytes { get; set; }
        public string Failures { get; set; } = "None";
    }

    /// <summary>
    /// The driver base that the host loads. The host sets FpgaApi, JobProcessEnum,
    /// JobBceProcessEnum and MemoryRanges, then calls Init, Validate, the driver's
    /// ConstructOperationQueue and, at the end, CollectDeviceInfo.
    /// </summary>
    public abstract class BaseAlgo
    {
        public static readonly DAIOLogger Logger = new DAIOLogger("Driver");

        public string Name { get; set; }
        public string DriverFeature { get; set; }
        public string Keywords { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public uint AlgoTypeVersion { get; set; }
        public uint Version { get; set; }
        public uint AlgoFlavor { get; set; }
        public uint DeviceId { get; set; }
        public ulong DriverId { get; set; }
        public string MemorySize { get; set; }
        public string DeviceMenuName { get; set; }
        public string PartNamesString { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public List<string> AdapterIds { get; set; }
        public List<string> PartNames { get; set; }
        public string FootNotes { get; set; }
        public string[] PinResourceFilter { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }

        public byte[] ChipId { get; set; }
        public long NumUserPages { get; set; }
        public uint PageSize { get; set; }
        public int DutId { get; set; }
        public ClockFrequency ClockSpeed { get; set; }
        public VoltageLevel IoVoltage { get; set; }
        public uint DataWidth { get; set; }
        public uint DataMode { get; set; }
        public long InitTimeoutMs { get; set; }
        public long BusyTimeoutMs { get; set; }
        public long EraseTimeoutMs { get; set; }
        public byte BlankState { get; set; } = 0xFF;

        public IAlgoApi FpgaApi { get; set; }
        public AlgoFpgaApiv04 FpgaApiV04 { get; set; }
        public int JobProcessEnum { get; set; }
        public int JobBceProcessEnum { get; set; }
        public IList<MemoryRange> MemoryRanges { get; set; } = new List<MemoryRange>();

        public FlashOperationCrc32 FlashCrc32 { get; set; }
        public List<FlashOperationCrc32> MemoryRegions { get; } = new List<FlashOperationCrc32>();
        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public IRun EraseOperation { get; set; }
        public List<IRun> PreRegionOperations { get; } = new List<IRun>();
        public List<IRun> PreRegionOperationsSet2 { get; } = new List<IRun>();
        public List<IRun> PostRegionOperations { get; } = new List<IRun>();
        public List<IRun> PostRegionOperationsSet2 { get; } = new List<IRun>();

        public abstract void Init();

        public abstract bool Validate(ref Collection<DriverValidationError> errors);

        public abstract string CollectDeviceInfo();

        /// <summary>One id from the four values; it differs when any of them differs.</summary>
        public ulong CalculateDriverId(uint deviceId, uint version, uint algoTypeVersion, uint algoFlavor)
        {
            return ((ulong)deviceId << 32) | ((ulong)(version & 0xFFFF) << 16) | ((algoTypeVersion & 0xFF) << 8) | (algoFlavor & 0xFF);
        }

        public List<string> CreateAdapterListFromAdapterString(string adapters)
        {
            return SplitList(adapters);
        }

        public List<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return SplitList(partNames);
        }

        /// <summary>Validates every operation of the lists; false when any of them reports an error.</summary>
        public bool ValidateOperations(ref Collection<DriverValidationError> errors, params List<IRun>[] operationLists)
        {
            bool valid = true;
            foreach (IRun operation in operationLists.SelectMany(list => list))
            {
                if (operation.Validate(errors))
                    valid = false;
            }
            return valid;
        }

        private static List<string> SplitList(string list)
        {
            return (list ?? "").Split(',').Select(item => item.Trim()).Where(item => item.Length > 0).ToList();
        }
    }
}

namespace AlgoDioBase.Common
{
    public static class AlgoHelper
    {
    }
}

namespace AlgoDioBase.Utils
{
    internal static class NamespaceMarker
    {
    }
}

namespace AlgoDioBase.Algos
{
    internal static class NamespaceMarker
    {
    }
}

namespace AlgoDioBase.AlgoTypes
{
    internal static class NamespaceMarker
    {
    }
}

namespace AlgoDioBase.StdAlgorithms
{
    internal static class NamespaceMarker
    {
    }
}
