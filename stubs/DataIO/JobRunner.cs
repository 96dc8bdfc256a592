// Stand-in for the programmer host's job executor: it does the host's part for one driver and one
// part, in the order the host calls a driver.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace DataIO.Viper.Host
{
    /// <summary>What one job did: its steps, and either its device info or what stopped it.</summary>
    public class JobResult
    {
        public List<string> Steps { get; } = new List<string>();
        public Collection<DriverValidationError> ValidationErrors { get; } = new Collection<DriverValidationError>();
        public ViperException Error { get; set; }
        public string DeviceInfo { get; set; }
        public Dictionary<int, byte[]> ReadBack { get; } = new Dictionary<int, byte[]>();

        public bool Passed => Error == null && ValidationErrors.Count == 0;
    }

    public static class JobRunner
    {
        // What the host does for each DriverOperationType value.
        private static readonly string[] Meanings = { "Run", "Blank check", "Program", "Verify", "Read", "CRC check" };

        /// <summary>
        /// Runs one job: links the driver to the part, sets the job and the region data, calls
        /// Init, applies the settings to the operations' [Configurable] properties, validates,
        /// builds the queue and runs it between PowerUp and PowerDown, then collects the device info.
        /// </summary>
        public static JobResult Run(BaseAlgo driver, IAlgoFpgaV04 api, ExecutionFlowType flow, int jobProcess, int bceProcess,
            IList<MemoryRange> ranges, IDictionary<string, string> settings = null)
        {
            var result = new JobResult();
            driver.FpgaApi = api;
            driver.JobProcessEnum = jobProcess;
            driver.JobBceProcessEnum = bceProcess;
            driver.MemoryRanges = ranges;
            driver.Init();

            List<IRun> operations = driver.PreRegionOperations.Concat(driver.PreRegionOperationsSet2)
                .Concat(driver.PostRegionOperations).Concat(driver.PostRegionOperationsSet2).ToList();
            foreach (var setting in settings ?? new Dictionary<string, string>())
            {
                if (!operations.Aggregate(false, (found, operation) => Configure(operation, setting.Key, setting.Value) || found))
                    result.ValidationErrors.Add(new DriverValidationError(0, $"No operation has the setting {setting.Key}"));
            }
            int[] regions = ranges.Select(range => range.MemoryRegionIndex).Distinct().OrderBy(index => index).ToArray();
            foreach (int index in regions)
            {
                if (index < 0 || index >= driver.MemoryRegions.Count)
                    result.ValidationErrors.Add(new DriverValidationError(0, $"The driver has no region {index}"));
            }

            Collection<DriverValidationError> errors = result.ValidationErrors;
            if (!driver.Validate(ref errors) || errors.Count > 0)
            {
                if (errors.Count == 0)
                    errors.Add(new DriverValidationError(0, "Validate failed"));
                return result;
            }

            try
            {
                List<DriverOperation> steps = ((IDriverOperationQueue)driver).ConstructOperationQueue(flow, regions).ToList();
                driver.PowerUp.Run();
                try
                {
                    for (int i = 0; i < steps.Count; i++)
                    {
                        bool eraseFollows = i + 1 < steps.Count && steps[i + 1].Operation == driver.EraseOperation;
                        RunStep(driver, steps[i], eraseFollows, result);
                    }
                }
                finally
                {
                    driver.PowerDown.Run();
                }
            }
            catch (ViperException error)
            {
                result.Error = error;
                result.Steps.Add($"Stopped: {error.ErrorCode}: {error.Message}");
            }
            result.DeviceInfo = driver.CollectDeviceInfo();
            return result;
        }

        private static void RunStep(BaseAlgo driver, DriverOperation step, bool eraseFollows, JobResult result)
        {
            string meaning = Meanings[(int)step.OperationType];
            if (step.Operation != null)
            {
                // The host runs a queued operation whether or not its Enabled is set.
                ((IRun)step.Operation).Run();
                result.Steps.Add($"{meaning}: {step.Operation.Name} - ok");
                return;
            }
            foreach (int index in step.RegionIds ?? new int[0])
            {
                FlashOperationCrc32 region = driver.MemoryRegions[index];
                List<MemoryRange> ranges = driver.MemoryRanges.Where(range => range.MemoryRegionIndex == index).ToList();
                switch (step.OperationType)
                {
                    case DriverOperationType.BlankCheck:
                        try
                        {
                            region.BlankCheck();
                            result.Steps.Add($"{meaning}: {region.Name} - blank");
                        }
                        catch (ViperException notBlank) when (eraseFollows)
                        {
                            // Before an erase, the blank check only records the region's state.
                            result.Steps.Add($"{meaning}: {region.Name} - not blank, erase follows ({notBlank.Message})");
                        }
                        break;
                    case DriverOperationType.Program:
                        ranges.ForEach(region.Program);
                        result.Steps.Add($"{meaning}: {region.Name} - programmed");
                        break;
                    case DriverOperationType.Verify:
                        ranges.ForEach(region.Verify);
                        result.Steps.Add($"{meaning}: {region.Name} - verified");
                        break;
                    case DriverOperationType.ReadOperation:
                        foreach (MemoryRange range in ranges)
                        {
                            byte[] data = region.Read(range);
                            result.ReadBack[index] = data;
                            result.Steps.Add($"{meaning}: {region.Name} - read {data.Length} bytes, CRC-32 0x{FlashOperationCrc32.Crc32(data):X8}");
                        }
                        break;
                    case DriverOperationType.FlashCrcState:
                        foreach (MemoryRange range in ranges)
                            result.Steps.Add($"{meaning}: {region.Name} - CRC-32 0x{region.CheckCrc(range):X8} matches");
                        break;
                    default:
                        throw new ViperException(AlgoFoundation.ErrorCodes.InternalError, $"Step {step.OperationType} carries no operation");
                }
            }
        }

        /// <summary>Sets the [Configurable] property of that name, from hex (0x..), decimal or an enum name.</summary>
        private static bool Configure(IRun operation, string name, string value)
        {
            PropertyInfo property = operation.GetType().GetProperty(name);
            if (property == null || property.GetCustomAttribute<ConfigurableAttribute>() == null)
                return false;
            Type type = property.PropertyType;
            object parsed = type.IsEnum ? Enum.Parse(type, value)
                : value.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                    ? Convert.ChangeType(ulong.Parse(value.Substring(2), NumberStyles.HexNumber), type)
                    : Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            property.SetValue(operation, parsed);
            return true;
        }
    }
}
