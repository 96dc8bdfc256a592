/*
 * Describes one 64-Mbit serial flash part to the programming framework and builds the operation
 * sequences that drive it. The constructor fixes the device constants. Init copies those constants
 * into one AlgoGd25AlgorithmSettings object and passes that same object, with the FPGA API, to
 * every region and sequence operation it creates. ConstructOperationQueue then picks those
 * operations by list position and by the job settings to form the run order, so Init must run
 * before it. Validate records which security-register regions the target ranges touch before the
 * operation lists are validated.
 */
using AlgoApi;
using AlgoDioBase.StdOperations;
using AlgoGD25.AlgoGd2532C;
using AlgoGD25.AlgoGd25WQ;
using AlgoFoundation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using AlgoDioBase;
using static AlgoDioBase.Common.AlgoHelper;

namespace AlgoGD25.AlgoGd25Uf
{
    public class AlgoGd25UF : AlgoGd2532C.AlgoGd2532C
    {
        public AlgoGd25UF()
        {
            Name = "GigaDevice GD25UFxx support";
            DriverFeature = "Standard Support";
            Keywords = "Serial Flash Memory";
            Manufacturer = ManufacturerList.GigaDevice;
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            DeviceId = 0xBA3F;
            MemorySize = "64-Mbit";
            DeviceMenuName = "GD25UF64ESIG";

            PartNamesString = "GD25UF64ESIG,GD25UF64ESIS";
            DevicePackage = "SO8";
            AdapterListString = "130104";
            ChipId = new byte[] {0xC8, 0x83, 0x17};
            // 0x8000 pages of PageSize 256 bytes give 8,388,608 bytes, the 64 Mbit stated in
            // MemorySize, so these two values must be changed together.
            NumUserPages = 0x8000;
            // This page count goes to each of the three security-register regions and to the erase
            // operation in Init.
            NumberOfOtpRegionPages = 0x04;
            HasResetPin = false;
            PageSize = 256;
            // DriverId is derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so this
            // line must stay after all four are assigned.
            DriverId = CalculateDriverId(DeviceId, Version, (uint)AlgoTypeVersion, (uint)AlgoFlavor);
            ClockSpeed = ClockFrequency.Freq20MHz;
            IoVoltage = VoltageLevel.Volt1_2;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            // There is one byte per status register in the footnote table; Init copies this array
            // and the mask into Parameters for the status-register operations.
            Gd25StatusRegisterDefault = new byte[] {0x00, 0x02, 0x20};
            Gd25StatusRegisterMask = new byte[] {0xFC, 0x7A, 0x67};

            FootNotes = @"Register Definition:
Status Register 1: S7 - S0
  Bit        Name                              Settings:    
   7         Status Register Protect 0         0: Disabled(Default), 1: Enabled
  6-2        Block Protection Bits[4:0]        See Protected Area table

Status Register 2: S15 - S8
  Bit        Name                              Settings:    
  14         Complement Protect                0: Non-Reversed, 1: Reversed
 13-11       Lock Bit[3:1]                     0: Unlocked(Default), 1: Locked (OTP)
   9         Quad Enable                       1: Enabled (Cannot change)
   8         Status Register Protect 1         0: Disabled(Default), 1: Enabled

Status Register 2: S23 - S16
  Bit        Name                              Settings:    
 21-22       Output Driver Strength            00:100%, 01:75%(Default), 10:50%, 11:25% 
  18         Low Power Enable (LPE)            0: Disabled(Default), 1: Enabled
 16-17       Dummy Configuration               00(Default) - see data sheet for full list ";

            // HasResetPin is set false above, so the second list, which leaves out EX17, is the
            // one assigned.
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
        protected uint NumberOfOtpRegionPages { get; set; }
        
        
        /// <summary>
        /// Init must run after the constructor, because every value copied into Parameters comes
        /// from there. The order in which regions and pre-region operations are added matters,
        /// since later code addresses them by index.
        /// </summary>
        public override void Init()
        {
            //  Convert the comma separated string to a list of strings 
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The as cast yields null when FpgaApi is not an AlgoFpgaApiv04, and that result is
            // what every operation below receives.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;
            // This same Parameters instance is handed to every region and operation below, and
            // ConstructOperationQueue later sets JobOperation on it.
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
            // command0 to command2 go only to the Flash region; command3 and command4 go only to
            // the security registers.
            var command0 = new SQspiCommandParameters("Dual Output Fast Read", 0x3B, 1, 1, 2, 3, 0, 8);
            var command1 = new SQspiCommandParameters("Quad Output Fast Read", 0x6B, 1, 1, 4, 3, 0, 8);
            var command2 = new SQspiCommandParameters("Quad Page Program", 0x32, 1, 1, 4, 3, 0, 0, 0x05,0x06, 0xFC, 0, 0xFF); // Page Program/Auto Erase Page Command 
            var command3 = new SQspiCommandParameters("Read Security Registers", 0x48, 1, 1, 1, 3, 0, 8);
            var command4 = new SQspiCommandParameters("Program Security Registers", 0x42, 1, 1, 1, 3, 0, 0, 0x5, 0x6, 0xFC, 0, 0xFF);
            
            var flashParameters = new Dictionary<string, string>();

            // Create the flash data region operations
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashParameters, FpgaApiV04, Parameters, command0, command1, command2);
            MemoryRegions.Add(FlashCrc32);
                
            var securityRegisterParameters = new Dictionary<string, string>();

            // Create the security register data region operations
            SecurityRegister1 = new AlgoGd25SecurityRegister("Security Register 1", NumberOfOtpRegionPages,
                securityRegisterParameters, FpgaApiV04, Parameters, command3, command4, 16);
            // The three security registers share the read and program commands, the page count and
            // one parameter dictionary. They differ only in name and in the last argument (16, 32,
            // 48).
            MemoryRegions.Add(SecurityRegister1);
            
            SecurityRegister2 = new AlgoGd25SecurityRegister("Security Register 2", NumberOfOtpRegionPages,
                securityRegisterParameters, FpgaApiV04, Parameters, command3, command4, 32);
            MemoryRegions.Add(SecurityRegister2);
            
            SecurityRegister3 = new AlgoGd25SecurityRegister("Security Register 3", NumberOfOtpRegionPages,
                securityRegisterParameters, FpgaApiV04, Parameters, command3, command4, 48);
            MemoryRegions.Add(SecurityRegister3);

            // Create the start of sequence operations
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            // ConstructOperationQueue takes these four by position. Indices 0 and 1 (ID check,
            // unique-ID read) are queued for every flow type. Indices 2 and 3 (protection check,
            // status clear) are queued only for READWRITEMC write jobs.
            PreRegionOperations.Add(new AlgoGd25B.AlgoGd25BReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoGd25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
    
            PreRegionOperations.Add(new AlgoGd25ClearStatusRegister3BytesTypeB(FpgaApiV04, Parameters,0xC7));
            // PostRegionOperations[0] is the last entry of every queue that
            // ConstructOperationQueue returns.
            PostRegionOperations.Add(new AlgoGd25StatusRegister3BytesTypeB(FpgaApiV04, Parameters));
       
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // Create the first set of operations to be run
            EraseOperation = new AlgoGd25EraseWithOtpSupport(FpgaApiV04, Parameters, NumberOfOtpRegionPages);
        }

        /// <inheritdoc />
        public override string CollectDeviceInfo()
        {
           
            // Parameters.UniqueId is turned into a string for the device-specific part. It is
            // paired with a newly constructed StdDeviceDataSerialized, and the pair is serialized
            // to JSON with Newtonsoft.
            var d1 = new DeviceSpecificDataSerialized<string>(FpgaApiV04.CreateStringFromBuffer("",Parameters.UniqueId));
            var d2 = new StdDeviceDataSerialized();
           
            return JsonConvert.SerializeObject(new DeviceSpecificDataSerialized<DeviceSpecificDataSerialized<string>, StdDeviceDataSerialized>(d1,d2));
        }

        
        /// <inheritdoc />
        /// Operation Queue decision making      
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            // Queue order is the run order. Example: WriteFlow, JobProcessEnum 0,
            // JobBceProcessEnum 3 and regions {0,1} give nine entries: ID check, unique-ID read,
            // protection check, status clear, erase, blank check, program, verify and the
            // post-region status step.
            var operations = new Queue<DriverOperation>();
            var jobProcessEnum = Convert.ToInt32(this.JobProcessEnum);
           
            // These two are queued before the flow type is tested, so even a type that is neither
            // write nor read gets them plus the post-region step.
            operations.Enqueue(
                new DriverOperation(DriverOperationType.NewRunInstance, PreRegionOperations[0]));
            operations.Enqueue(
                new DriverOperation(DriverOperationType.NewRunInstance, PreRegionOperations[1]));
            
            if (type == ExecutionFlowType.WriteFlow)
            {
                // 0 selects READWRITEMC, and any other value selects READWRITEONFLY.
                Parameters.JobOperation = ((jobProcessEnum == 0) ? JobOperation.READWRITEMC : JobOperation.READWRITEONFLY);

                if (Parameters.JobOperation == JobOperation.READWRITEMC)
                {
                    operations.Enqueue(
                        new DriverOperation(DriverOperationType.NewRunInstance, PreRegionOperations[2]));
                    operations.Enqueue(
                        new DriverOperation(DriverOperationType.NewRunInstance, PreRegionOperations[3]));
                }

                var jobBceProcessEnum = Convert.ToInt32(this.JobBceProcessEnum);
                // JobBceProcessEnum 4 adds override, erase and blank check; 3 adds erase and blank
                // check; 1 adds erase only; 2 adds blank check only; any other value adds none.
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
                
                // In a write flow, a null or empty region list is not an error. Program and verify
                // are skipped, while the earlier steps stay queued. JobProcessEnum 0 queues
                // program then verify, 1 queues verify only, and other values queue neither.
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
                // A read flow needs at least one region. Without one it throws DriverApiInputError
                // before the post-region step is added.
                Parameters.JobOperation = JobOperation.READONLY;

                if (enabledRegions != null && enabledRegions.Length != 0)
                {
                    operations.Enqueue(new DriverOperation(DriverOperationType.ReadOperation, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.DriverApiInputError,
                        "ConstructOperationQueue has been called without a region enabled.");
                }
            }
            operations.Enqueue(new DriverOperation(DriverOperationType.NewRunInstance, PostRegionOperations[0]));
            return operations;
        }

        
        /// <inheritdoc />
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // This runs first so that OtpDataFlags reflects the current MemoryRanges when the
            // operations are validated.
            CheckForSecurityRegisterData(MemoryRanges);
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
        /// <summary>
        /// Compares target memory range(s) with protected regions of the device (i.e. OTP,IDrow) and sets flags to OTP parameters accordingly
        /// </summary>
        /// <param name="currentRange">A list of MemoryRange objects</param>
        public void CheckForSecurityRegisterData(IList<MemoryRange> currentRange)
        {
            // The flags are cleared first so that a bit from an earlier call does not survive.
            // Duplicate ranges for one region just set the same bit again. A null list throws when
            // it is enumerated.
            OtpDataFlags = 0;
            foreach (var range in currentRange)
            {
                // Addition binds tighter than the shift, so these are 1 << 3, 1 << 4 and 1 << 5.
                // For example, ranges in regions 1 and 3 give 0x08 | 0x20 = 0x28. Index 0 or any
                // index above 3 sets nothing.
                if (range.MemoryRegionIndex == 1) OtpDataFlags |= 1 << 0 + 3; //Region 1 
                if (range.MemoryRegionIndex == 2) OtpDataFlags |= 1 << 1 + 3; //Region 2 
                if (range.MemoryRegionIndex == 3) OtpDataFlags |= 1 << 2 + 3; //Region 3                 
            }
            BaseAlgo.Logger.Info(" Info Row Flag = 0x{0:X2}", OtpDataFlags);
        }
    }
}
