/*
 * Configures a driver for a 16-Mbit SPI NOR flash on top of the GD25 base driver and builds the
 * operations it runs. The constructor sets device metadata, and Init turns it into a shared
 * Parameters object, command descriptors, four memory regions (main flash and three security
 * registers), and pre, post, power and erase operations. ConstructOperationQueue then picks those
 * operations by list position, so it needs Init to have filled PreRegionOperations[0..3] and
 * PostRegionOperations[0]. Validate first records which security registers have data ranges, then
 * runs the base validation.
 */
using System;
using AlgoApi;
using AlgoFoundation;
using static AlgoGD25.AlgoGd2532C.Constants;
using Newtonsoft.Json;
using AlgoDioBase;
using System.Collections.Generic;
using AlgoDioBase.StdOperations;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;

namespace AlgoGD25.AlgoGd25LB
{
    /// <summary>
    /// Implementation of Magic Driver for GD25LB spi nor flash product
    /// </summary>
    public class AlgoGd25LB : AlgoGD25.AlgoGd2532C.AlgoGd2532C
    {
        /// <summary>
        /// Initialize your algorithm with values from the device data sheet.
        /// Setting up this algorithm is done in AlgoEngine constructor.
        /// Class AlgoGd25LB will contain all information regarding the algorithm.
        /// This constructor sets additional metadata that is only used to generate testplans.
        /// </summary>
        public AlgoGd25LB()
        {

            Name = "GigaDevice Gd25xx support";
            DriverFeature = "Standard Support";
            Keywords = "Serial Flash Memory";
            Manufacturer = ManufacturerList.GigaDevice;
            AlgoTypeVersion = 0x01u;
            Version = 0x00u;
            AlgoFlavor = 0x00u;
            DeviceId = 0x9A4Cu;
            MemorySize = "16-Mbit";
            DeviceMenuName = "GD25LB16ESIG";
            PartNamesString = "GD25LB16ESIG,GD25LB16ESFG";
            DevicePackage = "SO8";

            AdapterListString = "130104";

            // Copied into Parameters.ChipId in Init.
            ChipId = new byte[] { 0xC8, 0x60, 0x15 };
            // 32 * 256 = 8192 pages of PageSize 0x100 (256) bytes gives 2,097,152 bytes, which is
            // the 16 Mbit named in MemorySize.
            NumUserPages = 32 * 256;
            // Each of the three security register regions and the erase operation receive this
            // page count in Init.
            NumberOfOtpRegionPages = 4;
            // Read a few lines below to choose the pin filter, so it must be set before that
            // check.
            HasResetPin = false;

            IoVoltage = VoltageLevel._1_80_Volts;
            PageSize = 0x100;

            // Must follow the assignments of DeviceId, Version, AlgoTypeVersion and AlgoFlavor;
            // moving it earlier would build the id from their earlier values.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            ClockSpeed = ClockFrequency._48_MHz;

            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            // In the footnote layout the second byte holds S15-S8, so its default 0x02 sets only
            // S9, the Quad Enable bit listed as unchangeable.
            Gd25StatusRegisterDefault = new byte[] { 0x00, 0x02 };
            Gd25StatusRegisterMask = new byte[] { 0xFC, 0x7A };

            FootNotes =
              "Register Definition:\r\n" +
              "Status Register 1: S7 - S0\n" +
              "  Bit        Name                              Settings:    \n" +
              "   7         Status Register Protect 0         0: Disabled(Default), 1: Enabled\n" +
              "  6-2        Block Protection Bits[4:0]        See Protected Area table\r\n" +
              "\r\n" +
              "Status Register 2: S15 - S8\n" +
              "  Bit        Name                              Settings:    \n" +
              "  14         Complement Protect                0: Non-Reversed, 1: Reversed\n" +
              " 13-11       Lock Bit[3:1]                     0: Unlocked(Default), 1: Locked (OTP)\n" +
              "   9         Quad Enable                       1: Enabled (Cannot change)\r\n" +
              "   8         Status Register Protect 1         0: Disabled(Default), 1: Enabled";

            // With HasResetPin false as set above, the second list is used; the two lists differ
            // only by EX17.
            if (HasResetPin)
            {
                PinResourceFilter = new[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX17", "EX18" };
            }
            else
            {
                PinResourceFilter = new[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX18" };
            }

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Set to 4 in the constructor; with OtpPageSize equal to PageSize, each security register
        /// region is built from 4 pages of 256 bytes.
        /// </summary>
        protected uint NumberOfOtpRegionPages { get; set; }

        public override void Init()
        {
            // The adapter and part-name strings set in the constructor are only turned into lists
            // here, so they must be assigned before Init runs.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The "as" cast gives null when FpgaApi is not an AlgoFpgaApiv04, and every operation
            // built below receives this reference.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // One settings object is shared by every region and operation created in Init, so they
            // all see the same page sizes, timeouts and status register arrays.
            Parameters = new AlgoGd25AlgorithmSettings(this)
            {
                DutId = DutId,
                PageSize = PageSize,
                OtpPageSize = PageSize,
                NumUserPages = NumUserPages,
                ClockSpeed = ClockSpeed,
                DataWidth = DataWidth,
                DataMode = DataMode,
                IoVoltage = IoVoltage,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,
                ChipId = ChipId,
                BlankState = BlankState,
                Gd25StatusRegisterDefault = Gd25StatusRegisterDefault,
                Gd25StatusRegisterMask = Gd25StatusRegisterMask
            };

            // The two read descriptors differ only in name, opcode and one width argument, 2 for
            // dual and 4 for quad.
            var cmdDualOutputFastRead = new SQspiCommandParameters("Dual Output Fast Read", 0x3Bu, 1u, 1u, 2u, 3u, 0u, 8u);
            var cmdQuadOutputFastRead = new SQspiCommandParameters("Quad Output Fast Read", 0x6Bu, 1u, 1u, 4u, 3u, 0u, 8u);
            var cmdQuadPageProgram = new SQspiCommandParameters("Quad Page Program", 0x32u, 1u, 1u, 4u, 3u, 0u, 0u, 5u, 6u, 0xFCu, 0u, 0xFFu);

            // All three security registers share these two descriptors; each region is told which
            // register it is by the base value passed last to its constructor.
            var cmdReadSecurityRegisters = new SQspiCommandParameters("Read Security Registers", 0x48u, 1u, 1u, 1u, 3u, 0u, 8u);
            var cmdProgramSecurityRegisters = new SQspiCommandParameters("Program Security Registers", 0x42u, 1u, 1u, 1u, 3u, 0u, 0u, 5u, 6u, 0xFCu, 0u, 0xFFu);

            IDictionary<string, string> flashDictionary = new Dictionary<string, string>();

            // The main array gets 8192 pages, and reads use the dual and quad descriptors while
            // programming uses quad page program.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashDictionary, FpgaApiV04, Parameters, cmdDualOutputFastRead, cmdQuadOutputFastRead, cmdQuadPageProgram);
            MemoryRegions.Add(FlashCrc32);

            // A single dictionary instance is handed to all three security register regions, while
            // the flash region has its own.
            IDictionary<string, string> OtpDictionary = new Dictionary<string, string>();

            SecurityRegister1 = new AlgoGd25SecurityRegister("Security Register 1", NumberOfOtpRegionPages, OtpDictionary, FpgaApiV04, Parameters, cmdReadSecurityRegisters, cmdProgramSecurityRegisters, (uint)AlgoGd25SecurityRegister.SecurityRegisterBase.Register1);
            MemoryRegions.Add(SecurityRegister1);

            SecurityRegister2 = new AlgoGd25SecurityRegister("Security Register 2", NumberOfOtpRegionPages, OtpDictionary, FpgaApiV04, Parameters, cmdReadSecurityRegisters, cmdProgramSecurityRegisters, (uint)AlgoGd25SecurityRegister.SecurityRegisterBase.Register2);
            MemoryRegions.Add(SecurityRegister2);

            SecurityRegister3 = new AlgoGd25SecurityRegister("Security Register 3", NumberOfOtpRegionPages, OtpDictionary, FpgaApiV04, Parameters, cmdReadSecurityRegisters, cmdProgramSecurityRegisters, (uint)AlgoGd25SecurityRegister.SecurityRegisterBase.Register3);
            MemoryRegions.Add(SecurityRegister3);

            // Erase and/or Blankcheck operations

            // Pre Erase/Blankcheck operations

            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            // ConstructOperationQueue reads this list by index: 0 is the id check, 1 this
            // protection check, 2 the unique-id read and 3 the status register clear, so adding or
            // reordering entries changes what the queue runs.
            PreRegionOperations.Add(new AlgoGd25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoGd25B.AlgoGd25BReadUniqueId(FpgaApiV04, Parameters));
            // Both default bytes are passed, and the clear ignores the one-time lock bits S11-S13
            // (0xC7) that cannot be cleared. The post step at PostRegionOperations[0] receives the
            // whole default array.
            PreRegionOperations.Add(new AlgoGd25ClearStatusRegister2Bytes(FpgaApiV04, Parameters, Parameters.Gd25StatusRegisterDefault[0], Parameters.Gd25StatusRegisterDefault[1], 0xC7));

            // Post Erase/Blankcheck operations

            PostRegionOperations.Add(new AlgoGd25StatusRegister2Bytes(FpgaApiV04, Parameters, Parameters.Gd25StatusRegisterDefault));

            // Power On/Off operations

            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // The erase operation is given the security register page count as well as Parameters.
            EraseOperation = new AlgoGd25EraseWithOtpSupport(FpgaApiV04, Parameters, NumberOfOtpRegionPages);
        }

        /// <summary>
        /// Optionally collect device information to simplify future debugging. Save a file to the Results folder. Optional.
        /// </summary>
        /// <returns></returns>
        public override string CollectDeviceInfo()
        {
            // The serial number is the string formed from Parameters.UniqueId; it is paired with a
            // standard block that gets no values here, and both are serialized to JSON as one
            // object.
            var serialNumber = new DeviceSpecificDataSerialized<string>((FpgaApiV04 as AlgoApi.AlgoFpgaApiv04).CreateStringFromBuffer("", Parameters.UniqueId));
            var stdDeviceData = new StdDeviceDataSerialized();

            return JsonConvert.SerializeObject(new DeviceSpecificDataSerialized<DeviceSpecificDataSerialized<string>, StdDeviceDataSerialized>(serialNumber, stdDeviceData));
        }

        /// <summary>
        /// Construct the Erase, Blankcheck and Firmware Download Operation inside one driver operation
        /// </summary>
        /// <param name="type"> execution flow type, whether to perform a job or bce</param>
        /// <param name="enabledRegions">enabled region index, could be empty for a job but must be one region at minimum for a bce</param>
        /// <returns></returns>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> driverOperations = new Queue<DriverOperation>();

            // Converted to int so it can be compared with the integer casts of JobProcessType
            // below.
            var jobProcessEnum = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.Job)
            {
                // Only Program maps to JobOperation.Program; Verify and every other value are
                // recorded as Blankcheck.
                Parameters.JobOperation = jobProcessEnum == (int)JobProcessType.Program ?
                                            JobOperation.Program : JobOperation.Blankcheck;

                driverOperations.Enqueue(new DriverOperation(DriverOperationType.StandardOperation, PreRegionOperations[0]));    // id check
                driverOperations.Enqueue(new DriverOperation(DriverOperationType.StandardOperation, PreRegionOperations[1]));    // check security register protection if any
                // Unique-id read and status register clear join the queue only when programming; a
                // verify job gets just the id and protection checks before its region steps.
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.StandardOperation, PreRegionOperations[2]));    // unique id
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.StandardOperation, PreRegionOperations[3]));    // clear status register
                }


                // JobBCE queues region enable, erase and blankcheck; Erase queues erase and
                // blankcheck; RasteringOnly queues only erase; Blankcheck queues only blankcheck;
                // any other value adds none of these.
                var bceProcessEnum = Convert.ToInt32(JobBceProcessEnum);
                if (bceProcessEnum == (int)JobBceProcessType.JobBCE)
                {
                    // Region enabling is queued only for JobBCE, ahead of the erase it prepares.
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.RegionEnableOperation, null, enabledRegions));
                }

                if (bceProcessEnum == (int)JobBceProcessType.JobBCE ||
                    bceProcessEnum == (int)JobBceProcessType.Erase ||
                    bceProcessEnum == (int)JobBceProcessType.RasteringOnly)
                {
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.RegionOperation, EraseOperation));
                }

                if (bceProcessEnum == (int)JobBceProcessType.JobBCE ||
                    bceProcessEnum == (int)JobBceProcessType.Erase ||
                    bceProcessEnum == (int)JobBceProcessType.Blankcheck)
                {
                    // Queued after the erase step, so when both are selected the blankcheck runs
                    // on the erased regions.
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.RegionBlankCheckOperation, null, enabledRegions));

                }

                // A job with null or empty regions still gets the checks, any erase or blankcheck
                // steps and the final status step, but no program or verify step.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    switch (jobProcessEnum)
                    {
                        // Programming is followed by a CRC pass over the same regions, which
                        // verifies what was written.
                        case (int)JobProcessType.Program:

                            // program and verify the flash physical memory

                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.RegionVariableFirmwareDownloadOperation, null, enabledRegions));        // program flash
                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.RegionCrc32Operation, null, enabledRegions));                         // Flash CRC

                            break;

                        // Verify writes nothing and only compares CRCs of the enabled regions.
                        case (int)JobProcessType.Verify:

                            // verify flash CRC

                            driverOperations.Enqueue(new DriverOperation(DriverOperationType.RegionCrc32Operation, null, enabledRegions));                         // Flash CRC

                            break;

                        // Other job types add no region steps here.
                        default:
                            break;
                    }

                }
            }
            else if (type == ExecutionFlowType.Bce)
            {
                // A BCE flow runs none of the pre-region checks and clears the job operation.
                Parameters.JobOperation = JobOperation.NoOperation;

                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    driverOperations.Enqueue(new DriverOperation(DriverOperationType.RegionBceOperation, null, enabledRegions));
                }
                else
                {
                    // Unlike the job flow, a BCE flow with null or empty regions stops here with
                    // an exception and returns no queue.
                    throw new ViperException(ErrorCodes.InconsistentKeywordError, "ConstructOperationQueue has been called without a region enabled.");
                }


            }


            // Queued for every flow that reaches this point; for a type that is neither Job nor
            // Bce, this status step is the only entry.
            driverOperations.Enqueue(new DriverOperation(DriverOperationType.StandardOperation, PostRegionOperations[0]));    // status

            return driverOperations;
        }


        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Refreshes OtpDataFlags from the current MemoryRanges before the operations are
            // validated.
            CheckForSecurityRegisterData(MemoryRanges);
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        public void CheckForSecurityRegisterData(IList<MemoryRange> currentRange)
        {
            // Cleared first so the flags reflect only the ranges passed in; an empty list leaves
            // 0x00.
            OtpDataFlags = 0;

            // Each security register adds its own bit: register 1 gives 0x08, register 2 0x10 and
            // register 3 0x20. Ranges in registers 1 and 3 give 0x08 | 0x20 = 0x28, and several
            // ranges in one register set its bit only once.
            foreach (var range in currentRange)
            {
                if (range.MemoryRegionIndex == (uint)MemoryRegionIndex.SecurityRegister1)
                {
                    OtpDataFlags |= 0x08;
                }

                if (range.MemoryRegionIndex == (uint)MemoryRegionIndex.SecurityRegister2)
                {
                    OtpDataFlags |= 0x10;
                }

                if (range.MemoryRegionIndex == (uint)MemoryRegionIndex.SecurityRegister3)
                {
                    OtpDataFlags |= 0x20;
                }
            }

            // Logged as two hex digits, for example 0x28 for the case above.
            BaseAlgo.Logger.Info(" Info Row Flag = 0x{0:X2}", OtpDataFlags);
        }
    }
}
