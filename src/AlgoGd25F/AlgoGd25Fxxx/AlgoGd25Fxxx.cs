/*
 * Describes a 256-Mbit serial flash device sold under three part names and turns that description
 * into runnable programmer operations. The constructor fixes identity, geometry, timing and
 * status-register defaults. Init copies these into one AlgoGd25AlgorithmSettings object and builds
 * the flash region, three security-register regions and the ordered pre- and post-region
 * operations, which all share that object and the FPGA API. ConstructOperationQueue needs Init to
 * have run, because it picks those operations by position according to the flow type and the job
 * selectors. Validate refreshes OtpDataFlags from the chosen memory ranges before checking the
 * operation lists.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using AlgoApi;
using AlgoApi.Drivers;
using AlgoFoundation;
using AlgoFoundation.v04;
using AlgoFoundation.v04.HardResetWithTimer;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoGD25.AlgoGd25F;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverBase;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Logger;
using Newtonsoft.Json;
using ViperExceptions;

namespace AlgoGD25.AlgoGd25F.AlgoGd25Fxxx
{
    public class AlgoGd25Fxxx : AlgoGd25F
    {
        public AlgoGd25Fxxx()
        {
            // Descriptive metadata for menus and searches. Everything from DeviceId down feeds
            // either DriverId or the settings that Init builds.
            Name = "GigaDevice Gd25xx support";
            DriverFeature = "Standard Support";
            Keywords = "Serial Flash Memory";
            Manufacturer = ManufacturerList.GigaDevice;
            AlgoTypeVersion = 1;
            Version = 0;
            AlgoFlavor = 0;
            DeviceId = 0xbd2f;

            MemorySize = "256-Mbit";
            DeviceMenuName = "GD25F256FB2R";
            PartNamesString = "GD25F256FB2R,GD25F256FB3R,GD25F256FBAR";
            DevicePackage = "BGA24";
            AdapterListString = "110119,110124,110122";
            ChipId = new byte[] { 0xC8, 0x43, 0x19 };

            // The geometry matches MemorySize: 0x20000 pages times 0x100 bytes is 0x2000000 bytes,
            // which is 32 MiB or 256 Mbit.
            NumUserPages = 0x20000;
            // The same page count sizes each of the three security-register regions and is also
            // handed to the erase operation.
            NumberOfOtpRegionPages = 8;

            // This flag decides below whether the pin filter includes EX17.
            HasResetPin = true;
            IoVoltage = VoltageLevel.V3_3;
            PageSize = 0x100;
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            ClockSpeed = ClockFrequency._50M;
            // These timeouts, the clock and the page size take effect only when Init copies them
            // into Parameters.
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            /// Status Registers
            ///
            Gd25StatusRegisterDefault = new byte[] { 0x00, 0x42, 0x20 };
            // Init passes the default and the mask together into Parameters. The default bytes are
            // also used in Init to build the values for the status-register write.
            Gd25StatusRegisterMask = new byte[] { 0xFC, 0x7A, 0x73 };
            // Per this text, bit 1 of the second status byte is S9, the Quad Enable bit that Init
            // forces on when it builds the status-register write.
            FootNotes = @"Register Definition:"
                        + "\nStatus Register 1: S7 - S0"
                        + "\n  Bit        Name                              Settings:    "
                        + "\n   7         Status Register Protection Bit    0: disabled(Default), 1: enabled\t\t\t\t\t\t\t\t"
                        + "\n  6-2        Block Protection Bits[4:0]        See Protected Area table"
                        + "\n   1         Write Enable Latch                Read only"
                        + "\n   0         Erase/Write In Progress           Read only"
                        + "\n"
                        + "\nStatus Register 2: S15 - S8"
                        + "\n  Bit        Name                              Settings:    "
                        + "\n  15         Erase Suspend Bit                 Read only"
                        + "\n  14         ECC Enable Bit                    0: ECC disabled, 1: ECC enabled(Default)"
                        + "\n 13-11       Security Register Lock Bit[3:1]   0: Unlocked(Default), 1: Locked (OTP)"
                        + "\n  10         Program Suspend Bit               Read only"
                        + "\n   9         Quad Enable Bit                   1: Enabled (permanently)"
                        + "\n   8         Current Address Mode Bit          Read only"
                        + "\n"
                        + "\nStatus Register 3: S23 - S16"
                        + "\n  Bit        Name                              Settings:    "
                        + "\n  23         Reserved                          Reserved\t\t\t\t\t\t\t"
                        + "\n 22-21       DRV[1:0]                          See Driver Strength for Read Operations table, default '01'"
                        + "\n  20         Power Up Address Mode Bit         0: 3-Byte address mode(Default), 1: 4-Byte address mode"
                        + "\n  19         Erase Error Bit                   Read only"
                        + "\n  18         Program Error Bit                 Read only"
                        + "\n 17-16       Dummy Configuration bits DC[1:0]  See dummy cycle tables ";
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

        public override void Init()
        {
            // Both lists are parsed from the comma-separated strings set in the constructor, so
            // edits to those strings only take effect when Init runs.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // The as cast yields null if FpgaApi is some other type, and every operation built
            // below receives this same reference.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // One settings object is shared by every operation and region created below, so a
            // value any of them sets, such as JobOperation, is seen by all the others.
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
                Gd25StatusRegisterMask = Gd25StatusRegisterMask,
            };

            // The erase operation gets the OTP page count as well as the shared settings.
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);
            EraseOperation = new AlgoGd25B.AlgoGd25BErase(FpgaApiV04, Parameters, NumberOfOtpRegionPages);

            // Three descriptors here go to the flash region and two go to the security registers.
            // The name strings say what each one is for; the numeric arguments are passed through
            // unchanged.
            var quadRead4ByteCmdParams = new SQspiCommandParameters("4-Byte Read Data Bytes at Higher Speed", 0x0C, 1, 1, 1, 4, 0, 8);

            var quadWrite4ByteCmdParams = new SQspiCommandParameters("4-Byte Quad Page Program", 0x34, 1, 1, 4, 4, 0, 0, /* SPEC has no Dummy */ 5, 6, 0xFC, 00, 0xFF);

            var quadRead4ByteCommand = new SQspiCommandParameters("4-Byte Quad Output Fast Read", 0x6C, 1, 1, 4, 4, 0, 8);

            var otpRead4ByteCmdParams = new SQspiCommandParameters("Read Security Register", 0x48, 1, 1, 1, 4, 0, 8);

            var otpQuadWrite4ByteCmdParams = new SQspiCommandParameters("Program Security Registers", 0x42, 1, 1, 1, 4, 0, 0, /* SPEC has NO Dummy */ 5, 6, 0xFC, 00, 0xFF);
            IDictionary<string, string> labelFormat = new Dictionary<string, string>();

            // The three descriptors are passed in the order read, read, write, as the trailing
            // labels mark.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, labelFormat, FpgaApiV04, Parameters, quadRead4ByteCmdParams,
               quadRead4ByteCommand,    // Quad Read Command
               quadWrite4ByteCmdParams); // Quad Write Command
            // The flash region is added before the security registers, which follow it in order.
            MemoryRegions.Add(FlashCrc32);

            IDictionary<string, string> otpRegionLabelFormat = new Dictionary<string, string>();

            // The three security registers share the label dictionary, the page count and the
            // command descriptors; only the trailing 16, 32 or 48 differs between them.
            SecurityRegister1 = new AlgoGd25SecurityRegister("Security Register 1", NumberOfOtpRegionPages, otpRegionLabelFormat,
                FpgaApiV04, Parameters, otpRead4ByteCmdParams, otpQuadWrite4ByteCmdParams, 16);     // use equation offset

            MemoryRegions.Add(SecurityRegister1);

            SecurityRegister2 = new AlgoGd25SecurityRegister("Security Register 2", NumberOfOtpRegionPages, otpRegionLabelFormat,
                FpgaApiV04, Parameters, otpRead4ByteCmdParams, otpQuadWrite4ByteCmdParams, 32);     // use equation offset

            MemoryRegions.Add(SecurityRegister2);

            SecurityRegister3 = new AlgoGd25SecurityRegister("Security Register 3", NumberOfOtpRegionPages, otpRegionLabelFormat,
                FpgaApiV04, Parameters, otpRead4ByteCmdParams, otpQuadWrite4ByteCmdParams, 48);     // use equation offset

            MemoryRegions.Add(SecurityRegister3);

            // ConstructOperationQueue takes entries 0 to 4 of this list by position. Adding,
            // removing or reordering entries here changes which operation each index runs.
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));

            PreRegionOperations.Add(new AlgoGd25B.AlgoGd25BEnable4ByteAddressing(FpgaApiV04, Parameters));

            PreRegionOperations.Add(new AlgoGd25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));

            PreRegionOperations.Add(new AlgoGd25B.AlgoGd25BReadUniqueId(FpgaApiV04, Parameters));

            // The third byte is written as its default 0x20. 0xC7 is passed through unchanged.
            PreRegionOperations.Add(new AlgoGd25ClearStatusRegister3BytesTypeA(FpgaApiV04, Parameters,
              (byte)Gd25StatusRegisterDefault[0],
              (byte)(Parameters.Gd25StatusRegisterDefault[1] | 0x02),
              Parameters.Gd25StatusRegisterDefault[2],
              0xC7));

            // Each entry in PostRegionOperations is appended to the end of every queue that is
            // built without an exception.
            PostRegionOperations.Add(new AlgoGd25StatusRegister3BytesTypeA(FpgaApiV04, Parameters));
        }

        public override string CollectDeviceInfo()
        {
            // The value is whatever Parameters.UniqueId holds at call time. The result has the
            // form {"UNIQUE_ID":{"Unique_Id":"..."},"EXTRANEOUS":{}}, and the second object is
            // always empty.
            var uniqueId = new { Unique_Id = FpgaApiV04.CreateStringFromBuffer("", Parameters.UniqueId) };
            var extraneous = new
            {
            };

            return JsonConvert.SerializeObject(new { UNIQUE_ID = uniqueId, EXTRANEOUS = extraneous });
        }

        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var driverOperationQueue = new Queue<DriverOperation>();
            var jobProcessIndex = Convert.ToInt32(JobProcessEnum);

            // The first two pre-region operations are queued for every flow type, ahead of
            // everything else.
            driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.RUN, PreRegionOperations[0]));
            driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.RUN, PreRegionOperations[1]));

            if (type == ExecutionFlowType.NORMAL)
            {
                // Job index 0 means READ; any other index means WRITE. The value lands in the
                // shared settings, so the queued operations see it.
                Parameters.JobOperation = jobProcessIndex == 0 ? JobOperation.READ : JobOperation.WRITE;

                if (Parameters.JobOperation == JobOperation.READ)
                {
                    // Only READ jobs run pre-region operations 2 to 4.
                    driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.RUN, PreRegionOperations[2]));
                    driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.RUN, PreRegionOperations[3]));
                    driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.RUN, PreRegionOperations[4]));
                }

                var jobBceProcessIndex = Convert.ToInt32(JobBceProcessEnum);
                // BCE index 4 queues power-up with config, erase and power-up keep config. Index 3
                // queues erase and keep config, 2 queues keep config only, 1 queues erase only,
                // and any other index queues none of these. These steps are queued even when
                // enabledRegions is null.
                if (jobBceProcessIndex == 4)
                {
                    driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.POWER_UP_WITH_CONFIG, null, enabledRegions));
                }

                if (jobBceProcessIndex == 4 || jobBceProcessIndex == 3 || jobBceProcessIndex == 1)
                {
                    driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.ERASE, EraseOperation));
                }

                if (jobBceProcessIndex == 4 || jobBceProcessIndex == 3 || jobBceProcessIndex == 2)
                {
                    driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.POWER_UP_KEEP_CONFIG, null, enabledRegions));
                }

                // With no regions enabled, no read or verify step is queued. Job 0 queues READ
                // then VERIFY, job 1 queues VERIFY alone, and other jobs queue neither. For
                // example, job 0 with BCE 0 and one region gives pre 0 to 4, READ, VERIFY, then
                // the post-region operations.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    switch (jobProcessIndex)
                    {
                        case 0:
                            driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.READ, null, enabledRegions));
                            driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.VERIFY, null, enabledRegions));
                            break;
                        case 1:
                            driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.VERIFY, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.BLANK_CHECK)
            {
                Parameters.JobOperation = JobOperation.NORMAL_READ;
                // A blank check needs at least one region. The exception discards the queue,
                // including the two steps already added.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.BLANK_CHECK, null, enabledRegions));
                }
                else
                {
                    throw new ViperException(ErrorCodes.BAD_ARGUMENT, "ConstructOperationQueue has been called without a region enabled");
                }
            }

            foreach (var driverOperation in PostRegionOperations)
            {
                driverOperationQueue.Enqueue(new DriverOperation(DriverOperationType.RUN, driverOperation));
            }

            return driverOperationQueue;
        }

        /// <summary>
        /// Validation first recomputes OtpDataFlags from the current MemoryRanges. Every call
        /// therefore has this side effect before the operation lists are checked.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            CheckForSecurityRegisterData(MemoryRanges);
            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }

        public void CheckForSecurityRegisterData(IList<MemoryRange> currentRange)
        {
            // Clearing the flags first means a range that has since been removed leaves no stale
            // bit behind. For example, ranges at indexes 1 and 3 give 0x08 | 0x20 = 0x28.
            OtpDataFlags = 0x00;
            foreach (var memRange in currentRange)
            {
                // Regions 1 to 3 set 0x08, 0x10 and 0x20, the lock bits that the protection check
                // tests. Several matching ranges set the same bit, so the result is the same as for
                // one.
                if (memRange.MemoryRegionIndex is >= 1 and <= 3)
                {
                    OtpDataFlags = (byte)(OtpDataFlags | (0x08 << (memRange.MemoryRegionIndex - 1)));
                }
            }
            // The flags are logged as two hex digits, such as 0x28.
            BaseAlgo.Logger.Info($" Info Row Flag = 0x{OtpDataFlags:X2}");
        }
    }
}
