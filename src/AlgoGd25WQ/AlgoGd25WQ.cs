/*
 * Describes an 8-Mbit serial flash part and builds its driver operations. The constructor fixes
 * the device constants. The StatusRegister3Enabled flag decides whether the part is treated as
 * having two or three status registers. It selects the footnote text, the status mask and default,
 * whether a third security register exists, and which status-register operations are created. Init
 * copies the constants into one AlgoGd25AlgorithmSettings object passed to every region and
 * operation. ConstructOperationQueue then selects those operations by list position and by the job
 * settings. Validate inspects the target ranges for security-register data before validating the
 * operation lists.
 */
using AlgoApi;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using System;
using ViperExceptions;
using AlgoGD25.AlgoGd2532C;
using AlgoGD25.AlgoGd25Uf;
using static AlgoDioBase.Common.AlgoHelper;

namespace AlgoGD25.AlgoGd25WQ
{
    public class AlgoGd25WQ : AlgoGd2532C.AlgoGd2532C
    {
        public AlgoGd25WQ()
        {
            Name = "GigaDevice support";
            DriverFeature = "Standard Support";
            Keywords = "Serial Flash Memory";
            Manufacturer = ManufacturerList.GigaDevice;
            AlgoTypeVersion = 1;
            Version = 1;
            AlgoFlavor = 0;
            DeviceId = 0x5A31;
            MemorySize = "8-Mbit";
            DeviceMenuName = "GD25WQ80ESIG";

            PartNamesString =
                "GD25WQ80ESIG,GD25WQ80ESIS,GD25WQ80ESJG,GD25WQ80ESJS,GD25WQ80ESEG,GD25WQ80ESES,GD25WQ80ESFG,GD25WQ80ESFS";
            DevicePackage = "SO8";
            AdapterListString = "130104";
            ChipId = new byte[] { 0xC8, 0x65, 0x14 };
            // 0x1000 pages of 256 bytes give 1,048,576 bytes, the 8 Mbit in MemorySize, so the two
            // must be changed together.
            NumUserPages = 0x1000;
            Srp1FunctionEnabled = false;
            // This flag is set false, so the two-register footnote, mask and default apply. Init
            // then creates two security registers and the two-byte status operations.
            StatusRegister3Enabled = false;
            HasResetPin = false;
            NumberOfOtpRegionPages = 0x04;
            IoVoltage = VoltageLevel.Volt1_8;
            PageSize = 256;
            // DriverId depends on DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so it must be
            // computed after all four are set.
            DriverId = CalculateDriverId(DeviceId, Version, (uint)AlgoTypeVersion, (uint)AlgoFlavor);
            ClockSpeed = ClockFrequency.Freq30MHz;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            // These two-byte arrays serve the two-register case. They are replaced by three-byte
            // arrays below only when StatusRegister3Enabled is true at this point.
            Gd25StatusRegisterDefault = new byte[2] { 0x00, 0x00 };
            Gd25StatusRegisterMask = new byte[2] { 0xFC, 0x5F };

            FootNotes = @"Register definition: ";
            FootNotes +=
                @"
Status Register 1: S7 - S0
  Bit        Name                              Settings:    
   7         Status Register Protect 0         0: Disabled(Default), 1: Enabled
  6-2        Block Protection Bits[4:0]        See Protected Area table";

            // With the flag set false above, this branch is the one taken; the else-if branch is
            // the exact opposite test.
            if (!StatusRegister3Enabled)
            {
                FootNotes +=
                    @"

Status Register 2: S15 - S8
  Bit        Name                              Settings:    
  14         Complement Protect                0: Non-Reversed, 1: Reversed
 11-10       Lock Bit[1:0]                     0: Unlocked(Default), 1: Locked (OTP)
   9         Quad Enable                       0: Disabled(Default), 1: Enabled
   8         Status Register Protect 1         0: Disabled(Default), 1: Enabled";
            }
            else if (StatusRegister3Enabled)
            {
                FootNotes +=
                    @"

Status Register 2: S15 - S8
  Bit        Name                              Settings:    
  14         Complement Protect                0: Non-Reversed, 1: Reversed
 11-10       Lock Bit[1:0]                     0: Unlocked(Default), 1: Locked (OTP)
   9         Quad Enable                       0: Disabled(Default), 1: Enabled

Status Register 3: S23 - S16
  Bit        Name                              Settings:
 22-21       DRV 1-0                           See Driver Encoding table
  16         Dummy Configuration Bit (DC 1-0)  See Dummy Configuration Table";

                Gd25StatusRegisterMask = new byte[3] { 0xFC, 0x7B, 0x61 };
                Gd25StatusRegisterDefault = new byte[3] { 0x00, 0x00, 0x20 };
            }

            // HasResetPin is false above, so the list without EX17 is assigned.
            if (HasResetPin)
            {
                PinResourceFilter = new[]
                {
                    "EX1&SKIP",
                    "EX9",
                    "EX10",
                    "EX11",
                    "EX12",
                    "EX17",
                    "EX18"
                };
            }
            else
            {
                PinResourceFilter = new[]
                {
                    "EX1&SKIP",
                    "EX9",
                    "EX10",
                    "EX11",
                    "EX12",
                    "EX18"
                };
            }

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// These are public fields, so they can be changed after construction. A change to
        /// StatusRegister3Enabled made then is seen by Init, but not by the mask, default and
        /// footnotes already set in the constructor.
        /// </summary>
        public bool StatusRegister3Enabled;
        public uint NumberOfOtpRegionPages;

        /// <summary>
        /// Init must run after the constructor and before ConstructOperationQueue. It builds
        /// Parameters from the constructor's values and fills MemoryRegions and PreRegionOperations
        /// in the order the queue builder relies on.
        /// </summary>
        public override void Init()
        {
            // Convert the comma separated string to a list of strings
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The as cast yields null when FpgaApi is not an AlgoFpgaApiv04; every operation below
            // receives that result.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            var command0 = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 3, 0, 8);
            var command1 = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 3, 0, 8);
            var command2 = new SQspiCommandParameters("Page Programming Quad", 0x32, 1, 1, 4, 3, 0, 0, 0x05, 0x06, 0xFC, 0, 0xFF); // Page Program/Auto Erase Page Command

            // Parameters is built before the regions because each region and operation is given
            // this same instance. ConstructOperationQueue later sets JobOperation on it.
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
            var flashParameters = new Dictionary<string, string>();

            // Create the flash data region operations
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashParameters, FpgaApiV04, Parameters,
                command0, command1, command2);
                
            MemoryRegions.Add(FlashCrc32);

            // command3 and command4 serve only the security registers, which also share one
            // parameter dictionary and the page count.
            var command3 = new SQspiCommandParameters("Read/Verify Security Register", 0x48, 1, 1, 1, 3, 0, 8);
            var command4 = new SQspiCommandParameters("Write Security Register", 0x42, 1, 1, 1, 3, 0, 0, 0x5, 0x6, 0xFC,
                0, 0xFF);

            var securityRegisterParameters = new Dictionary<string, string>();

            // Create the security register data region operations
            SecurityRegister1 = new AlgoGd25SecurityRegister("Security Register 1", NumberOfOtpRegionPages,
                securityRegisterParameters, FpgaApiV04, Parameters, command3, command4, 16);
            MemoryRegions.Add(SecurityRegister1);

            // 256 / 8 * 1 is integer arithmetic evaluated left to right as (256 / 8) * 1 = 32;
            // Security Register 1 gets 16.
            SecurityRegister2 = new AlgoGd25SecurityRegister("Security Register 2", NumberOfOtpRegionPages,
                securityRegisterParameters, FpgaApiV04, Parameters, command3, command4, 256 / 8 * 1);
            MemoryRegions.Add(SecurityRegister2);

            // Without StatusRegister3Enabled, MemoryRegions receives Flash plus only two security
            // registers.
            if (StatusRegister3Enabled)
            {
                SecurityRegister3 = new AlgoGd25SecurityRegister("Security Register 3", NumberOfOtpRegionPages,
                    securityRegisterParameters, FpgaApiV04, Parameters, command3, command4, 48);
                MemoryRegions.Add(SecurityRegister3);
            }

            // Create the start of sequence operations

            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // The order differs from AlgoGd25UF: index 1 is the protection check and index 2 the
            // unique-ID read. Write jobs queue indices 0 and 1 every time and add 2 and 3 only for
            // READWRITEMC. Reads queue only index 0.
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoGd25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoGd25B.AlgoGd25BReadUniqueId(FpgaApiV04, Parameters));

            // Index 3 is a three-byte or a two-byte status clear. Both take the default bytes from
            // Parameters with 0x2 ORed into the second byte, so bit 1 of that byte is set whatever
            // the default holds; the footnote lists that bit (bit 9) as Quad Enable. The
            // three-byte branch reads Gd25StatusRegisterDefault[2], which needs the three-byte
            // array the constructor assigns.
            if (StatusRegister3Enabled)
            {
                PreRegionOperations.Add(new AlgoGd25ClearStatusRegister3BytesTypeA(FpgaApiV04, Parameters,
                    Parameters.Gd25StatusRegisterDefault[0],
                    (byte)(Parameters.Gd25StatusRegisterDefault[1] | 0x2),
                    Parameters.Gd25StatusRegisterDefault[2],
                    0xC7));
                // The post-region status operation matches the register count chosen for the
                // clear, and ConstructOperationQueue appends it last.
                PostRegionOperations.Add(new AlgoGd25StatusRegister3BytesTypeA(FpgaApiV04, Parameters));
            }
            else
            {
                PreRegionOperations.Add(new AlgoGd25ClearStatusRegister2Bytes(FpgaApiV04, Parameters,
                    Parameters.Gd25StatusRegisterDefault[0],
                    (byte)(Parameters.Gd25StatusRegisterDefault[1] | 0x2),
                    0xC7));
                PostRegionOperations.Add(new AlgoGd25StatusRegister2Bytes(FpgaApiV04, Parameters, null));
            }

            // Create the first set of operations to be run
            EraseOperation = new AlgoGd25EraseWithOtpSupport(FpgaApiV04, Parameters, NumberOfOtpRegionPages);
        }

        /// <inheritdoc />
        public override string CollectDeviceInfo()
        {
            
            // UniqueId is wrapped with a newly constructed StdDeviceDataSerialized and serialized
            // to JSON with Newtonsoft.
            var d1 = new DeviceSpecificDataSerialized<string>(FpgaApiV04.CreateStringFromBuffer("",Parameters.UniqueId));
            var d2 = new StdDeviceDataSerialized();
           
            return JsonConvert.SerializeObject(new DeviceSpecificDataSerialized<DeviceSpecificDataSerialized<string>, StdDeviceDataSerialized>(d1,d2));
        }


        /// <inheritdoc />
        /// Operation Queue decision making 
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // The pre-region operations are queued inside each flow branch here. So a type other
            // than WriteFlow or ReadFlow gives a queue holding only the post-region status step.
            var operations = new Queue<DriverOperation>();
            var jobProcessEnum = Convert.ToInt32(this.JobProcessEnum);

            if (type == ExecutionFlowType.WriteFlow)
            {
                // 0 selects READWRITEMC, and any other value selects READWRITEONFLY. The result
                // decides whether indices 2 and 3 are queued.
                Parameters.JobOperation = ((jobProcessEnum == 0) ? JobOperation.READWRITEMC : JobOperation.READWRITEONFLY);
            
                operations.Enqueue(
                    new DriverOperation(DriverOperationType.NewRunInstance, PreRegionOperations[0]));
                operations.Enqueue(
                    new DriverOperation(DriverOperationType.NewRunInstance, PreRegionOperations[1]));
                // Example: WriteFlow, JobProcessEnum 1, JobBceProcessEnum 2 and one region give
                // five entries: ID check, protection check, blank check, verify and the
                // post-region step. The unique-ID read and the status clear are skipped.
                if (Parameters.JobOperation == JobOperation.READWRITEMC)
                {
                    operations.Enqueue(
                        new DriverOperation(DriverOperationType.NewRunInstance, PreRegionOperations[2]));
                    operations.Enqueue(
                        new DriverOperation(DriverOperationType.NewRunInstance, PreRegionOperations[3]));
                }

                // JobBceProcessEnum 4 adds override, erase and blank check; 3 adds erase and blank
                // check; 1 adds erase only; 2 adds blank check only; any other value adds none.
                var jobBceProcessEnum = Convert.ToInt32(this.JobBceProcessEnum);
                if (jobBceProcessEnum == 4)
                {
                    operations.Enqueue(
                        new DriverOperation(DriverOperationType.OverrideBlankCheckOperation, null, enabledRegions));
                }
                if (jobBceProcessEnum == 4 || jobBceProcessEnum == 3 || jobBceProcessEnum == 1)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.RunPreRunPreOperation,
                        EraseOperation));
                }

                if (jobBceProcessEnum == 4 || jobBceProcessEnum == 3 || jobBceProcessEnum == 2)
                {
                    operations.Enqueue(
                        new DriverOperation(DriverOperationType.BlankCheckOperation, null, enabledRegions));
                }
                
                // A null or empty region list is not an error here. Program and verify are
                // skipped, and the steps already queued remain. JobProcessEnum 0 queues program
                // and verify, 1 queues verify only, and other values queue neither.
                if (enabledRegions != null && enabledRegions.Length != 0)
                {
                    switch (jobProcessEnum)
                    {
                        case 0:
                            operations.Enqueue(
                                new DriverOperation(DriverOperationType.ProgramOperation, null, enabledRegions));
                            operations.Enqueue(
                                new DriverOperation(DriverOperationType.VerifyOperation, null, enabledRegions));
                            break;
                        case 1:
                            operations.Enqueue(
                                new DriverOperation(DriverOperationType.VerifyOperation, null, enabledRegions));
                            break;
                        default:
                            break;
                    }
                }
            }
            
            if (type == ExecutionFlowType.ReadFlow)
            {
                Parameters.JobOperation = JobOperation.READONLY;
                // A read queues only the ID check before the read itself.
                operations.Enqueue(new DriverOperation(DriverOperationType.NewRunInstance, PreRegionOperations[0]));

                if (enabledRegions != null && enabledRegions.Length != 0)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.ReadOperation, null, enabledRegions));
                }
                else
                {
                    // This throws before the post-region step is added, so no queue is returned
                    // for a read without regions.
                    throw new ViperException(ErrorCodes.DriverApiInputError,
                        "ConstructOperationQueue has been called without a region enabled.");
                }
            }

            // The post-region status step is always last in any returned queue.
            operations.Enqueue(new DriverOperation(DriverOperationType.NewRunInstance, PostRegionOperations[0]));
            return operations;
        }

        /// <inheritdoc />
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // CheckForSecurityRegisterData runs on MemoryRanges before ValidateOperations, so
            // whatever it records is in place when the operation lists are checked.
            CheckForSecurityRegisterData(MemoryRanges);
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations,
                PostRegionOperationsSet2);
        }

    }
}
