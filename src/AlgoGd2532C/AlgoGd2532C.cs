/*
 * Describes one serial flash device for the driver framework by extending AlgoGd25. The
 * constructor fills in identity, timing, the three-byte status-register default and mask, and the
 * footnote text. Init then builds the shared settings object, the memory regions (main flash and
 * three security registers) and the lists of pre- and post-region operations.
 * ConstructOperationQueue takes entries from those lists by position, so Init must run first and
 * the order of its Adds matters. Validate recomputes OtpDataFlags from the current memory ranges
 * before the base validation runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoDioBase.Utils;
using AlgoFoundation;
using DataIO.LumenX.Utilities;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;

namespace AlgoGD25.AlgoGd2532C
{
    /// <summary>
    /// Settings are public fields filled by the constructor; the region, operation and settings
    /// objects stay unset until Init runs.
    /// </summary>
    public class AlgoGd2532C : AlgoGd25
    {
        // Additional Security Registers
        public AlgoGd25SecurityRegister SecurityRegister1;
        /// <summary>
        /// Assigned only in Init. The three registers differ only in name and in the last
        /// constructor argument (0x10, 0x20, 0x30).
        /// </summary>
        public AlgoGd25SecurityRegister SecurityRegister2;
        public AlgoGd25SecurityRegister SecurityRegister3;
        

        /// <summary>
        /// Mask and default are copied into Parameters in Init, so changes made after Init do not
        /// reach the settings object.
        /// </summary>
        public byte[] Gd25StatusRegisterMask;
        public byte[] Gd25StatusRegisterDefault;
        /// <summary>
        /// These four flags are read only in the constructor, where they decide the optional mask
        /// bits and footnote rows. Setting them later changes neither.
        /// </summary>
        public bool Srp1FunctionEnabled;
        public bool ResetPinFunctionEnabled;
        public bool LowPowerFunctionEnabled;
        public bool DummyConfigurationEnabled;

        #region "constructor"

        public AlgoGd2532C()
        {
                  Name = "GigaDevice support";
            Manufacturer = ManufacturerList.GigaDevice;
            Keywords = "Serial Flash Memory";
            DriverFeature = "Standard Support";
            AlgoTypeVersion = 1;
            Version = 2;
            AlgoFlavor = 0;
            // DeviceId, Version, AlgoTypeVersion and AlgoFlavor together feed CalculateDriverId
            // below, so changing any of them changes DriverId.
            DeviceId = 33683;
            MemorySize = "32-Mbit";
            DeviceMenuName = "GD25Q32CSIG";
            // Init turns this comma-separated string into PartNames; the entries are used exactly
            // as written, including their spaces.
            PartNamesString = "GD25Q32CSIG,GD25Q32CSJG ,GD25Q32CSEG ,GD25Q32CSFG ";
            DevicePackage = "SO8";
            AdapterListString = "130104";
            ChipId = new byte[] {0xC8, 0x40, 0x16};
            // 16384 pages × 256 bytes (PageSize below) = 4,194,304 bytes = 32 Mbit, which matches
            // MemorySize.
            NumUserPages = 16384;
            Srp1FunctionEnabled = false;
            ResetPinFunctionEnabled = false;
            LowPowerFunctionEnabled = false;
            HasResetPin = false;
            DummyConfigurationEnabled = false;

            // Init later passes these three bytes to the status-register clear operation, with bit
            // 1 of byte 1 forced on.
            Gd25StatusRegisterDefault = new byte[3];  // This needs to be big-endian, example S23 S22 S21 S20 S19 S18 S17 S16
            Gd25StatusRegisterDefault[0] = 0x00;
            Gd25StatusRegisterDefault[1] = 0x00;
            Gd25StatusRegisterDefault[2] = 0x20;

            PageSize = 256;

            // Calculate the driver ID, since it is not known at design time
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);            

            //set algo settings
            ClockSpeed = ClockFrequency._9MHz;
            IoVoltage = VoltageLevel.IoVoltage_3_30;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            // Base mask FC 7A 60; the flag checks below OR in optional bits. With every flag
            // false, as set above, the mask stays FC 7A 60.
            Gd25StatusRegisterMask = new byte[3];  // This needs to be big-endian, example S23 S22 S21 S20 S19 S18 S17 S16
            Gd25StatusRegisterMask[0] = 0xFC;
            Gd25StatusRegisterMask[1] = 0x7A;
            Gd25StatusRegisterMask[2] = 0x60;

            // The footnote text is built by appending rows in bit order, and each optional row is
            // added inside the same check that sets its mask bit.
            FootNotes = "Register definition: ";

            FootNotes += "\r\nStatus Register 1: S7 - S0\r\n";
            FootNotes += "  Bit        Name                              Settings:    \r\n";
            FootNotes += "   7         Status Register Protect 0         0: Disabled(Default), 1: Enabled\r\n";
            FootNotes += "  6-2        Block Protection Bits[4:0]        See Protected Area table\n";

            FootNotes += "\nStatus Register 2: S15 - S8\r\n";
            FootNotes += "  Bit        Name                              Settings:    \r\n";
            FootNotes += "  14         Complement Protect                0: Non-Reversed, 1: Reversed\r\n";
            FootNotes += " 13-11       Lock Bit[3:1]                     0: Unlocked(Default), 1: Locked (OTP)\r\n";
            FootNotes += "   9         Quad Enable                       0: Disabled(Default), 1: Enabled";

            if (Srp1FunctionEnabled)
            {
                // Sets bit 8 (bit 0 of byte 1), so byte 1 becomes 0x7A | 0x01 = 0x7B.
                Gd25StatusRegisterMask[1] |= 0x01;
                FootNotes += "\n   8         Status Register Protect 1         0: Disabled(Default), 1: Enabled";
            }

            FootNotes += "\n\nStatus Register 3: S23 - S16\r\n";
            FootNotes += "  Bit        Name                              Settings:";
            
            //If Reset# pin 23 added to bitmask and register
            if (ResetPinFunctionEnabled)
            {
                // Bit 23 is OR'd into byte 2: 0x60 | 0x80 = 0xE0.
                Gd25StatusRegisterMask[2] |= 0x80;
                FootNotes += "\n  23         HOLD/RST                          0: HOLD(Default), 1: RESET";
            }
            FootNotes += "\r\n 22-21       DRV 1-0                           See Driver Encoding table";

            if (LowPowerFunctionEnabled)
            {
                // Bit 18 sets 0x04 in byte 2, e.g. 0x60 becomes 0x64.
                Gd25StatusRegisterMask[2] |= 0x04;
                FootNotes += "\n  18         Low Power Enable (LPE)            0: Disabled(Default), 1: Enabled";
            }
            if (DummyConfigurationEnabled)
            {
                // Bit 16 sets 0x01 in byte 2, e.g. 0x60 becomes 0x61.
                Gd25StatusRegisterMask[2] |= 0x01;
                FootNotes += "\n  16         Dummy Configuration Bit (DC)      See Dummy Configuration Table";
            }

            // HasResetPin is set false above, so the second list applies. The first list differs
            // only by adding "EX17".
            if (HasResetPin)
                PinResourceFilter = new[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX17", "EX18" };
            else
                PinResourceFilter = new[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX18" };

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }
        #endregion
        #region "public overrides"
        public override void Init()
        {
            // Built here from the strings set in the constructor, not at construction time.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The `as` cast yields null if FpgaApi is not an AlgoFpgaApiv04. That value is passed
            // to every operation and region created below.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            //specify command parameters
            SQspiCommandParameters paramsFastReadDual = new
                SQspiCommandParameters("Fast Read Dual", 0x3B, 1,
                1, 2,
                3, 0, 8);

            SQspiCommandParameters paramsFastReadQuad = new
                SQspiCommandParameters("Fast Read Quad", 0x6B, 1,
                1, 4,
                3, 0, 8);

            // Its last five arguments (5, 6, 0xFC, 0x00, 0xff) equal the tail of the
            // security-register write set below.
            SQspiCommandParameters paramsPageProgramQuad = new
                SQspiCommandParameters("Page Programming Quad", 0x32, 1,
                1, 4,
                3, 0, 0, 5, 6, 0xFC, 0x00, 0xff);

            // Used as the size argument of each security register region.
            int pageSizeEconX1 = 4;

            // Every operation and region below receives this same instance, so values set later,
            // such as JobOperation in ConstructOperationQueue, go to the object they were given.
            Parameters = new AlgoGd25AlgorithmSettings(this);
            Parameters.DutId = DutId;
            Parameters.PageSize = PageSize;
            Parameters.OtpPageSize = PageSize;
            Parameters.NumUserPages = NumUserPages;
            Parameters.ClockSpeed = ClockSpeed;
            Parameters.DataWidth = DataWidth;
            Parameters.DataMode = DataMode;
            Parameters.IoVoltage = IoVoltage;
            Parameters.InitTimeoutMs = InitTimeoutMs;
            Parameters.BusyTimeoutMs = BusyTimeoutMs;
            Parameters.EraseTimeoutMs = EraseTimeoutMs;
            Parameters.ChipId = ChipId;
            Parameters.BlankState = BlankState;
            Parameters.Gd25StatusRegisterDefault = Gd25StatusRegisterDefault;
            Parameters.Gd25StatusRegisterMask = Gd25StatusRegisterMask;

            IDictionary<string, string> properties = new Dictionary<string, string>();
            // The `properties` dictionary is created empty and passed in unchanged.
            FlashCrc32 = new FlashOperationCrc32(
                "Flash",NumUserPages,
                properties, FpgaApiV04, Parameters, paramsFastReadDual, paramsFastReadQuad, paramsPageProgramQuad);
            // Regions are added in order: main flash, then security registers 1 to 3.
            MemoryRegions.Add(FlashCrc32);

            //Security setup
            SQspiCommandParameters paramsSecurityRegRead = new SQspiCommandParameters("Read/Verify Security Register", 0x48, 1, 1, 1, 3, 0, 8);
            SQspiCommandParameters paramsSecurityRegWrite = new SQspiCommandParameters("Write Security Register", 0x42,
                1, 1, 1, 3, 0,
                0, 0x5, 0x6, 0xFC, 0x00, 0xff);

            IDictionary<string, string> properties1 = new Dictionary<string, string>();
            // All three registers share the one properties1 dictionary and the same read/write
            // command sets; only the final value (1 << 4 = 0x10, 2 << 4 = 0x20, 3 << 4 = 0x30)
            // differs.
            SecurityRegister1 = new AlgoGd25SecurityRegister(
                "Security Register 1", pageSizeEconX1, properties1,
                FpgaApiV04, Parameters, paramsSecurityRegRead, paramsSecurityRegWrite, 1 << 4 );
            MemoryRegions.Add(SecurityRegister1);

            SecurityRegister2 = new AlgoGd25SecurityRegister(
                "Security Register 2", pageSizeEconX1, properties1,
                FpgaApiV04, Parameters, paramsSecurityRegRead, paramsSecurityRegWrite, 2 << 4 );
            MemoryRegions.Add(SecurityRegister2);

            SecurityRegister3 = new AlgoGd25SecurityRegister(
                "Security Register 3", pageSizeEconX1, properties1,
                FpgaApiV04, Parameters, paramsSecurityRegRead, paramsSecurityRegWrite, 3 << 4 );
            MemoryRegions.Add(SecurityRegister3);
            
            // Power Up Operation
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
            // Index order of PreRegionOperations: [0] ID check, [1] security-register protection
            // check, [2] unique-ID read, [3] status-register clear. ConstructOperationQueue
            // depends on these positions.
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));

            PreRegionOperations.Add(new AlgoGd25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));

            // Read Unique ID
            PreRegionOperations.Add(new AlgoGd25B.AlgoGd25BReadUniqueId(FpgaApiV04, Parameters));
            // Byte 1 is the default with bit 1 set: with the default of 0x00, the value passed is
            // 0x02. Bytes 0 and 2 pass through unchanged.
            PreRegionOperations.Add(new AlgoGd25ClearStatusRegister3BytesTypeA(FpgaApiV04, Parameters, Parameters.Gd25StatusRegisterDefault[0],
                (byte)(Parameters.Gd25StatusRegisterDefault[1] | (1<<1)), Parameters.Gd25StatusRegisterDefault[2], 199));
            // This is PostRegionOperations[0], which ConstructOperationQueue appends at the end of
            // every queue.
            PostRegionOperations.Add(new AlgoGd25StatusRegister3BytesTypeA(FpgaApiV04, Parameters));
            EraseOperation = new AlgoGd25EraseWithOtpSupport(FpgaApiV04, Parameters, 4);
        }

        public override string CollectDeviceInfo()
        {
            // The string is built from Parameters.UniqueId as it stands when this is called, and
            // wrapped with an empty standard-data object before serializing to JSON.
            var uniqueId = new DeviceSpecificDataSerialized<string>(FpgaApiV04.CreateStringFromBuffer("", Parameters.UniqueId));
            var dummy = new StdDeviceDataSerialized();
            return JsonConvert.SerializeObject(new DeviceSpecificDataSerialized<DeviceSpecificDataSerialized<string>, StdDeviceDataSerialized>(uniqueId, dummy));
        }
          
        //This function tells FlashMaster the order in which the driver will perform operations.
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {


            Queue<DriverOperation> operationQueue;
            operationQueue = new Queue<DriverOperation>();

            // 0 selects WriteMode and queues program plus verify; any other value selects
            // WriteVerifyMode, but only 1 queues anything further (verify only).
            int jobOperationValue = Convert.ToInt32(JobProcessEnum);

            switch (type)
            {
                case ExecutionFlowType.Production:

                    Parameters.JobOperation =
                        jobOperationValue == 0 ? JobOperation.WriteMode : JobOperation.WriteVerifyMode;

                    // The ID check and security-protection check run in every production flow,
                    // before any blank check or erase.
                    operationQueue.Enqueue(new DriverOperation(
                    DriverOperationType.PreTestRun, PreRegionOperations[0]));

                    operationQueue.Enqueue(new DriverOperation(
                        DriverOperationType.PreTestRun, PreRegionOperations[1]));

                    // The unique-ID read and status-register clear are queued only in WriteMode,
                    // i.e. when jobOperationValue is 0.
                    if (Parameters.JobOperation == JobOperation.WriteMode)
                    {
                        operationQueue.Enqueue(new DriverOperation(
                        DriverOperationType.PreTestRun, PreRegionOperations[2]));

                        operationQueue.Enqueue(new DriverOperation(
                        DriverOperationType.PreTestRun, PreRegionOperations[3]));
                    }

                    // BlankCheckWriteVerify queues an enabled-region blank check, the erase and a
                    // global blank check. BlankCheckWrite queues the erase and the global check,
                    // BlankCheckOnly only the erase, and BlankCheckGlobal only the global check.
                    // Any other value adds none of these.
                    int jobBceOperationValue = Convert.ToInt32(JobBceProcessEnum);
                    if (jobBceOperationValue == (int)BaseJobBceProcessEnum.BlankCheckWriteVerify)
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.RegionBlankCheckEnabledRegions, null, enabledRegions));
                    

                    if (jobBceOperationValue == (int) BaseJobBceProcessEnum.BlankCheckWriteVerify ||
                        jobBceOperationValue == (int)BaseJobBceProcessEnum.BlankCheckWrite  ||
                        jobBceOperationValue == (int)BaseJobBceProcessEnum.BlankCheckOnly)
                    {
                        operationQueue.Enqueue(new DriverOperation(DriverOperationType.CircuitOperation,
                        EraseOperation));
                    }

                    if (jobBceOperationValue == (int)BaseJobBceProcessEnum.BlankCheckWriteVerify ||
                        jobBceOperationValue == (int)BaseJobBceProcessEnum.BlankCheckWrite ||
                        jobBceOperationValue == (int)BaseJobBceProcessEnum.BlankCheckGlobal)
                    {
                        operationQueue.Enqueue(new DriverOperation(
                        DriverOperationType.RegionBlankCheckGlobal, null, enabledRegions));
                    }
                    // In production, a null or empty region list silently skips programming and
                    // verification, whereas the Debug branch throws.
                    if (enabledRegions != null && enabledRegions.Length > 0)
                    {
                        // Values other than 0 and 1 enqueue nothing here.
                        switch (jobOperationValue)
                        {
                            // jobOperation = 0x20
                            case 0:
                                operationQueue.Enqueue(new DriverOperation(
                                    DriverOperationType.RegionProgramEnabledRegions, null, enabledRegions));

                                operationQueue.Enqueue(new DriverOperation(
                                    DriverOperationType.RegionVerifyEnabledRegions, null, enabledRegions));
                                break;
                            case 1:
                                // jobOperation = 0x30
                                operationQueue.Enqueue(new DriverOperation(
                                    DriverOperationType.RegionVerifyEnabledRegions, null, enabledRegions));
                                break;
                        }
                    }


                    break;

                case ExecutionFlowType.Debug:

                    // Debug uses pair-check mode regardless of JobProcessEnum and runs no
                    // pre-region operations.
                    Parameters.JobOperation = JobOperation.PairCheckMode;
                    if (enabledRegions != null && enabledRegions.Length > 0)
                    {
                        {
                            operationQueue.Enqueue(new DriverOperation(
                                DriverOperationType.RegionPairCheckEnabledRegions, null, enabledRegions));
                        }
                    }
                    else
                    {
                        throw new ViperException(ErrorCodes.TestPerformedWithoutEnabledRegions,
                            "ConstructOperationQueue has been called without a region enabled.");
                    }

                    break;
            }

            // Appended for every flow type. For a type that is neither Production nor Debug, this
            // is the only entry in the queue.
            operationQueue.Enqueue(new DriverOperation(
                DriverOperationType.PostTestRun, PostRegionOperations[0]));

            return operationQueue;
        }
        #endregion
        #region "public validation overrides"
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            
            // Recomputes OtpDataFlags from the current MemoryRanges before the operations are
            // validated, so the flags match the ranges at validation time.
            CheckForSecurityRegisterData(MemoryRanges);
            return base.ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2,
                PostRegionOperations, PostRegionOperationsSet2);
        }

        public void CheckForSecurityRegisterData(IList<MemoryRange> currentRange)
        {
            // Reset first so flags from an earlier call do not persist. Ranges in security regions
            // 1 and 3 give 0x08 | 0x20 = 0x28; repeated ranges in the same region change nothing.
            OtpDataFlags = 0;

            foreach (MemoryRange range in currentRange)
            {
                if (range.MemoryRegionIndex == (int)GigaDeviceMemoryRegionIndex.SecurityRegion1)
                    OtpDataFlags |= 0x08;
                if (range.MemoryRegionIndex == (int)GigaDeviceMemoryRegionIndex.SecurityRegion2)
                    OtpDataFlags |= 0x10;
                if (range.MemoryRegionIndex == (int)GigaDeviceMemoryRegionIndex.SecurityRegion3)
                    OtpDataFlags |= 0x20;
            }
            // Logs the combined flag byte as two hex digits, e.g. 0x28.
            BaseAlgo.Logger.Info(" Info Row Flag = 0x{0:X2}", OtpDataFlags);
        }
        #endregion
    }
}
