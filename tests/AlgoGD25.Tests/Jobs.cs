/*
 * Shared helpers that describe each driver class and run jobs on a simulated flash part. Cases
 * maps each driver name to its two flows, its expected error codes, its lock bit, its first
 * security register address and its settings key for Status Register 1; All and
 * WithSecurityRegisters turn these into test rows. Part builds a part from a driver's ID and size,
 * Data and Settings build the job inputs, and Run hands them to JobRunner with a newly created
 * driver, so only the part carries state from one run to the next. ReadFlash, ReadSecurityRegister
 * and ProgramFlash work on the part outside any job.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Host;

namespace AlgoGD25.Tests
{
    /// <summary>What a driver's second flow does with a region.</summary>
    public enum SecondFlow { Verify, BlankCheck, Read }

    /// <summary>One driver class: its flows, its errors and where its first security register lies.</summary>
    public record DriverCase(string Name, ExecutionFlowType Program, ExecutionFlowType Second, SecondFlow Kind,
        ErrorCodes NoRegionError, ErrorCodes LockError, byte LockBit, long SecurityAddress, string Register);

    /// <summary>Runs jobs as the example does: a new driver, the simulated part and the job runner.</summary>
    public static class Jobs
    {
        /// <summary>
        /// Every part that Part builds gets this ID; UniqueIdText holds the same 16 bytes as spaced
        /// uppercase hex, the form the tests look for in device info.
        /// </summary>
        public static readonly byte[] UniqueId = Convert.FromHexString("A1A2A3A4A5A6A7A8B1B2B3B4B5B6B7B8");
        public const string UniqueIdText = "A1 A2 A3 A4 A5 A6 A7 A8 B1 B2 B3 B4 B5 B6 B7 B8";

        /// <summary>
        /// Only Command and AddressBytes of the two read commands are used, and both go straight to
        /// the part's Read.
        /// </summary>
        private static readonly SQspiCommandParameters ReadArray = new SQspiCommandParameters("Read", 0x03, 1, 1, 1, 4, 0, 0);
        private static readonly SQspiCommandParameters ReadSecurity = new SQspiCommandParameters("Read Security Register", 0x48, 1, 1, 1, 4, 0, 8);
        private static readonly SQspiCommandParameters ProgramArray = new SQspiCommandParameters("Program", 0x02, 1, 1, 1, 4, 0, 0, 5, 6);

        /// <summary>
        /// Keyed by Name, so a duplicate name would throw when the class initialises.
        /// SecurityAddress -1 marks the one driver without security register data. Register is the
        /// key Settings uses: StatusReg for AlgoGd25 and StatusReg1 for the rest.
        /// </summary>
        public static readonly Dictionary<string, DriverCase> Cases = new[]
        {
            new DriverCase("AlgoGd25", ExecutionFlowType.PopulateOperationQueueBybceStatus, ExecutionFlowType.PopulateOperationQueueBycrcStatus,
                SecondFlow.Verify, ErrorCodes.BadArgument, 0, 0, -1, "StatusReg"),
            new DriverCase("AlgoGD25xQxxE", ExecutionFlowType.Programming, ExecutionFlowType.Verification,
                SecondFlow.Verify, ErrorCodes.Production_Bad_Parameter, ErrorCodes.ProductionProcessInvalidInput, 0x04, 0x0000, "StatusReg1"),
            new DriverCase("AlgoGd2532C", ExecutionFlowType.Production, ExecutionFlowType.Debug,
                SecondFlow.Verify, ErrorCodes.TestPerformedWithoutEnabledRegions, ErrorCodes.OtpLocked, 0x08, 0x1000, "StatusReg1"),
            new DriverCase("AlgoGd25Lx", ExecutionFlowType.Production, ExecutionFlowType.ECC,
                SecondFlow.BlankCheck, ErrorCodes.InvalidConfiguration, ErrorCodes.OtpLocked, 0x08, 0x1000, "StatusReg1"),
            new DriverCase("AlgoGd25Fxxx", ExecutionFlowType.NORMAL, ExecutionFlowType.BLANK_CHECK,
                SecondFlow.BlankCheck, ErrorCodes.BAD_ARGUMENT, ErrorCodes.OtpLocked, 0x08, 0x1000, "StatusReg1"),
            new DriverCase("AlgoGd25WQ", ExecutionFlowType.WriteFlow, ExecutionFlowType.ReadFlow,
                SecondFlow.Read, ErrorCodes.DriverApiInputError, ErrorCodes.OtpLocked, 0x08, 0x1000, "StatusReg1"),
            new DriverCase("AlgoGd25UF", ExecutionFlowType.WriteFlow, ExecutionFlowType.ReadFlow,
                SecondFlow.Read, ErrorCodes.DriverApiInputError, ErrorCodes.OtpLocked, 0x08, 0x1000, "StatusReg1"),
            new DriverCase("AlgoGd25LB", ExecutionFlowType.Job, ExecutionFlowType.Bce,
                SecondFlow.BlankCheck, ErrorCodes.InconsistentKeywordError, ErrorCodes.OtpLocked, 0x08, 0x1000, "StatusReg1"),
            new DriverCase("AlgoGd25R", ExecutionFlowType.SiteRegionAware, ExecutionFlowType.SiteRunOnce,
                SecondFlow.Read, ErrorCodes.InternalError, ErrorCodes.OtpLocked, 0x08, 0x1000, "StatusReg1"),
            new DriverCase("AlgoGd25R256x", ExecutionFlowType.Run, ExecutionFlowType.PreRun,
                SecondFlow.Verify, ErrorCodes.InvalidArguments, ErrorCodes.OtpLocked, 0x08, 0x1000, "StatusReg1"),
            new DriverCase("AlgoGd25Q", ExecutionFlowType.Program, ExecutionFlowType.CollectInfo,
                SecondFlow.Read, ErrorCodes.FatalError, ErrorCodes.Device_403_DeviceOTPRegionsAlreadyProtected, 0x04, 0x0000, "StatusReg1"),
            new DriverCase("AlgoGd25B512ME", ExecutionFlowType.Program, ExecutionFlowType.Read,
                SecondFlow.Read, ErrorCodes.NoRegionsEnabled, ErrorCodes.VerifyFail, 0x08, 0x0000, "StatusReg1"),
        }.ToDictionary(driver => driver.Name);

        public static IEnumerable<object[]> All => Cases.Keys.Select(name => new object[] { name });

        /// <summary>
        /// Keeps only drivers with a SecurityAddress of 0 or more, which leaves out AlgoGd25.
        /// </summary>
        public static IEnumerable<object[]> WithSecurityRegisters => Cases.Values.Where(c => c.SecurityAddress >= 0).Select(c => new object[] { c.Name });

        /// <summary>
        /// Finds the driver type by simple name among all types in the assembly of AlgoGd25 and
        /// creates it with its parameterless constructor. Single throws when no type, or more than
        /// one, has that name. Every call returns a new instance.
        /// </summary>
        public static BaseAlgo Driver(string name)
        {
            return (BaseAlgo)Activator.CreateInstance(typeof(AlgoGd25).Assembly.GetTypes().Single(type => type.Name == name));
        }

        /// <summary>
        /// A driver is created only to read its ChipId and its array size, NumUserPages times
        /// PageSize. A given jedecId replaces the ChipId so a test can present a part with another
        /// ID.
        /// </summary>
        public static SimulatedFlashPart Part(string name, byte[] jedecId = null)
        {
            BaseAlgo driver = Driver(name);
            return new SimulatedFlashPart(jedecId ?? driver.ChipId, UniqueId, driver.NumUserPages * driver.PageSize);
        }

        public static JobResult Run(string name, SimulatedFlashPart part, ExecutionFlowType flow, int job, int bce,
            List<MemoryRange> ranges, Dictionary<string, string> settings = null)
        {
            // A new driver and a new API over the given part are built on every call, so driver
            // state starts fresh while the part keeps what earlier runs wrote.
            return JobRunner.Run(Driver(name), new AlgoFpgaApiv04(part), flow, job, bce, ranges, settings);
        }

        /// <summary>Flash data at 0x180, across a page boundary, and, where the driver has them, security register data.</summary>
        public static List<MemoryRange> Data(DriverCase driver, int seed = 1)
        {
            // A fixed seed gives the same bytes on every call, so a test can build the data again
            // and compare. The 32 security bytes are the next values from the same generator.
            var random = new Random(seed);
            var flash = new byte[700];
            random.NextBytes(flash);
            var ranges = new List<MemoryRange> { new MemoryRange { MemoryRegionIndex = 0, StartAddress = 0x180, Data = flash } };
            if (driver.SecurityAddress >= 0)
            {
                var security = new byte[32];
                random.NextBytes(security);
                ranges.Add(new MemoryRange { MemoryRegionIndex = 1, StartAddress = 0, Data = security });
            }
            return ranges;
        }

        public static Dictionary<string, string> Settings(DriverCase driver, string statusRegister1)
        {
            // There is one entry only, keyed by the driver's own Register name, so one value
            // reaches the right setting for every driver.
            return new Dictionary<string, string> { [driver.Register] = statusRegister1 };
        }

        /// <summary>Reads the main array, the part powered up again after its job.</summary>
        public static byte[] ReadFlash(SimulatedFlashPart part, long address, int length)
        {
            part.PowerUp();
            part.Read(ReadArray.Command, ReadArray.AddressBytes, (uint)address, length, out byte[] data);
            return data;
        }

        /// <summary>
        /// Works like ReadFlash but with the security register read command, so address is a
        /// security register address such as 0x1000.
        /// </summary>
        public static byte[] ReadSecurityRegister(SimulatedFlashPart part, long address, int length)
        {
            part.PowerUp();
            part.Read(ReadSecurity.Command, ReadSecurity.AddressBytes, (uint)address, length, out byte[] data);
            return data;
        }

        /// <summary>Programs bytes of the main array as a caller of the API would.</summary>
        public static void ProgramFlash(SimulatedFlashPart part, long address, byte[] data)
        {
            // Writes through the API with writeEnable and waitReady both true, outside any job, so
            // a test can put data on the part before a job runs.
            new AlgoFpgaApiv04(part).WriteCmdFifoData(ProgramArray, (uint)address, data, true, true);
        }
    }
}
