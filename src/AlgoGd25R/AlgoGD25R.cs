using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using Viper = ViperExceptions.ViperException;

using AlgoApi;
using AlgoDioBase.AlgoTypes;
using AlgoDioBase.Algos;
using AlgoDioBase;
using AlgoDioBase.StdAlgorithms;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using Formatting = Newtonsoft.Json.Formatting;

namespace AlgoGD25.AlgoGd25R
{
    /// <summary>
    /// Driver for one 128-Mbit serial flash part: fixed chip settings in the constructor, memory
    /// regions and operations in Init, and the ordered job steps in ConstructOperationQueue.
    /// </summary>
    public class AlgoGd25R : AlgoGd25
    {
        #region productionCodeRegion
        /// <summary>
        /// Expected power-on values of SR1, SR2 and SR3, in that order; the same array is handed to
        /// the algorithm settings in Init.
        /// </summary>
        public byte[] Gd25StatusRegisterDefault;
        /// <summary>
        /// Per-register bit masks, one byte each for SR1, SR2 and SR3; only masked bits are
        /// compared when status registers are checked.
        /// </summary>
        public byte[] Gd25StatusRegisterMask;
        public AlgoGd25SecurityRegister SecurityRegister1;
        public AlgoGd25SecurityRegister SecurityRegister2;
        public AlgoGd25SecurityRegister SecurityRegister3;
        /// <summary>
        /// Only the value 1 widens the SR3 mask; it is set to zero in the constructor before that
        /// check runs.
        /// </summary>
        public uint NumberOfDummyConfigurationBits;

        public AlgoGd25R()
        {
            // IDriverConfig 
            Name = "GigaDevice support";
            DriverFeature = "Standard Support";
            Keywords = "Serial Flash Memory";
            Manufacturer = ManufacturerList.GigaDevice;
            AlgoTypeVersion = 0x1;
            Version = 0x1;
            AlgoFlavor = 00;
            // DeviceId, Version, AlgoTypeVersion and AlgoFlavor all feed CalculateDriverId, so
            // changing any of them changes the generated DriverId.
            DeviceId = 0x5E0B;
            MemorySize = "128-Mbit";
            DeviceMenuName = "GD25R127DSIG";
            PartNamesString = "GD25R127DSIG";
            DevicePackage = "SO8";
            AdapterListString = "130104";

            // IOperationsInitConfig
            ChipId = new byte[] { 0xC8, 0x40, 0x18 };
            // 65536 pages of 256 bytes gives 16,777,216 bytes, which is the 128-Mbit flash area.
            NumUserPages = 65536;
            NumberOfDummyConfigurationBits = 0;
            //Default Status Register settings: {SR1,SR2,SR3} - {0x00, 0x02, 0x40}
            Gd25StatusRegisterDefault = new byte[] { 0x00, 0x02, 0x40 };
            IoVoltage = AlgoApi.VoltageLevel.Volt_3_3;
            // Generated DriverId (DO NOT change) - section scope
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            ClockSpeed = ClockFrequency.M_1; // iOperationsInitConfig

            // Iface Parms
            PageSize = 256;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            // Register Mask - Header Info Row Settings 
            // Write the Status Register Mask
            // Mask:    0xFC7A60                                                  {SR1,SR2,SR3}
            //                                                                      S[7:0]  -  SR1
            //                                                                      S[15:8]   - SR2
            //                                                                      S[23:16] - SR3
            // SR1Mask: 0xFC                     Status Register: Status Register Protect 0           - bit 7 Write Only
            //                                                    Block Protection bit 4,3,2 Read/Write Volatile
            // SR2Mask: 0x7A                     Status Register: Complement Protect                  - bit 6 Read/Write  
            //                                                    Lock bit 5,4,3                          - Read/Write
            //                                                    Quad Enable  Bit 1                      - Read/Write Volatile
            //                                                    Status Register Protect 1 bit 0         - Write Only
            // SR3Mask: 0x60                     Status Register: DRV1:DRV0 bits 6:5 Write Only
            Gd25StatusRegisterMask = new byte[] { 0xFC, 0x7A, 0x60 };       // { SR1Mask, SR2Mask, SR3Mask }
            FootNotes = "Register definition: ";
            FootNotes += "\nStatus Register 1: S7 - S0\n  Bit        Name                              Settings:    \n   7         Status Register Protect 0         0: Disabled(Default), 1: Enabled\n  6-2        Block Protection Bits[4:0]        See Protected Area table\n\nStatus Register 2: S15 - S8\n  Bit        Name                              Settings:    \n  14         Complement Protect                0: Non-Reversed, 1: Reversed\n 13-11       Lock Bit[3:1]                     0: Unlocked(Default), 1: Locked (OTP)\n   9         Quad Enable                       1: Enabled (Default) cannot be changed\n   8         Status Register Protect 1         - volatile";
            FootNotes += "\n\nStatus Register 3: S23 - S16\n  Bit        Name                              Settings:\n 22-21       DRV 1-0                           See Driver Encoding table";
            // This test happens after the mask array is built, so the extra SR3 bit is ORed in on
            // top of 0x60, giving 0x61.
            if (NumberOfDummyConfigurationBits == 1)
            {
                //Set the Mask bit indicating bit 16 is valid.
                Gd25StatusRegisterMask[2] |= 0x01;
                FootNotes += "\n   16        Dummy Configuration Bit (DC)      See Dummy Configuration Table";
            }

            //DbSocket
            PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX18" };
            AlgoVersioning = new AlgoFoundation.AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Builds the memory regions and operations. The order of the Add calls fixes the region
        /// indexes and the operation indexes that the rest of the class relies on.
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // FPGA API - addresses set in specific driver 
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // Setup the SPI Flash Controller to send the commands. 
            // Fast Read Dual
            SQspiCommandParameters fastReadDual = new SQspiCommandParameters(
                "Fast Read Dual", //Comment
                (byte)EspiCommand.FastReadWithDualOutputBuswidth, //Instruction
                1,    //Instruction Bus Width: Cmd phase is single-bit traffic only.
                1,    //Address Bus Width: Addr phase occurs single-bit
                2,    //Data Bus Width: Data phase is dual bit
                (byte)AddresssSize.ThreeByte, //3-byte addressing
                0,     //Send 8 dummy cycles (8 dummy clocks = 8 bits since 8 DIOR) per data sheet
                8);   //8 Dummy Clock Cycles
            // Fast Read QUAD - default settings 
            SQspiCommandParameters fastReadQuadMin = new SQspiCommandParameters(
                "Fast Read Quad", //Comment
                (byte)EspiCommand.FastReadWithQuadOutput, //Instruction
                1,    //Instruction Bus Width: Cmd phase is single-bit traffic only.
                1,    //Address Bus Width: Addr phase occurs single-bit
                (uint)EspiBusWidth.Quad,    //Data Bus Width: Data phase is quad bit
                (byte)AddresssSize.ThreeByte, //3-byte addressing
                0,     //Send 8 dummy cycles (8 dummy clocks = 8 bits since 8 DIOR) per data sheet
                8);   //8 Dummy Clock Cycles
            // Page Programming QUAD - default setting for transmit 
            SQspiCommandParameters pageProgramming = new SQspiCommandParameters("Page Programming Quad",
                (byte)EspiCommand.PageProgramQuadInput, // Instruction - Page Program, Quad Input
                1,     // Instruction Bus Width
                1,     // Address Bus Width
                4,     //Data Bus Width Quad
                (byte)AddresssSize.ThreeByte,    // Address Bytes - 3
                0,    //Not Applicable - Don't care
                0,    // Not Applicable - Don't care
                0x05, //StatusPollMask - WIP
                0x06, //StatusPollValue
                0xFC, //Status Register Poll Bit Mask (Bit 0 - WIP bit 0)
                0x00, //Status Register  polling Bit Value
                0xFF);//Status Register polling has no Dummy Bit

            // Copies the configured values into one settings object that every region and
            // operation below shares, so values set later on the driver do not reach them.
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

            IDictionary<string, string> portNames = new Dictionary<string, string>();
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, portNames, FpgaApiV04, Parameters, fastReadDual, fastReadQuadMin, pageProgramming);
            // Flash is added first, so it is region index 0, and the security registers become
            // indexes 1 to 3 as expected by CheckForSecurityRegisterData.
            MemoryRegions.Add(FlashCrc32);

            // Read Security Register
            SQspiCommandParameters readSecurityRegister = new SQspiCommandParameters("Read/Verify Security Register",
                (byte)EspiCommand.ReadSecurityRegister, // Instruction - Read Security Register
                1,     // Instruction Bus Width
                1,     // Address Bus Width
                1,     //Data Bus Width Single
                (byte)AddresssSize.ThreeByte,    // Address Bytes - 3
                0,    //Not Applicable - Don't care
                8);    // 8 Dummy Clock Cycles

            // Write Security Register
            SQspiCommandParameters writeSecurityRegister = new SQspiCommandParameters("Write Security Register",
                (byte)EspiCommand.WriteSecurityRegister, // Instruction - Program Security Register
                1,     // Instruction Bus Width
                1,     // Address Bus Width
                1,     //Data Bus Width Single
                (byte)AddresssSize.ThreeByte,    // Address Bytes - 3
                0,    //Not Applicable - Don't care
                0,    // Not Applicable - Don't care
                0x05, //StatusPollMask - WIP
                0x06, //StatusPollValue
                0xFC, //Status Register Poll Bit Mask (Bit 0 - WIP bit 0)
                0x00, //Status Register  polling Bit Value
                0xFF);//Status Register polling has no Dummy Bit

            IDictionary<string, string> portNamesSecurityRegister = new Dictionary<string, string>();
            // The three security registers share the same read and write commands and differ only
            // in the final argument (0x10, 0x20, 0x30).
            SecurityRegister1 = new AlgoGd25SecurityRegister("Security Register 1", 0x04, portNamesSecurityRegister, FpgaApiV04,
                                                             Parameters, readSecurityRegister, writeSecurityRegister,
                                                             0x10);
            MemoryRegions.Add(SecurityRegister1);

            SecurityRegister2 = new AlgoGd25SecurityRegister("Security Register 2", 0x04, portNamesSecurityRegister, FpgaApiV04,
                                                             Parameters, readSecurityRegister, writeSecurityRegister,
                                                             0x20);
            MemoryRegions.Add(SecurityRegister2);

            SecurityRegister3 = new AlgoGd25SecurityRegister("Security Register 3", 0x04, portNamesSecurityRegister, FpgaApiV04,
                                                             Parameters, readSecurityRegister, writeSecurityRegister,
                                                             0x30);
            MemoryRegions.Add(SecurityRegister3);

            // Power Up - Power Down
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // Pre Region Operations
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoGd25B.AlgoGd25BReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoGd25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
            // Passes SR1=0x00, SR2=0x02 and the SR3 default 0x40 as the clear values, plus 0xC7 as
            // the SR2 compare mask. The SR2 value matches the default byte 0x02.
            PreRegionOperations.Add(new AlgoGd25RClearStatusRegister3Bytes(FpgaApiV04, Parameters, 0x00, 0x02, Parameters.Gd25StatusRegisterDefault[2], 0xC7));

            // Post Region Operations
            PostRegionOperations.Add(new AlgoGd25StatusRegister3BytesTypeA(FpgaApiV04, Parameters));

            // Erase Operation
            EraseOperation = new AlgoGd25EraseWithOtpSupport(FpgaApiV04, Parameters, 4);
        }

        /// <summary>
        /// Returns the unique ID read during the pre-region operations as JSON, which means the ID
        /// must already have been read by then.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var deviceInfo = new
            {
                ChipInfo = new
                {
                    ChipIDValue = FpgaApiV04.CreateStringFromBuffer("", Parameters.UniqueId),
                },
                ExtendedInfo = new { }
            };
            string theJSonString = JsonConvert.SerializeObject(deviceInfo);
            return theJSonString;
        }
        /// <summary>
        /// Builds the step order for one job. A region-aware flow runs the ID and unique-ID steps,
        /// then protection check and status clear (program only), then the blank-check/erase
        /// choices, then program and/or verify. Run-once only reads. Both flows end with the
        /// post-region status operation.
        /// </summary>
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var queue = new Queue<DriverOperation>();
            var safeJob = Convert.ToInt32(JobProcessEnum);

            // ***** Construct the Operation Queue *****
            if (type == ExecutionFlowType.SiteRegionAware)
            {
                // Any job value other than 0 is treated as verify-only.
                Parameters.JobOperation = (safeJob == 0) ? JobOperation.ProgramVerify : JobOperation.VerifyOnly;

                // PreRegion Operations
                queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[0]));
                queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[1]));
                if (Parameters.JobOperation == JobOperation.ProgramVerify)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[2]));
                    queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PreRegionOperations[3]));
                }

                int safeBce = Convert.ToInt32(JobBceProcessEnum);
                // A blank-check/erase value of 4 adds an enabled-region CRC step before erase.
                // Values 4, 3 and 1 queue erase, and values 4, 3 and 2 queue the pre-script CRC
                // step.
                if (safeBce == 4)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.EnabledCrcV3, null, enabledRegions));                   // EnabledCrc
                }
                if (safeBce == 4 || safeBce == 3 || safeBce == 1)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation)); //Erase Operation
                }
                if (safeBce == 4 || safeBce == 3 || safeBce == 2) //Pre Script Checksum
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.PreScriptEnabledCrc, null, enabledRegions));
                }

                // If no region is enabled, the region-aware flow still runs its pre steps and
                // erase but skips program and verify; the run-once flow throws instead.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    switch (safeJob)
                    {
                        case 0: //Program | Erase | Verify
                            queue.Enqueue(new DriverOperation(DriverOperationType.ProgramEnabled, null, enabledRegions));
                            queue.Enqueue(new DriverOperation(DriverOperationType.VerifyEnabled, null, enabledRegions));
                            break;
                        case 1: //Verify Only
                            queue.Enqueue(new DriverOperation(DriverOperationType.VerifyEnabled, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.SiteRunOnce)
            {
                Parameters.JobOperation = JobOperation.ReadOnly;
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.ReadRegion, null, enabledRegions));
                }
                else
                {
                    throw new Viper(AlgoFoundation.ErrorCodes.InternalError, "ConstructOperationQueue has been called without a region enabled.");
                }
            }
            // Post SCRIPT Operations

            queue.Enqueue(new DriverOperation(DriverOperationType.Operation, PostRegionOperations[0])); // RestoreUpdateStatusRegisterDefault
            return queue;
        }

        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // Recomputes OtpDataFlags from the currently selected ranges before validating, so the
            // flags never carry over from an earlier run.
            CheckForSecurityRegisterData(MemoryRanges);
            var job = Convert.ToInt32(JobProcessEnum);
            var bce = Convert.ToInt32(JobBceProcessEnum);

            if (job == 1) // Verify Only
            {
                // Only warns here; ConstructOperationQueue still queues erase for these values
                // even when the job is verify-only.
                if (bce == 3 || bce == 1 || bce == 4)
                {
                    errors.Add(new DriverValidationError((int)AlgoErrorCodes.Warning,
                        "Warning - BlankCheck/Erase Selection - An Erase operation is selected with a Verify Only job - Ignore this message if this is intentional"));
                }
            }
            return base.ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations,
                PostRegionOperationsSet2);
        }

        /// <summary>
        /// Sets one flag bit for each security register found in the ranges. For example, ranges in
        /// regions 1 and 3 give 0x08 | 0x20 = 0x28. Region 0 (flash) sets nothing, and an empty
        /// list leaves the flags at 0x00.
        /// </summary>
        public void CheckForSecurityRegisterData(IList<MemoryRange> currentRange)
        {
            OtpDataFlags = 0x00;

            foreach (MemoryRange memRange in currentRange)
            {
                if (memRange.MemoryRegionIndex == 1) // Security Register 1
                    OtpDataFlags |= 0x08;

                if (memRange.MemoryRegionIndex == 2) //Security Register 2
                    OtpDataFlags |= 0x10;

                if (memRange.MemoryRegionIndex == 3) //Security Register 3
                    OtpDataFlags |= 0x20;
            }
            AlgoDioBase.BaseAlgo.Logger.Info(" Info Row Flag = 0x{0:X2}", OtpDataFlags);
        }
        #endregion
    }
}
