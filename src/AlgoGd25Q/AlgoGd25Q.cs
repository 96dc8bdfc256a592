/*
 * Describes one GigaDevice 16-Mbit serial flash part to the driver framework and builds the
 * operations that inspect, erase and program it. The constructor fills in fixed device data, and
 * Init turns that data into one shared AlgoGd25AlgorithmSettings object. Init also registers the
 * main flash region and four security registers, and fills the pre- and post-region operation
 * lists. ConstructOperationQueue picks operations from those lists by fixed index, so the queue it
 * builds depends on the order Init adds them. Validate computes OtpDataFlags from the selected
 * ranges, and the protection check compares those flags with the device's status register before
 * programming.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using AlgoFoundation;
using DataIO.LumenX.Utilities.Stats;
using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;
using ViperExceptions;

namespace AlgoGD25.AlgoGd25Q
{
    /// <summary>
    /// Driver for the GD25Q16C parts: the constructor sets device constants, Init must run before
    /// any queue is built, and ConstructOperationQueue relies on the list positions Init creates.
    /// </summary>
    public class AlgoGd25Q: AlgoGd25, IDriverOperationQueue
    { 

        /// <summary>
        /// Kept as fields so each security register region can be reached directly; Init creates
        /// all four and adds them to MemoryRegions right after the flash region.
        /// </summary>
        public AlgoGd25SecurityRegister SecurityRegister1;
        public AlgoGd25SecurityRegister SecurityRegister2;
        public AlgoGd25SecurityRegister SecurityRegister3;
        public AlgoGd25SecurityRegister SecurityRegister4;
        public AlgoGd25Q()
        {
            
            {
                Name = "GigaDevice support";
                DriverFeature = "Standard Support";
                Keywords = "Serial Flash Memory";
                Manufacturer = ManufacturerList.GigaDevice; ;
                AlgoTypeVersion = (uint)1; /* Running algo version */
                Version = (uint)2; /* Driver Version */
                AlgoFlavor = (uint)0;
                // The device id is one of the inputs to CalculateDriverId below, so it must be set
                // before that call.
                DeviceId = (uint)30755/* device id */;
                MemorySize = "16-Mbit";
                DeviceMenuName = "GD25Q16CSIG";
                PartNamesString = "GD25Q16CSIG,GD25Q16CSJG ,GD25Q16CSEG ,GD25Q16CSFG";
                DevicePackage = "SO8";
                AdapterListString = "130104";
                ChipId = new byte[] { 0xC8, 0x40, 0x15 };
                    /* device ChipId in order of first byte shifted in */
                NumUserPages = 8192; /* # of device userPages */
                // 8192 pages of 256 bytes give 2,097,152 bytes, which is the 16-Mbit stated in
                // MemorySize.
                PageSize = 256; /* userpage size */
                // Runs after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are assigned above;
                // moving it earlier would compute the id from unset values.
                DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
                
                ClockSpeed = ClockFrequency.Fi25mhz; /* clock speed to use */
                IoVoltage = VoltageLevel.Vdd_3p3V; /* I/O voltage */
                InitTimeoutMs = 3000; /* global timeouts */
                BusyTimeoutMs = 500;
                FootNotes = "Register definition: ";
                // The footnote text is the only place these bit positions are written down, and
                // the status register masks in Init line up with the bits it lists.
                FootNotes += "\r\nStatus Register 1: S7 - S0\r\n" +
                                "  Bit        Name                              Settings:    \r\n" +
                                "   7         Status Register Protect 0         0: Disabled(Default), 1: Enabled\r\n" +
                                "  6-2        Block Protection Bits[4:0]        See Protected Area table";
                FootNotes += "\n\nStatus Register 2: S15 - S8\r\n" +
                                "  Bit        Name                              Settings:    \r\n" +
                                "  14         Complement Protect                0: Non-Reversed, 1: Reversed\r\n" +
                                "  10         Security Registers Lock Bit       0: Unlocked(Default), 1: Locked (OTP)\r\n" +
                                "   9         Quad Enable                       0: Disabled(Default), 1: Enabled";

                PinResourceFilter = new string[]
                {
                    "EX1&SKIP",
                    "EX9",
                    "EX10",
                    "EX11",
                    "EX12",
                    "EX18",
                };
                AlgoVersioning = new AlgoVersioning("spi_V04");
            }
        }
        
        public override void Init()
        {
            {
                // Turns the comma-separated strings from the constructor into lists, so the
                // constructor must have set those strings first.
                AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
                PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
                FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

                // The dual and quad fast-read commands differ only in opcode and in the fifth
                // argument, 2 versus 4.
                var FRMDCommand = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 0x03, 0, 8);
                var FRMQCommand = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 0x03, 0, 8);
                var programQCommand = new SQspiCommandParameters("Page Programming Quad", 0x32, 1, 1, 4, 0x00000003u,
                    0x00000000, 0x00000000, 0x00000005, 0x00000006, 0xFC, 0, 0xFF);

                // One settings object is shared by every operation and region created below, so
                // values copied into it here are what those operations see.
                Parameters = new AlgoGd25AlgorithmSettings (this)
                {
                    // transfer base class values to algoSettings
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


                    // transfer specific values not in base class values.
                    
                    Gd25StatusRegisterDefault = new byte[2],

                    Gd25StatusRegisterMask = new byte[] {0xFC,0x46},

                    };

                var otpParams2 = new Dictionary<string, string>();

                // The flash region is added first, so it sits ahead of the four security registers
                // in MemoryRegions.
                FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, otpParams2,FpgaApiV04, Parameters, FRMDCommand, FRMQCommand,
                   programQCommand            );
                MemoryRegions.Add(FlashCrc32);

                // The security registers share one read command and one write command; only the
                // final index argument, 0 to 3, tells them apart.
                var seSettingReadCommand = new SQspiCommandParameters("Read/Verify Security Register", 0x48, 1, 1, 1,
                    0x00000003u, 0x00000000, 0x00000008);
                var seSettingWriteCommand = new SQspiCommandParameters("Write Security Register", 0x42, 1, 1, 1,
                    0x00000003u, 0x00000000, 0x00000000, 0x00000005, 0x00000006, 0xFC, 0, 0xFF);

                var StdOtpParams= new Dictionary<string, string>();

                // All four registers also share the same StdOtpParams dictionary instance.
                SecurityRegister1 = new AlgoGd25SecurityRegister("Security Register 1", 1, StdOtpParams, FpgaApiV04, Parameters, seSettingReadCommand, seSettingWriteCommand, (uint)0); // otp
                MemoryRegions.Add(SecurityRegister1);
                SecurityRegister2 = new AlgoGd25SecurityRegister("Security Register 2", 1, StdOtpParams, FpgaApiV04, Parameters, seSettingReadCommand, seSettingWriteCommand, (uint)1); // otp
                MemoryRegions.Add(SecurityRegister2);
                SecurityRegister3 = new AlgoGd25SecurityRegister("Security Register 3", 1, StdOtpParams, FpgaApiV04, Parameters, seSettingReadCommand, seSettingWriteCommand, (uint)2); // otp
                MemoryRegions.Add(SecurityRegister3);
                SecurityRegister4 = new AlgoGd25SecurityRegister("Security Register 4", 1, StdOtpParams, FpgaApiV04, Parameters, seSettingReadCommand, seSettingWriteCommand, (uint)3); // otp
                MemoryRegions.Add(SecurityRegister4);

                //--------------------standard setup operations----------------------
                //--this sets up the order of these operations.  Can only have one of each IdCheck,PowerUp,PowerDown

                PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
                PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);


                // ConstructOperationQueue uses list positions, not types: 0 is this id check, 1
                // the security register protection check, 2 the unique id read, and 3 the status
                // register clear.
                PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));

                //----------------GD25 Specific Operations------------------------
                PreRegionOperations.Add(new AlgoGd25QCheckSecurityRegisterProtection(FpgaApiV04, Parameters));
                //------------- end GD25 Specific Operations------------------

                

                PreRegionOperations.Add(new AlgoGd25B.AlgoGd25BReadUniqueId(FpgaApiV04, Parameters));

                // With the two-byte default being zeros, the arguments become 0x00 for the first
                // byte, 0x00 | 0x02 = 0x02 for the second (bit 1 of Status Register 2, S9), and a
                // mask of 0xFB, which has only bit 2 clear.
                PreRegionOperations.Add(new AlgoGd25ClearStatusRegister2Bytes(FpgaApiV04,Parameters,
                    Parameters.Gd25StatusRegisterDefault[0],
                    (byte)(Parameters.Gd25StatusRegisterDefault[1] | (1 << 1)), 
                    unchecked((byte)~(1 << 2))));

             
                // This is PostRegionOperations[0], which ConstructOperationQueue appends to every
                // queue it returns.
                PostRegionOperations.Add(new AlgoGd25StatusRegister2Bytes(FpgaApiV04,Parameters));


                // Kept apart from the pre/post lists because ConstructOperationQueue queues it as
                // a DriverOperationType.Erase entry only for certain erase settings.
                EraseOperation = new AlgoGd25QErase(FpgaApiV04, Parameters);
            }
        }


        /// <summary>
        /// Serializes Parameters.UniqueId as a string, giving JSON shaped as
        /// {"UniqueId":{"UniqueId":...},"DeviceStats":{}}, with DeviceStats always an empty object.
        /// </summary>
        public override string CollectDeviceInfo()
        {
            var tmpUniqueId = new
            {
                UniqueId = FpgaApiV04.CreateStringFromBuffer("", Parameters.UniqueId),
            };

            var tmpDeviceStats = new
            {
            };

            var table = new
            {
                UniqueId = tmpUniqueId,
                DeviceStats = tmpDeviceStats,
            };

            return JsonConvert.SerializeObject(table);
        }
        public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            var queue = new Queue<DriverOperation>();

            // A value of 0 means program plus verify; 1 means verify only and also selects the
            // all-regions job mode below.
            var program_operation = Convert.ToInt32(JobProcessEnum);

            if (type == ExecutionFlowType.Program) //Verify Prerequisites for erase
            {
                Parameters.JobOperation = (program_operation == 0)
                    ? JobOperation.JobOperationProgram
                    : JobOperation.JobOperationProgramAllRegions;

                 // The id check and the security register protection check run in both program
                 // modes.
                 queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[0]));
                 queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[1]));

                
                if (Parameters.JobOperation == JobOperation.JobOperationProgram)
                {
                    // The unique id read and the status register clear are queued only in plain
                    // program mode (program_operation 0).
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[2]));
                    queue.Enqueue(new DriverOperation(DriverOperationType.Run, PreRegionOperations[3]));
                }

                // Erase setting codes: 4 gives region blank check, erase, then blank check; 3
                // gives erase then blank check; 1 gives erase only; 2 gives blank check only. Any
                // other value adds none of these.
                var erase_operation = Convert.ToInt32(JobBceProcessEnum);

                if (erase_operation == 4)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheckRegions, null, enabledRegions));
                }

                if (erase_operation == 4 || erase_operation == 3 || erase_operation == 1)
                {
                    queue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));
                }

                if (erase_operation == 4 || erase_operation == 3 || erase_operation == 2)
                {
                                queue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null,
                                    enabledRegions)); /* validate erased device */
                }

                // With a null or empty region array nothing is programmed or verified, but the
                // earlier steps and the post-region operation are still queued.
                if (enabledRegions != null)
                {
                    if (enabledRegions.Length > 0)
                    {

                        switch (program_operation)
                        {
                            case 0: /* Program in region mode program the entire array by enabling all regions in */
                                queue.Enqueue(new DriverOperation(DriverOperationType.Program, null, enabledRegions));
                                queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                                break;

                            // Verify-only mode queues no Program step, so the device contents are
                            // checked against the data without being written.
                            case 1:
                                queue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
                                break;
                        }
                    }
                }
            }
            else if (type == ExecutionFlowType.CollectInfo)
            {
                // Collect-info requires at least one enabled region; without one, the exception
                // below ends the call before anything is queued.
                Parameters.JobOperation = JobOperation.JobOperationNone;
                if (enabledRegions != null && enabledRegions.Length > 0)
                {
                    queue.Enqueue(new DriverOperation
                            (DriverOperationType
                                .CollectStats /* collect device id, unique id algo revision, and driver */
                                , null, enabledRegions)); /* collect stats ( deviceid, uniqueID) */
                }
                else
                {
                    throw new ViperException(ErrorCodes.FatalError,
                        "ConstructOperationQueue has been called without a region enabled.");
                }
            }
        
            // Queued for every flow type, including types other than Program and CollectInfo,
            // which otherwise get an empty queue.
            queue.Enqueue(new DriverOperation(DriverOperationType.Run, PostRegionOperations[0]));
            return queue;
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            {
                // Recomputes OtpDataFlags from the current ranges before validation, so the
                // protection check later sees which security registers are selected.
                CheckForSecurityRegisterData(MemoryRanges);
                return ValidateOperations(ref errors, PreRegionOperations,
                    PreRegionOperationsSet2, // Check to see if a global has an execution flag that doesn't match with a Platform settings
                    PostRegionOperations,PostRegionOperationsSet2);
            }
        }

        /// <summary>
        /// Maps selected region indexes 1 to 4 onto bits 2 to 5 of OtpDataFlags; index 0 and any
        /// other index set no bit. For example, ranges on regions 1 and 3 give 0x04 | 0x10 = 0x14.
        /// </summary>
        public void CheckForSecurityRegisterData(IList<MemoryRange> currentRange)
        {
            // Reset first so flags from an earlier range set do not carry over.
            OtpDataFlags = 0;
            //pass into drive the enabled OTP Regions
            foreach (var range in currentRange)
            {
                if (range.MemoryRegionIndex == 1)
                {
                    OtpDataFlags = (byte)(OtpDataFlags | (1 << 2));
                }

                if (range.MemoryRegionIndex == 2)
                {
                    OtpDataFlags = (byte)(OtpDataFlags | (1 << 3));
                }

                if (range.MemoryRegionIndex == 3)
                {
                    OtpDataFlags = (byte)(OtpDataFlags | (1 << 4));
                }

                if (range.MemoryRegionIndex == 4)
                {
                    OtpDataFlags = (byte)(OtpDataFlags | (1 << 5));
                }
            }

            Logger.Info(" Info Row Flag = 0x{0:X2}", OtpDataFlags);
        }
    }

    /// <summary>
    /// Pre-region check that refuses to continue when security register data is selected but the
    /// device's security register lock bit is already set.
    /// </summary>
    [Serializable]
    public class AlgoGd25QCheckSecurityRegisterProtection : IRun
    {
        private IAlgoFpgaV04 _apiV04;
        private AlgoGd25AlgorithmSettings _parms;

        public bool Optional { get { return false; } }

      

        public string Name { get { return "Check Security Register Protection"; } }

        public bool ModifiesDevice { get { return false; } }

        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }


        public AlgoGd25QCheckSecurityRegisterProtection(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parameter)
        {
            _apiV04 = apiV04;
            _parms = parameter;
            Enabled = false;
        }
        /// <summary>
        /// Reads Status Register 2 (opcode 0x35) into bufIn and tests bit 2 of that byte, which is
        /// S10, the lock bit in the footnote. For example, flags 0x04 with a read of 0x04 throws;
        /// flags 0 never throws whatever the bit holds.
        /// </summary>
        public void Run()
        {
            // The flags are reached through _parms.Ref; Init passes the driver itself to the
            // settings constructor.
            var securityolRegisterFlag = _parms.Ref.OtpDataFlags;
            var otpRdsr2Command = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 1, 1);
            _apiV04.ReadDataFifo(otpRdsr2Command, 0, 1, 1, out var bufIn);
           
            byte protectRegisterBit = 1<<2;
            if (securityolRegisterFlag != 0 && ((bufIn[0] & protectRegisterBit) != 0) )
            {
                throw new ViperException(ErrorCodes.Device_403_DeviceOTPRegionsAlreadyProtected,
                    $"One or more programming enabled Security Register is already protected - Programming enabled Security Register: 0x{securityolRegisterFlag:X2} - LB (Bit10):0x{bufIn[0]&protectRegisterBit:X2} ");
            }
        }

        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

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

    /// <summary>
    /// Erase operation for the main array and the four security registers; it throws on the first
    /// failed step, so later blocks and registers are left as they are.
    /// </summary>
    [Serializable]
    public class AlgoGd25QErase : IRun
    {
        private IAlgoFpgaV04 _apiV04;
        private AlgoGd25AlgorithmSettings _parms;

        public bool Optional { get { return false; } }

        bool _enabled = true;
        public bool Enabled { 
            get { return _enabled; }
            set { _enabled = value; }
        }

        public string Name { get { return "GigaDevice GD25Q Erase Operation"; } }

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }

        public AlgoGd25QErase(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parms)
        {
            _apiV04 = apiV04;
            _parms = parms;
        }

        /// <summary>
        /// Erases the main array first and then the security registers, checking the result after
        /// each command and stopping with an exception on the first failure.
        /// </summary>
        public void Run()
        {
            var sreEraseCommand = new SQspiCommandParameters("Block Erase Command - 64K", 0xD8, 1, 1, 1, 0x00000003u,
                    0x00000000, 0x00000000, 0x00000005, 0x00000006, 0xFFFFFFFE);
            // erase 64k blocks
            for (var block = (uint)0; block < (_parms.NumUserPages / 256); block+=8)
            {
                var address = block * 65536;
                _apiV04.EraseDevice(sreEraseCommand, 8, 65536, address,65536);


                // Each erase is followed by EndVerifyData with 20000 passed, and a failed response
                // stops the whole erase with the failing address in the message.
                var response = _apiV04.EndVerifyData(20000);

                if (response.Fail)
                {
                    throw new ViperException(ErrorCodes.Device_402_DeviceIsBusy,
                        $" {response.ResponseString} at address 0x{address:X} ");
                }
            }

            var sreEraseCommandSE = new SQspiCommandParameters("Erase Security Register", 0x44, 1, 1, 1,
                0x00000003u, 0x00000000, 0x00000000, 0x00000005, 0x00000006, 0xFFFFFFFE);

            var otpRdsr2Command = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 1, 1);
            // Status Register 2 is read once before the loop, so every register's test uses the
            // same snapshot.
            _apiV04.ReadDataFifo(otpRdsr2Command, 0, 1, 1, out var bufIn);
            byte protectRegisterBit = 1 << 2;
            
            //Erase security Registers 1-4
            for (uint index = 0; index < 4; index++)
            {
                if (((bufIn[0] & protectRegisterBit) == 0))
                {
                    uint address = (uint)(index * 256);
                    _apiV04.EraseDevice(sreEraseCommandSE, 1, 256, address, 256); //  process erase operation

                    var response = _apiV04.EndVerifyData(20000);

                    if (response.Fail)
                    {
                        throw new ViperException(ErrorCodes.Device_402_DeviceIsBusy,
                            $" {response.ResponseString} at address 0x{address:X} ");
                    }
                }
                // The shift runs even when an erase is skipped, so each index stays paired with
                // its own bit.
                protectRegisterBit <<= 1;
            }
        }
        protected static readonly DataIO.Logger.DAIOLogger Logger = DataIO.Logger.DAIOLogManager.GetCurrentClassLogger();
        public bool Validate(Collection<DriverValidationError> errors)
        {
            return false;
        }
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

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
