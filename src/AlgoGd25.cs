/*
 * Describes one serial flash part and builds the operations that program it. The constructor sets
 * the part's identity, geometry, clock, I/O voltage, timeouts and pin filters. Init copies those
 * values into a shared settings object (Parameters) and builds the flash region, power, erase,
 * pre-region and post-region operations, all sharing that object and the FPGA API.
 * ConstructOperationQueue then picks those operations by list position to form a job's queue, so
 * Init must run before it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using AlgoDioBase;
using AlgoDioBase.StdOperations;

using AlgoFoundation;

using AlgoApi;
using AlgoGD25;

using DataIO.Viper.DriverInterface.Driver;

using Newtonsoft.Json;

using ViperExceptions;

namespace AlgoGD25
{
    public class AlgoGd25 : BaseAlgo, IDriverOperationQueue
    {
        public AlgoGd25() : base()
        {
            Name                = "GigaDevice Gd25xx support";
            DriverFeature       = "Standard Support";
            Keywords            = "Serial Flash Memory"; // Keywords to find the Algo in the Algo Server Search.
            Manufacturer        = ManufacturerList.GigaDevice;                                           //<<---------------UPDATE
            AlgoTypeVersion     = 1;
            Version             = 2;
            AlgoFlavor          = 0;
            //DeviceId   => Determine by Manufacturer Id + Device Id from Datasheet
            DeviceId            = 0x003086;                             //<<---------------UPDATE
            
            MemorySize          = "8-Mbit";                               //<<---------------UPDATE // i.e. 256-Mbit ; 128-Mbit, 512-Mbit, 1-Gbit -This variable maps to DeviceType Info
            DeviceMenuName      = "GD25WD80CTIG";
            PartNamesString     = "GD25WD80CTIG,GD25WD80CTJG,GD25WD80CTEG,GD25WD80CTFG";   //<<---------------UPDATE
            DevicePackage       = "SO8";
            AdapterListString   = "130102";  //<<---------- Update this! Similar algos can be viewed on the Algo Server (AdapterList Query)

            ChipId = new byte[] { 0xC8, 0x64, 0x14 };   //<<---------------UPDATE


            // NumUserPages times PageSize gives the array size: 4096 × 256 = 1,048,576 bytes,
            // which is the 8 Mbit stated in MemorySize; change the three together.
            NumUserPages = 4096;   //<<---------------UPDATE  //number of pages used for read and programming
            PageSize     = 256;    //<<---------------UPDATE

            // DriverId is derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so it
            // must be computed after all four are set, and editing any of them changes the id.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            

            ClockSpeed = ClockFrequency._60Mhz;
            IoVoltage = VoltageLevel._3p3V;

            InitTimeoutMs = 3000;
            BusyTimeoutMs = 500;

            //Register Definition
            FootNotes = "Register definition: ";
            FootNotes += "\r\nStatus Register 1: S7 - S0\r\n  Bit        Name                              Settings:    \r\n   7         Status Register Protect          " +
                        " 0: Disabled(Default), 1: Enabled\r\n  4-2        Block Protection Bits[2:0]        See Protected Area table";

            PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11&SKIP", "EX12&SKIP", "EX18" };
            AlgoVersioning = new AlgoVersioning("spi_V04");
        }
        public AlgoGd25AlgorithmSettings Parameters { get; set; }

        // One bit per security register that the job's data targets, set by Validate; the lock
        // checks read it through Parameters.Ref.
        public byte OtpDataFlags { get; set; }

        public bool HasResetPin { get; set; }

        public bool Support4ByteAddressing { get; set; }

        public override void Init()
        {
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);
            // The `as` cast yields null when FpgaApi is not an AlgoFpgaApiv04, and every operation
            // built below receives this value.
            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            //Setup Algo Settings
            SQspiCommandParameters fastReadDual = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2,                // 0x3B
                3, 0, // Address Bit, Array Address Mode
                0x08);                          // 8 Dummies Bits

            SQspiCommandParameters programCmd = new SQspiCommandParameters("Page Program", 0x02, 1, 1, 1,
                3, 0, // Address Bit, Array Address Mode
                0,
                0x05, 0x06, 0xFC, 0, 0xFF);     // 0xFC is for Inverted LSB!

            // Passing this lets operations read algo-level state such as OtpDataFlags through
            // Parameters.Ref. The scalar values below are copied once here, so changing the algo's
            // properties after Init does not reach the operations.
            Parameters = new AlgoGd25AlgorithmSettings(this)
            {
                //Pin related
                DutId          = DutId,
                PageSize       = PageSize,
                OtpPageSize    = PageSize,
                NumUserPages   = NumUserPages,
                ClockSpeed     = ClockSpeed,
                DataWidth      = DataWidth,
                DataMode       = DataMode,
                IoVoltage      = IoVoltage,
                InitTimeoutMs  = InitTimeoutMs,
                BusyTimeoutMs  = BusyTimeoutMs,
                EraseTimeoutMs = EraseTimeoutMs,

                ChipId = ChipId,
                BlankState = BlankState,
                StatusRegisterMask = 0b1001_1100,
            };

            // Setup the existing Regions
            IDictionary<string, string> spiCommands = new Dictionary<string, string>();

            //FlashMemory
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, spiCommands, FpgaApiV04, Parameters, fastReadDual, programCmd);
            // Flash is the only memory region that Init adds.
            MemoryRegions.Add(FlashCrc32);

            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // The order of these three additions is relied on: ConstructOperationQueue uses index
            // 0 for the ID check, 1 for the unique ID read and 2 for the status register clear.
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters)); 
            PreRegionOperations.Add(new AlgoGd25B.AlgoGd25BReadUniqueId(FpgaApiV04, Parameters));              // Read Unique ID can be used on V04
            PreRegionOperations.Add(new ClearStatusRegister(FpgaApiV04, Parameters, 0));       
            // Index 0 of this list is appended to the end of every queue that
            // ConstructOperationQueue builds.
            PostRegionOperations.Add(new AlgoGd25LBxxx.AlgoGd25LBxxxStatusRegister(FpgaApiV04, Parameters, 0));
            EraseOperation = new AlgoGD25xQxxE.AlgoGD25xQxxEErase(FpgaApiV04, Parameters);
        }
        //This method serializes a bunch of device information. It also collects information from any custom Register, etc.
        public override string CollectDeviceInfo()
        {
            // The result has the shape
            // {"InfoVersion":1,"Registers":{"UniqueId":...},"Configuration":{}}, and UniqueId is
            // whatever Parameters holds when this is called.
            var jObjectResult = JsonConvert.SerializeObject(new
            {
                InfoVersion = 1,
                Registers = new
                {
                    UniqueId = FpgaApiV04.CreateStringFromBuffer("", Parameters.UniqueId),
                },
                Configuration = new { }
            });
            return jObjectResult;
        }


        /// <summary>
        /// Builds a fresh queue on each call and sets Parameters.JobOperation as a side effect, so
        /// the operations that run later see the job type chosen here.
        /// </summary>
        public virtual Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, int[] enabledRegions)
        {
            Queue<DriverOperation> operationQueue = new Queue<DriverOperation>();
            var jobProc = Convert.ToInt32(JobProcessEnum);
            
            if (ExecutionFlowType.PopulateOperationQueueBybceStatus == type)
            {
                // A job process of 0 selects a flash blank check; any other value selects OTP
                // blank check and data preparation, and the status register clear below is then
                // left out.
                Parameters.JobOperation = (jobProc == 0) ? JobOperation.BlankCheckFlash : JobOperation.OtpBlankCheckAndDataPrepare;

                operationQueue.Enqueue(new DriverOperation(DriverOperationType.ExecuteRun, PreRegionOperations[0]));    //ID Check
                operationQueue.Enqueue(new DriverOperation(DriverOperationType.ExecuteRun, PreRegionOperations[1]));    //Read UniqueId
                if (Parameters.JobOperation == JobOperation.BlankCheckFlash)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.ExecuteRun, PreRegionOperations[2])); //Clear Status Register
                }

                // The BCE option selects the steps in this order: 4 gives blank check, erase and
                // program; 3 gives erase and program; 1 gives erase only; 2 gives program only;
                // any other value adds none of them. For example, option 3 queues Erase and then
                // FlashProgramVerify.
                var bOption = Convert.ToInt32(JobBceProcessEnum);

                if (bOption == 4) //BCE
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.FlashBlankCheck, null, enabledRegions));    // writes to memory region status
                }
                if (bOption == 4 || bOption == 3 || bOption == 1) //BCE, Erase, Blank
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, EraseOperation));                    // Erase
                }
                if (bOption == 4 || bOption == 3 || bOption == 2) //BCE, Erase, Program
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.FlashProgramVerify, null, enabledRegions)); // Program&Verify (programs full rows)
                }

                // With no enabled regions, this branch adds no verify or CRC step and does not
                // fail, unlike the CRC branch below.
                if (enabledRegions != null && enabledRegions.Length != 0)
                {
                    switch (jobProc)
                    {
                        // Job process 0 reads back and verifies before recording CRC state, 1 only
                        // records CRC state, and any other value adds nothing here.
                        case 0: //BCE - read back verify
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.FlashReadVerifyCrc32, null, enabledRegions));                 //Read Back Verify
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.FlashCrcState, null, enabledRegions));                   //Genereate CRC
                            break;

                        case 1: //Program
                            operationQueue.Enqueue(new DriverOperation(DriverOperationType.FlashCrcState, null, enabledRegions));                   //Genereate CRC
                            break;

                        default:
                            break;
                    }
                }
            }
            else if (ExecutionFlowType.PopulateOperationQueueBycrcStatus == type)
            {
                // The CRC flow only reads and checks CRC state. It needs at least one enabled
                // region, and with none it throws.
                Parameters.JobOperation = JobOperation.FlashRead;

                if (enabledRegions != null && enabledRegions.Length != 0)
                {
                    operationQueue.Enqueue(new DriverOperation(DriverOperationType.FlashCrcCheckState , null, enabledRegions));
                }
                else
                    throw new ViperException(ErrorCodes.BadArgument, "ConstructOperationQueue has been called without a region enabled.");
            }

            // This is added for every flow type. A type matching neither branch therefore gets a
            // queue holding only this status register operation.
            operationQueue.Enqueue(new DriverOperation(DriverOperationType.ExecuteRun, PostRegionOperations[0])); //Status Register - Post operation!
            return operationQueue;
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Returns false as soon as ValidateOperations reports a problem, with the details left
            // in errors; otherwise the algo adds no checks of its own.
            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations,
                    PostRegionOperationsSet2) == false) return false;
            
            return true;
        }

    }
}
