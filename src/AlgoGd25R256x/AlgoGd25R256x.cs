/*
 * Defines a driver for one GigaDevice 256-Mbit serial flash part, plus the ID check it runs first.
 * The constructor fills in fixed device data (ID bytes, page count, status register defaults and
 * masks, footnote text) and derives the driver id from it. Init builds one settings object, the
 * flash and three security-register memory regions, and ordered lists of pre- and post-region
 * operations, all tied to the same V04 FPGA API and settings. ConstructOperationQueue takes
 * operations from those lists by index, so Init must run first and the order of the lists matters.
 */
namespace AlgoGD25.AlgoGd25R256x
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using AlgoApi;
    using AlgoDioBase;
    using AlgoDioBase;
    using AlgoDioBase.StdOperations;
    using AlgoFoundation;
    using DataIO.Viper.DriverInterface.Driver;

    /// <summary>
    /// Driver for the GD25R256EYIG part; it sets device constants and replaces the base class's
    /// region setup, operation queue and validation.
    /// </summary>
    public class AlgoGd25R256x : AlgoGD25.AlgoGd25R.AlgoGd25R
    {
        /// <summary>
        /// Chooses which footnote text the constructor writes for status register 1; it has no
        /// effect on the register masks.
        /// </summary>
        public bool TopBottomBitEnabled;
        public AlgoGd25R256x()
        {
            Name = "GigaDevice support";
            DriverFeature = "Standard Support";

            Keywords = "Serial Flash Memory";
            Manufacturer = ManufacturerList.GigaDevice;
            AlgoTypeVersion = 1; //  Increment if WELRATIX data structure modified. 
            Version = 1;         //  Driver version
            AlgoFlavor = 0x00;   //  0x000 = default Driver (WELRATIX)

            DeviceMenuName = "GD25R256EYIG";
            DeviceId = 0x5F92;
            MemorySize = "256-Mbit";

            PartNamesString = "GD25R256EYIG";
            DevicePackage = "WSON8";
            AdapterListString = "120104";
            ChipId = new byte[] { 0xC8, 0x40, 0x19 };

            NumUserPages = 0x20000;  // 0x2000000 bytes
            NumberOfDummyConfigurationBits = 2;

            TopBottomBitEnabled = false;

            Gd25StatusRegisterDefault = new byte[]
            {
                0x00, 0x02, 0x20
            };

            // Must follow the assignments of DeviceId, Version, AlgoTypeVersion and AlgoFlavor,
            // because the id is computed from their values at this point.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

            ClockSpeed = ClockFrequency.Freq24Mhz;
            IoVoltage = VoltageLevel.Voltage3p3Volts;

            PageSize = 0x100;
            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            // Each byte masks one of the three status registers. The second entry evaluates to
            // 0x3A; the third starts at 0x70 and may be widened below.
            Gd25StatusRegisterMask = new byte[]
            {
                0xFC,
                (byte)2 | 0x38,
                0x70,
            };

            FootNotes = "Register definition: ";
            FootNotes += "\nStatus Register 1: S7 - S0\n  Bit        Name                              Settings:    \n   7         Status Register Protect 0         0: Disabled(Default), 1: Enabled";
            if (TopBottomBitEnabled)
            {
                FootNotes += "\n   6        Top/Bottom Protect Bit            0: Top(Default) 1: Bottom\n 5-2        Block Protection Bits[3:0]        See Protected Area table";
            }
            else
            {
                FootNotes += "\n 6-2        Block Protection Bits[4:0]        See Protected Area table";
            }
            FootNotes += "\nStatus Register 2: S15 - S8\n  Bit        Name                              Settings:    \n  14         Status Register Protect 1         - volatile\n 13-11       Lock Bit[3:1]                     0: Unlocked(Default), 1: Locked (OTP)\n   9         Quad Enable                       1: Enabled (Default) cannot be changed";
            FootNotes += "\n\nStatus Register 3: S23 - S16\n  Bit        Name                              Settings:\n 22-21       DRV 1-0                           See Driver Encoding table\n   20        ADP Power Up Address Mode Bit     0: 3 Byte Address Mode(Default) 1: 4 Byte Address Mode";
            // With two dummy configuration bits, bits 17-16 are added to the register 3 mask: 0x70
            // | 0x03 = 0x73. The matching footnote line is added only in that case.
            if (NumberOfDummyConfigurationBits == 2)
            {
                Gd25StatusRegisterMask[2] |= 3;
                FootNotes += "\n 17-16       Dummy Configuration Bits 1-0      See Dummy Configuration Table";
            }

            PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX18" };
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }

        /// <summary>
        /// Builds everything the operation queue relies on. It must run before
        /// ConstructOperationQueue, which reads PreRegionOperations[0..3] and
        /// PostRegionOperations[0].
        /// </summary>
        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // If FpgaApi is not an AlgoFpgaApiv04, the 'as' cast yields null, and every operation
            // built below receives that null API.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            // The flash region gets three command sets, named dual read (0x3C), quad read (0x6C)
            // and quad page program (0x34). All three use 4-byte addressing to match
            // Support4ByteAddressing below.
            SQspiCommandParameters cmdParms = new SQspiCommandParameters("Fast Read Dual 4 byte", 0x3C, 1, 1, 2, 4, 0, 8);
            SQspiCommandParameters QreadParms = new SQspiCommandParameters("Fast Read Quad 4 byte", 0x6C, 1, 1, 4, 4, 0, 8);

            SQspiCommandParameters ProgramParms = new SQspiCommandParameters("Page Programming Quad 4 byte", 0x34, 1, 1, 4, 4, 0, 0, 0x05, 0x06, 0xfc, 0x00, 0xff);

            // This single settings object is shared by every region and operation created in Init.
            // Later changes, such as JobOperation in ConstructOperationQueue, are therefore seen
            // by all of them.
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
                Support4ByteAddressing = true,
            };

            IDictionary<string, string> flashConfig = new Dictionary<string, string>();

            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, flashConfig, FpgaApiV04, (StdSpiAlgorithmSettings)Parameters, cmdParms, QreadParms, ProgramParms);
            MemoryRegions.Add(FlashCrc32);

            // All three security registers share one read and one write command set and one empty
            // config dictionary. They differ only in their name and their last constructor
            // argument.
            SQspiCommandParameters readStatRegCmdParms = new SQspiCommandParameters("Read/Verify Security Register", 0x48, 1, 1, 1, 3, 0, 0x08);
            SQspiCommandParameters writeStatRegCmdParms = new SQspiCommandParameters("Write Security Register", 0x42, 1, 1, 1, 3, 0, 0, 0x05, 0x06, 0xfc, 0x00, 0xff);

            IDictionary<string, string> statRegConfig = new Dictionary<string, string>();
            SecurityRegister1 = new AlgoGd25SecurityRegister("Security Register 1", 8, statRegConfig, FpgaApiV04, Parameters, readStatRegCmdParms, writeStatRegCmdParms, 0x10);
            MemoryRegions.Add(SecurityRegister1);

            SecurityRegister2 = new AlgoGd25SecurityRegister("Security Register 2", 8, statRegConfig, FpgaApiV04, Parameters, readStatRegCmdParms, writeStatRegCmdParms, 0x20);
            MemoryRegions.Add(SecurityRegister2);

            SecurityRegister3 = new AlgoGd25SecurityRegister("Security Register 3", 8, statRegConfig, FpgaApiV04, Parameters, readStatRegCmdParms, writeStatRegCmdParms, 0x30);
            MemoryRegions.Add(SecurityRegister3);

            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // The order of additions fixes the indexes used by ConstructOperationQueue: 0 is the
            // ID check, 1 reads the unique ID, 2 checks security register protection, and 3 clears
            // the status registers.
            PreRegionOperations.Add(new AlgoGd25R256xIdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoGd25B.AlgoGd25BReadUniqueId(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoGd25CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
            // The third clear value comes from Gd25StatusRegisterDefault[2], which the constructor
            // sets to 0x20.
            PreRegionOperations.Add(new AlgoGD25.AlgoGd25R.AlgoGd25RClearStatusRegister3Bytes(FpgaApiV04, Parameters, clearValue1:0, clearValue2:2, clearValue3:Parameters.Gd25StatusRegisterDefault[2], maskOtpBitsRegister2:199));

            PostRegionOperations.Add(new AlgoGd25StatusRegister3BytesTypeA(FpgaApiV04, Parameters));
            EraseOperation = new AlgoGd25EraseWithOtpSupport(FpgaApiV04, Parameters, unlockMask:0x08);
        }

        /// <summary>
        /// Returns JSON shaped as {"Global_results":{"dut1ID":...},"Dut_results":{}}, where dut1ID
        /// is the string that CreateStringFromBuffer builds from Parameters.UniqueId.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var idString = new { dut1ID = FpgaApiV04.CreateStringFromBuffer("", Parameters.UniqueId) };
            var dutResults = new { };

            var results = new { Global_results = idString, Dut_results = dutResults };
            return Newtonsoft.Json.JsonConvert.SerializeObject(results);
        }

        /// <summary>
        /// Builds the ordered list of steps for one job. The ID check always comes first and the
        /// status register post-operation always comes last.
        /// </summary>
        public override System.Collections.Generic.Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            System.Collections.Generic.Queue<DriverOperation> driverOps = new System.Collections.Generic.Queue<DriverOperation>();
            int jobOp = Convert.ToInt32(JobProcessEnum);

            driverOps.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[0]));

            if (type == ExecutionFlowType.Run)
            {
                // Any job value other than 0 is treated as Verify. This setting is written into
                // the shared Parameters that the queued operations read.
                Parameters.JobOperation = (jobOp == 0) ? JobOperation.Program : JobOperation.Verify;

                driverOps.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[1]));

                // The protection check and the status register clear are queued only for Program
                // jobs. A verify-only run reads the ID and unique ID but changes no registers
                // here.
                if (Parameters.JobOperation == JobOperation.Program)
                {
                    driverOps.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[2]));
                    driverOps.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PreRegionOperations[3]));
                }

                int jobBceOp = Convert.ToInt32(JobBceProcessEnum);

                // The job value selects the steps: 4 gives blank check, erase, blank check; 3
                // gives erase and blank check; 1 gives erase only; 2 gives blank check only. Any
                // other value adds none of these steps.
                if (jobBceOp == 4) // Blank Check & Erase
                {
                    driverOps.Enqueue(new DriverOperation(DriverOperationType.BlankCheckBeforeErase, null, enabledRegions));
                }

                //  Do an erase if necessary
                if (jobBceOp == 4 || jobBceOp == 3 || jobBceOp == 1)
                {
                    driverOps.Enqueue(new DriverOperation(DriverOperationType.EraseOperation, EraseOperation));
                }

                if (jobBceOp == 4 || jobBceOp == 3 || jobBceOp == 2) // Blank Check & Erase ||  Erase || Blank Check 
                {
                    driverOps.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
                }

                //  If we're programming or verifying, do it now.
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    // Program is always followed by Verify. For a job value other than 0 or 1, no
                    // program or verify step is queued.
                    switch (jobOp)
                    {
                        case 0: // Program
                            driverOps.Enqueue(new DriverOperation(DriverOperationType.ProgramOperation, null, enabledRegions));
                            driverOps.Enqueue(new DriverOperation(DriverOperationType.VerifyOperation, null, enabledRegions));
                            break;
                        case 1: // Verify
                            driverOps.Enqueue(new DriverOperation(DriverOperationType.VerifyOperation, null, enabledRegions));
                            break;
                    }
                }
            }
            else if (type == ExecutionFlowType.PreRun)
            {
                Parameters.JobOperation = 0; // Do nothing

                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    driverOps.Enqueue(new DriverOperation(DriverOperationType.SimpleChecksumOperation, null, enabledRegions));
                }
                else
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.InvalidArguments, "ConstructOperationQueue has been called without a region enabled.");
                }
            }


            driverOps.Enqueue(new DriverOperation(DriverOperationType.RunOperation, PostRegionOperations[0]));
            return driverOps;
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // The results of CheckForSecurityRegisterData are not checked here.
            CheckForSecurityRegisterData(MemoryRanges);

            var jobBceOp = Convert.ToInt32(JobBceProcessEnum);
            var jobOp = Convert.ToInt32(JobProcessEnum);

            // Job value 1 means verify-only. Combined with any erase selection (1, 3 or 4), only a
            // warning with code 200 is added, and the return value still comes from
            // ValidateOperations.
            if ((jobOp == 1) && ((jobBceOp == 3) || (jobBceOp == 1) || (jobBceOp == 4)))
            {
                errors.Add(new DriverValidationError(200, "Warning - BlankCheck/Erase Selection - An Erase operation is selected with a Verify Only job - Ignore this message if this is intentional"));
            }

            return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
        }
    }

    /// <summary>
    /// A pre-region operation that confirms the connected chip returns the expected ID bytes, and
    /// then makes sure the device is not left in 4-byte address mode.
    /// </summary>
    [Serializable]
    public class AlgoGd25R256xIdCheckOperation : IRun
    {
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();

        public bool Optional
        {
            get
            {
                return false;
            }
        }

        private bool _enabled = true;
        public bool Enabled
        {
            get
            {
                return _enabled;
            }

            set
            {
                _enabled = value;
            }
        }

        public string Name
        {
            get
            {
                return "ID Check";
            }
        }

        public bool ModifiesDevice
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Always true, so this operation is run serially.
        /// </summary>
        public bool RunSerial
        {
            get
            {
                return true;
            }
        }

        private IAlgoFpgaV04 _apiV04;
        private StdSpiAlgorithmSettings _parms;

        public AlgoGd25R256xIdCheckOperation(IAlgoFpgaV04 apiV04, StdSpiAlgorithmSettings parameters)
        {
            this._apiV04 = apiV04;
            this._parms = parameters;
        }

        /// <summary>
        /// Resets the command interface before issuing Read ID, then reads as many ID bytes as
        /// ChipId holds. It fails on a bad response, a length mismatch or any byte mismatch, in
        /// that order.
        /// </summary>
        public void Run()
        {
            _apiV04.ResetCommandInterface();

            uint idSize = (uint)_parms.ChipId.Length;

            // An empty expected ID is rejected before any read, so a comparison of zero bytes can
            // never pass.
            if (idSize == 0)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DeviceIdError, "Device ID Error -  ChipId buffer is empty ");
            }

            SQspiCommandParameters cmdParams = new SQspiCommandParameters("Read ID", 0x9F);

            byte[] idChip;
            spiApiResponse resp = _apiV04.ReadDataFifo(cmdParams, 0, 1, idSize, out idChip);

            // The ID is logged before the response is checked, so a failed read still leaves its
            // bytes in the log.
            Logger.Info(_apiV04.CreateStringFromBuffer("ID String: ", idChip));

            if (resp.Fail)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DeviceIdError, "Device ID Error !!! ");
            }

            if (idChip.Length != idSize)
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DeviceIdError, string.Format("Device ID Error - unexpected ID length from device - {0} !!! ", idChip.Length));
            }

            if (!idChip.SequenceEqual(_parms.ChipId))
            {
                throw new ViperExceptions.ViperException(ErrorCodes.DeviceIdError,
                                                        string.Format("Device ID Error -  {0} -  {1} !!! ",
                                                                      _apiV04.CreateStringFromBuffer("Expected: ", _parms.ChipId),
                                                                      _apiV04.CreateStringFromBuffer("From Chip: ", idChip)));
            }

            // The idChip buffer is reused for the single byte read from status register 2.
            cmdParams = new SQspiCommandParameters("Read Status Register 2", 0x35);

            resp = _apiV04.ReadDataFifo(cmdParams, 0, 1, 1, out idChip);
            // Bit 0 of status register 2 being set is the case treated as 4-byte address mode. If
            // it is clear, nothing is written and Run returns.
            if ((idChip[0] & 0x01) == 0x01)
            {
                Logger.Info("Device in 4 byte address mode, exiting 4 byte address mode");

                cmdParams = new SQspiCommandParameters("Exit 4 byte addressing mode", 0xE9, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xfc, 0x00, 0xff);
                resp = _apiV04.WriteCmdFifoData(cmdParams, 0, new byte[] { }, true, true);

                if (resp.Fail)
                {
                    throw new ViperExceptions.ViperException(ErrorCodes.SpiError, string.Format(" Failed to exit 4 byte address mode - Status: {0:X}  ", resp.ResponseValue));
                }
            }
        }

        /// <summary>
        /// This operation adds no validation errors and always returns false. Test below does the
        /// same.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        /// <summary>
        /// The data and message exchange members do nothing and always return null.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }
    }
}
