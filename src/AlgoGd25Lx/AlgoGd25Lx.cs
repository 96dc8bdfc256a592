/*
 * Describes one GigaDevice 64-Mbit, 1.8 V serial flash variant on top of the AlgoGd2532C driver
 * and builds the operations that a run executes. The constructor sets identity, geometry, timing
 * and status-register defaults and masks, then derives the driver ID from the values set before
 * that call. Init turns these values into one AlgoGd25AlgorithmSettings and hands it to every
 * region and operation it creates: the flash array, three security registers, pre- and post-region
 * operations, and the erase. ConstructOperationQueue then picks those operations by list position
 * for a Production or ECC run, so the order in which Init adds pre-region operations matters.
 * CollectDeviceInfo reports the unique ID, and Validate checks the configured operations.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using DataIO.LumenX.Utilities;
using Newtonsoft.Json;
using DataIO.Logger;
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using AlgoDioBase.StdOperations;
using DataIO.Viper.DriverInterface.Driver;
using AlgoGD25;
using AlgoGD25.AlgoGd2532C;
using ViperExceptions;

namespace AlgoGD25.AlgoGd25Lx
{
   public class AlgoGd25Lx : AlgoGd2532C.AlgoGd2532C
   {
      /// <summary>
      /// Read in both the constructor and Init, where it selects 2- or 3-byte status-register
      /// defaults, masks and operations.
      /// </summary>
      public bool StatusRegister3Enabled;
      /// <summary>
      /// The page count handed to each of the three security register regions and to the OTP-aware
      /// erase.
      /// </summary>
      public uint NumberOfOtpRegionPages;
      public AlgoGd25Lx()
      {
         Name = "GigaDevice support";
         DriverFeature = "Standard Support";
         Keywords = "Serial Flash Memory";
         Manufacturer = ManufacturerList.GigaDevice;

         AlgoTypeVersion = 1;
         Version = 1;
         AlgoFlavor = 0;
         // Must be set, together with Version, AlgoTypeVersion and AlgoFlavor, before
         // CalculateDriverId runs below.
         DeviceId = 0x5A0F;
         MemorySize = "64-Mbit";
         DeviceMenuName = "GD25LE64ESIG";
         PartNamesString = "GD25LE64ESIG,GD25LE64ESJG,GD25LE64ESJS,GD25LE64ESEG,GD25LE64ESES";
         DevicePackage = "SO8";
         AdapterListString = "130104";
         // The expected ID bytes, copied into Parameters.ChipId in Init for the ID check.
         ChipId = new byte[] {0xC8, 0x60, 0x17};

         // 0x8000 pages of 256 bytes is 8,388,608 bytes, which matches the 64-Mbit size.
         NumUserPages = 0x008000;
         Srp1FunctionEnabled = false;
         StatusRegister3Enabled = false;
         HasResetPin = false;
         NumberOfOtpRegionPages = 4;
         
         IoVoltage = VoltageLevel.V1_8;
         PageSize = 256;

         DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

         ClockSpeed = ClockFrequency.F12_5M;
         InitTimeoutMs = 3000;
         BusyTimeoutMs = 500;

         Gd25StatusRegisterDefault = new byte[]{0, 0};
         // Mask 0xFC keeps bits 7-2 of the first byte (SRP0, BP4-0). Mask 0x7A = 0111 1010 keeps
         // bits 6, 5-3 and 1 of the second byte, that is S14, S13-S11 and S9 as listed in
         // FootNotes.
         Gd25StatusRegisterMask = new byte[]{0xFC, 0x7A};

         FootNotes = "Register definition: ";
         FootNotes += "\nStatus Register 1: S7 - S0\n";
         FootNotes += "  Bit        Name                              Settings:    \n" +
                      "   7         Status Register Protect 0         0: Disabled(Default), 1: Enabled\n" +
                      "  6-2        Block Protection Bits[4:0]        See Protected Area table\n\n" +
                      "Status Register 2: S15 - S8\n" +
                      "  Bit        Name                              Settings:    \n" +
                      "  14         Complement Protect                0: Non-Reversed, 1: Reversed\n" +
                      " 13-11       Lock Bit[3:1]                     0: Unlocked(Default), 1: Locked (OTP)\n" +
                      "   9         Quad Enable                       0: Disabled(Default), 1: Enabled";
         // With SRP1, the mask also covers bit 0 of the second byte (S8), turning 0x7A into 0x7B.
         if (Srp1FunctionEnabled)
         {
            Gd25StatusRegisterMask[1] |= 0x01;
            FootNotes += "\n   8         Status Register Protect 1         0: Disabled(Default), 1: Enabled";
         }
         if (StatusRegister3Enabled)
         {
            FootNotes += "\n\n" +
                         "Status Register 3: S23 - S16\n" +
                         "  Bit        Name                              Settings:\n" +
                         "  23         HOLD/RST                          0: HOLD(Default), 1: RESET\n" +
                         " 22-21       DRV 1-0                           See Driver Encoding table\n" +
                         " 17-16       Dummy Configuration Bit (DC 1-0)  See Dummy Configuration Table";
            // Mask 0xE3 = 1110 0011 adds bits 7-5 and 1-0 of the third register (S23-S21,
            // S17-S16); default 0x20 sets bit 5 only.
            Gd25StatusRegisterMask = new byte[]{0xFC, 0x7A, 0xE3};
            Gd25StatusRegisterDefault = new byte[]{0, 0, 0x20};
         }


         // The two filters differ only in EX17, which is listed only when the part has a reset
         // pin.
         if (HasResetPin)
         {
            PinResourceFilter = new []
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
            PinResourceFilter = new []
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

      //##########################################################################
      //                              Mandatory Functions
      //##########################################################################
      public override void Init() // initialize the memory region operations etc.
      {
         // These lists are built from the comma-separated strings set in the constructor.
         AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
         PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

         // This is null when FpgaApi is not an AlgoFpgaApiv04, and every region and operation
         // below receives this value.
         FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;
         SQspiCommandParameters flashReadDual = new SQspiCommandParameters("Fast Read Dual",
                        0x3B, 0x01, 0x01, 0x02, 0x03, 0x00, 0x08);
         SQspiCommandParameters flashReadQuad = new SQspiCommandParameters("Fast Read Quad",
                        0x6B, 0x01, 0x01, 0x04, 0x03, 0x00, 0x08);
         SQspiCommandParameters flashPageProgramQuad = new SQspiCommandParameters("Page Programming Quad",
                        0x32, 0x01, 0x01, 0x04, 0x03, 0x00, 0x00, 0x05, 0x06, 0xFC, 0x00, 0xFF);

         
         // The same Parameters instance is passed to every region and operation created below.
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
         // An empty address map for the flash array; the security registers get a separate empty
         // map that all three of them share.
         IDictionary<string, string> pageAddressing = new Dictionary<string, string>();
         FlashCrc32 = new AlgoDioBase.StdOperations.FlashOperationCrc32("Flash", NumUserPages, pageAddressing,
            FpgaApiV04, Parameters, flashReadDual, flashReadQuad, flashPageProgramQuad);
         MemoryRegions.Add(FlashCrc32);

         SQspiCommandParameters securityRegisterReadCommand = new SQspiCommandParameters("Read/Verify Security Register",
            0x48, 0x01, 0x01, 0x01, 0x03, 0x00, 0x08);
         SQspiCommandParameters securityRegisterWriteCommand = new SQspiCommandParameters("Write Security Register",
            0x42, 0x01, 0x01, 0x01, 0x03, 0x00, 0x00, 0x05, 0x06, 0xFC, 0x00, 0xFF);
         IDictionary<string, string> securityRegisterPageAddressing = new Dictionary<string, string>();
         // The three security registers share commands, page count and address map, and differ
         // only in the final argument (0x10, 0x20, 0x30).
         SecurityRegister1 = new AlgoGd25SecurityRegister("Security Register 1",
            NumberOfOtpRegionPages, securityRegisterPageAddressing, FpgaApiV04, Parameters,
            securityRegisterReadCommand, securityRegisterWriteCommand, 0x10);
         MemoryRegions.Add(SecurityRegister1);

         SecurityRegister2 = new AlgoGd25SecurityRegister("Security Register 2",
            NumberOfOtpRegionPages, securityRegisterPageAddressing, FpgaApiV04, Parameters,
            securityRegisterReadCommand, securityRegisterWriteCommand, 0x20);
         MemoryRegions.Add(SecurityRegister2);

         SecurityRegister3 = new AlgoGd25SecurityRegister("Security Register 3",
            NumberOfOtpRegionPages, securityRegisterPageAddressing, FpgaApiV04, Parameters,
            securityRegisterReadCommand, securityRegisterWriteCommand, 0x30);
         MemoryRegions.Add(SecurityRegister3);

         PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
         PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

         // ConstructOperationQueue picks pre-region operations by index: 0 is the ID check, 1 the
         // security-register protection check, 2 the unique ID read and 3 the status-register
         // clear. Inserting an entry before these shifts which step runs.
         PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
         PreRegionOperations.Add(new AlgoGd25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
         PreRegionOperations.Add(new AlgoGd25B.AlgoGd25BReadUniqueId(FpgaApiV04, Parameters));
         // Each branch adds exactly one clear step and one post-region check, so the indices used
         // by ConstructOperationQueue hold in both cases.
         if (StatusRegister3Enabled)
         {
            PreRegionOperations.Add(new AlgoGd25ClearStatusRegister3BytesTypeA(FpgaApiV04, Parameters,
               Parameters.Gd25StatusRegisterDefault![0], (byte)(Parameters.Gd25StatusRegisterDefault[1] | 0x02),
               Parameters.Gd25StatusRegisterDefault[2], 0xC7));

            PostRegionOperations.Add(new AlgoGd25StatusRegister3BytesTypeA(FpgaApiV04, Parameters));
         }
         else
         {
            // The second default byte is OR-ed with 0x02, setting bit 1 (S9, Quad Enable in
            // FootNotes); with default 0 it is written as 0x02.
            PreRegionOperations.Add(new AlgoGd25ClearStatusRegister2Bytes(FpgaApiV04, Parameters,
               Parameters.Gd25StatusRegisterDefault![0], (byte)(Parameters.Gd25StatusRegisterDefault[1] | 0x02),
               0xC7));

            PostRegionOperations.Add(new AlgoGd25StatusRegister2Bytes(FpgaApiV04, Parameters, null));
         }

         EraseOperation = new AlgoGd25EraseWithOtpSupport(FpgaApiV04, Parameters, NumberOfOtpRegionPages);
      }

      /// <summary>
      /// Creates the JSON string that is returned to the test executive.
      /// </summary>
      /// <remarks>
      /// In this function we need to create a JSON-formatted string that is
      /// returned to the test executive. Common values include the manfacturer
      /// ID and serial number.
      /// </remarks>
      /// <returns></returns>
      public override string CollectDeviceInfo()
      {
         // Requires Init to have set FpgaApiV04 and Parameters, and Parameters.UniqueId to be
         // filled, because both are dereferenced without a null check. The ID string is wrapped
         // with empty standard device data before serializing.
         var outerJson = new DeviceSpecificDataSerialized<string>(FpgaApiV04!.CreateStringFromBuffer("", Parameters.UniqueId!));
         var driverData = new StdDeviceDataSerialized();
         var busData = new DeviceSpecificDataSerialized<DeviceSpecificDataSerialized<string>, StdDeviceDataSerialized>(outerJson, driverData);

         return JsonConvert.SerializeObject(busData);
      }

      /// <summary>
      /// Create or call functions in this method to construct your operations queue.
      /// </summary>
      /// <remarks>
      /// The operations queue is a list of operations to be performed. 
      /// In your queue you may have multiple instances of the same 
      /// operation, like 2 reads.
      /// <para/>
      /// The algorithm driver includes pre-defined run types. The following
      /// are the standard run types with pre-defined steps:
      /// <para />
      /// ExecutionFlowType.ECC
      /// <para />
      /// ExecutionFlowType.Production
      /// </remarks>
      /// <param name="type">The execution flow type.</param>
      /// <param name="enabledRegions">The array of memory region IDs that are enabled for any given run.</param>
      /// <returns>a driver operation queue.</returns>
      public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
      {
         var queue = new Queue<DriverOperation>();

         // JobProcessEnum as an integer: 0 programs and verifies, 1 verifies only.
         var jobProcess = Convert.ToInt32(JobProcessEnum);

         if (type == ExecutionFlowType.Production)
         {
            // Any JobProcessEnum value other than 0 is treated as Verify here, but the switch
            // further down only enqueues for 1.
            Parameters.JobOperation = jobProcess == 0 ? JobOperation.Program : JobOperation.Verify;
            // The ID check and the security-register protection check are queued for every
            // Production run, whatever the job process.
            queue.Enqueue(new DriverOperation(DriverOperationType.ExecuteOperation, PreRegionOperations[0])
            );
            queue.Enqueue(new DriverOperation(DriverOperationType.ExecuteOperation, PreRegionOperations[1])
            );

            if (Parameters.JobOperation == JobOperation.Program)
            {
               // The unique ID read and the status register clear run only for Program; with
               // Verify the device registers are not changed before verifying.
               queue.Enqueue(new DriverOperation(DriverOperationType.ExecuteOperation, PreRegionOperations[2])
               );
               queue.Enqueue(new DriverOperation(DriverOperationType.ExecuteOperation, PreRegionOperations[3])
               );
            }

            // BCE mode controls three separate steps. PrependProgramEnabled adds a programmed
            // check, an erase and a blank check; PrependProgramDisabled adds an erase and a blank
            // check; EraseOnly adds only the erase; BlankCheckOnly adds only the blank check; any
            // other value adds none of them.
            var bceJobProcess = Convert.ToInt32(JobBceProcessEnum);

            if (bceJobProcess == (int)BceJobProcess.BlankCheckErasePrependProgramEnabled)
            {
               queue.Enqueue(
                  new DriverOperation(DriverOperationType.CheckProgrammed, regionIds: enabledRegions)
               );
            }

            if (bceJobProcess == (int)BceJobProcess.BlankCheckErasePrependProgramEnabled ||
                bceJobProcess == (int)BceJobProcess.BlankCheckErasePrependProgramDisabled ||
                bceJobProcess == (int)BceJobProcess.EraseOnly)
            {
               queue.Enqueue(
                  new DriverOperation(DriverOperationType.ExecuteErase, EraseOperation)
               );
            }

            if (bceJobProcess == (int)BceJobProcess.BlankCheckErasePrependProgramEnabled ||
                bceJobProcess == (int)BceJobProcess.BlankCheckErasePrependProgramDisabled ||
                bceJobProcess == (int)BceJobProcess.BlankCheckOnly)
            {
               queue.Enqueue(
                  new DriverOperation(DriverOperationType.ExecuteBlankCheck, regionIds: enabledRegions)
               );
            }

            // A null or empty region list skips programming and verifying entirely, and job
            // process values other than 0 and 1 also enqueue nothing here.
            if (enabledRegions is {Length: > 0})
            {
               switch (jobProcess)
               {
                  case 0:
                     queue.Enqueue(
                        new DriverOperation(DriverOperationType.ProgramUserCode, regionIds: enabledRegions)
                     );
                     queue.Enqueue(
                        new DriverOperation(DriverOperationType.ProgramVerify, regionIds: enabledRegions)
                     );
                     break;
                  case 1:
                     queue.Enqueue(
                        new DriverOperation(DriverOperationType.ProgramVerify, regionIds: enabledRegions)
                     );
                     break;
               }
            }
         }
         else if (type == ExecutionFlowType.ECC)
         {
            // The ECC flow only checks the ID and verifies the erase; no pre-region step that
            // changes the device is queued.
            Parameters.JobOperation = JobOperation.NoOp;
            queue.Enqueue(new DriverOperation(DriverOperationType.ExecuteOperation, PreRegionOperations[0])
            );

            // The ID check is already queued, but throwing here discards the whole queue.
            if (enabledRegions is not {Length: > 0}) throw new ViperException(ErrorCodes.InvalidConfiguration, "ConstructOperationQueue has been called without a region enabled.");
            queue.Enqueue(
               new DriverOperation(DriverOperationType.VerifyErase, regionIds: enabledRegions)
            );
         }

         // Added for every flow type, so an unrecognized type yields a queue holding only this
         // step. PostRegionOperations[0] is the status-register check that Init adds.
         queue.Enqueue(new DriverOperation(DriverOperationType.ExecuteOperation, PostRegionOperations[0]));

         return queue;
      }

      //##########################################################################
      //                              OPTIONAL FUNCTIONS
      //##########################################################################
      // Validate is called by the DAIO core. Validation check 
      // that there is a valid set of commands defined.
      public override bool Validate(ref Collection<DriverValidationError> errors)
      {
         // Security-register data in MemoryRanges is checked first; the return value comes only
         // from ValidateOperations.
         CheckForSecurityRegisterData(MemoryRanges);
         return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2,
            PostRegionOperations, PostRegionOperationsSet2);
      }
   }
}
