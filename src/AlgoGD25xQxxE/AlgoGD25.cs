using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

using DataIO.Viper.DriverInterface.Driver;
using Newtonsoft.Json;

using AlgoApi;
using AlgoDioBase;
using AlgoDioBase.StdOperations;
using DataIO.Logger;
using AlgoDioBase;
using AlgoFoundation;
using ViperExceptions;

namespace AlgoGD25.AlgoGD25xQxxE
{
    /// <summary>
    /// GD25 Algorithm
    /// </summary>
    public class AlgoGD25xQxxE : AlgoGd25
    {
        #region Public Members
        /// <summary>
        /// Access to security register 1
        /// </summary>
        public AlgoGd25SecurityRegister SecurityRegister1;

        /// <summary>
        /// Access to security register 2
        /// </summary>
        public AlgoGd25SecurityRegister SecurityRegister2;

        /// <summary>
        /// Access to security register 3
        /// </summary>
        public AlgoGd25SecurityRegister SecurityRegister3;

        /// <summary>
        /// Bit mask for status register for type A part 
        /// </summary>
        public byte[] Gd25StatusRegisterMask;

        /// <summary>
        /// If set to true will enabled the REGION_SELECT_SR1 function. If set to false then the algorithm will not set the REGION_SELECT_SR1 bit.
        /// </summary>
        public Boolean Srp1FunctionEnabled;

        /// <summary>
        /// To be used only for part with extended address bytes enabled.  
        /// This array defines the page offset for security register, where it would be the page number multiply by 16 to get the actual page offset.
        /// for example security register 0 address is 0, security register 1 is 16, security register 2 is 32 and security register 3 is 48.
        /// </summary>
        public Byte[] Gd25SecurityRegisterOffset;

        /// <summary>
        /// Number of Security registers and Otp pages.  Note that not every device has NumberOfPages same as Security register.
        /// </summary>
        public long NumberOfOtpPages;

        /// <summary>
        /// Number of Security Registers.  Note that not every device has NumberOfPages same as Security register.
        /// </summary>
        public int NumberOfSecurityRegisters;

        /// <summary>
        /// Security Register registers.
        /// </summary>
        public enum SecurityRegisterOffset : byte
        {
            /// <summary> Security Register</summary>
            [System.ComponentModel.Description("Addressing for security registers")]
            SR0 = 0x00,
            /// <summary>Security Register</summary>
            SR1 = 0x10,
            /// <summary>Security Register</summary>
            SR2 = 0x20,
            SR3 = 0x30,
        }
        #endregion // Public Members

        #region Constructor
        public AlgoGD25xQxxE()
        {
            Name = "GigaDevice support";
            Manufacturer = ManufacturerList.GigaDevice;
            Keywords = "Serial Flash Memory";
            DriverFeature = "Standard Support";
            AlgoTypeVersion = 0x01;
            Version = 0x01;                          // Driver version
            AlgoFlavor = 0x00;

            NumberOfOtpPages = 0x04;                   // Default Number of Otp pages are 4
            NumberOfSecurityRegisters = 0x02;          // Default number of security registers are 2

            DeviceId = 0x89E6;
            MemorySize = "8-Mbit";
            //These are the strings shown in the console to the user when selecting a device.
            DeviceMenuName = "GD25Q80EEIG";
            PartNamesString = "GD25Q80EEIG,GD25Q80EEJG,GD25Q80EEEG,GD25Q80EEFG";
            DevicePackage = "USON8";

            AdapterListString = "120122";

            ChipId = new byte[] { 0xC8, 0x40, 0x14 };

            // The second byte covers status bits 15-8. It gains bit 0 (SRP1) only when
            // Srp1FunctionEnabled is set below.
            Gd25StatusRegisterMask = new Byte[] { 0xFC, 0x5E };          // Setup to support Type A part, it does not access status register 2 
            // for 3 bytes;
            NumUserPages = 4096;
            IoVoltage = VoltageLevel.V3_30;
            // Set to False this indicate not supporting the setting on SR1 B7 for REGION_SELECT_SR1.
            Srp1FunctionEnabled = false;
            HasResetPin = false;

            // The following array defines the SR address byte beginning page address of the security register location times 16
            // for example for extended address value of 31 or 0x1F, Security register is defined as follow.
            //0 -> address 0x000    0x000
            //1 -> address 0x100
            //2 -> address 0x200
            //3 -> address 0x300
            //This parameter only applicable for address greater than 3 bytes, not used for 3 byte address.
            Gd25SecurityRegisterOffset = new Byte[] { 0x00, 0x10 };

            //GD25 algorithm only supports 8 mbit so far.
            PageSize = 0x100;

            FootNotes = "Register definition: ";
            // With the defaults set above (two registers, SRP1 off), only the else branch runs.
            if (NumberOfSecurityRegisters == 0x03)
            {
                FootNotes += @"
Status Register 1: S7 - S0
  Bit        Name                              Settings:    
   7         Status Register Protect 0         0: Disabled(Default), 1: Enabled
  6-2        Block Protection Bits[4:0]        See Protected Area table";
                if (Support4ByteAddressing)
                {
                    FootNotes += @"

Status Register 2: S15 - S8
  Bit        Name                              Settings:    
  14         Status Register Protect 1         0: Disabled(Default), 1: Enabled
13-11        Lock Bit[3:1]                     0: Unlocked(Default), 1: Locked (OTP)
   9         Quad Enable                       0: Disabled(Default), 1: Enabled";

                    FootNotes += @"

Status Register 3: S23 - S16
  Bit        Name                              Settings:	
  23         HOLD or RESET Function            0: Default 1: RESET Enabled if QE = 0
 22-21       DRV[1:0]                          See Driver Strength for Read Operations table, default '01'
  20         Power Up Address Mode Bit         0: 3-Byte address mode(Default), 1: 4-Byte address mode
 17-16       Dummy Configuration bits DC[1:0]  See dummy cycle tables ";
                }
                else
                {
                    FootNotes += @"

Status Register 2: S15 - S8
  Bit        Name                              Settings:    
  14         Complement Protect                0: Non-Reversed, 1: Reversed
13-11        Lock Bit[3:1]                     0: Unlocked(Default), 1: Locked (OTP)
   9         Quad Enable                       0: Disabled(Default), 1: Enabled";

                    FootNotes += @"

Status Register 3: S23 - S16
  Bit        Name                              Settings:	
  23         HOLD or RESET Function            0: Default 1: RESET Enabled if QE = 0
 22-21       DRV[1:0]                          See Driver Strength for Read Operations table, default '01'
  16         Dummy Configuration bit           See dummy cycle table ";
                }
                if (Srp1FunctionEnabled)
                {
                    // This widens the write mask so that SRP1 is written along with the other
                    // bits.
                    Gd25StatusRegisterMask[1] = (Byte)(Gd25StatusRegisterMask[1] | 0x01);
                    FootNotes += @"
   8         Status Register Protect 1         0: Disabled(Default), 1: Enabled";
                }
            }
            else
            {
                FootNotes += @"
Status Register 1: S7 - S0
  Bit        Name                              Settings:    
   7         Status Register Protect 0         0: Disabled(Default), 1: Enabled
  6-2        Block Protection Bits[4:0]        See Protected Area table";

                if (Support4ByteAddressing)
                {
                    FootNotes += @"

Status Register 2: S15 - S8
  Bit        Name                              Settings:    
  14         Complement Protect                0: Non-Reversed, 1: Reversed
13-12        Lock Bit[3:2]                     0: Unlocked(Default), 1: Locked (OTP)
   9         Quad Enable                       0: Disabled(Default), 1: Enabled";
                }
                else
                {
                    FootNotes += @"

Status Register 2: S15 - S8
  Bit        Name                              Settings:    
  14         Complement Protect                0: Non-Reversed, 1: Reversed
  12         Dummy Configuration Bit (DC)      See Dummy Configuration Table
11-10        Lock Bit[1:0]                     0: Unlocked(Default), 1: Locked (OTP)
   9         Quad Enable                       0: Disabled(Default), 1: Enabled";
                }
                if (Srp1FunctionEnabled)
                {
                    Gd25StatusRegisterMask[1] = (Byte)(Gd25StatusRegisterMask[1] | 0x01);
                    FootNotes += @"
   8         Status Register Protect 1         0: Disabled(Default), 1: Enabled";
                }
            }

            // Set up pin resource filter.
            if (HasResetPin == true)
            {
                PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX17", "EX18" };
            }
            else
            {
                PinResourceFilter = new string[] { "EX1&SKIP", "EX9", "EX10", "EX11", "EX12", "EX18" };
            }

            // This must come after DeviceId, Version, AlgoTypeVersion and AlgoFlavor are set,
            // because the ID is derived from them.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion,AlgoFlavor);
            ClockSpeed = ClockFrequency.MHz24_0;
            // Seconds to ( sec * ms/sec )
            InitTimeoutMs = (long)3000;
            BusyTimeoutMs = (long)500;

            AlgoVersioning = new AlgoVersioning("spi_V04");
        }
        #endregion // Constructor

        #region Public Members
        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public override void Init()
        {
            //   Create required instances
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            FpgaApiV04 = FpgaApi as AlgoFpgaApiv04;

            SQspiCommandParameters fastReadDualCommand = new SQspiCommandParameters("Fast Read Dual", 0x3B, 1, 1, 2, 3, 0, 8);
            SQspiCommandParameters fastReadQuadCommand = new SQspiCommandParameters("Fast Read Quad", 0x6B, 1, 1, 4, 3, 0, 8);
            SQspiCommandParameters pageProgrammingQuad = new SQspiCommandParameters("Page Programming Quad", 0x32, 1, 1, 4, 3, 0, 0, //0x32 vs 0x38 using the 0x38 ends up throwing error during a verify after a erase.
              5, 6, 0xFC, 0, 0xFF);

            // Support 4 byte address version.. add 1 more byte
            if (Support4ByteAddressing == true)
            {
                // The 4-byte variants use their own opcodes and a 4-byte address field, and are
                // otherwise the same as the 3-byte commands.
                fastReadDualCommand = new SQspiCommandParameters("Fast Read Dual", 0x3C, 1, 1, 2, 4, 0, 8);
                fastReadQuadCommand = new SQspiCommandParameters("Fast Read Quad", 0x6C, 1, 1, 4, 4, 0, 8);
                pageProgrammingQuad = new SQspiCommandParameters("Page Programming Quad", 0x34, 1, 1, 4, 4, 0, 0, //0x34 vs 0x3E using the 0x3E end up throwing error 
              5, 6, 0xFC, 0, 0xFF);
            }

            //Note: Parameters Object must be initialized in the Init() before it is used anywhere in the Initialization.
            AlgoGd25AlgorithmSettings tempparameters = new AlgoGd25AlgorithmSettings(this)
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
                Gd25StatusRegisterDefault = new Byte[] { 0x00, 0x00, 0x20 },
                Gd25StatusRegisterMask = Gd25StatusRegisterMask,
                Gd25SecurityRegisterOffset = Gd25SecurityRegisterOffset,

                Support4ByteAddressing = Support4ByteAddressing,
                
                NumberOfOtpPages = NumberOfOtpPages,

                NumberOfSecurityRegisters = NumberOfSecurityRegisters,
            };

            // Parameters must be set here because every region and operation built below takes it
            // in its constructor.
            Parameters = tempparameters;

            //Main Flash Memory Region
            var hints = new Dictionary<string, string>
            {
            };
            // The flash region is added first so that it gets region index 0, which
            // CheckForSecurityRegisterData relies on.
            FlashCrc32 = new FlashOperationCrc32("Flash", NumUserPages, hints, FpgaApiV04, Parameters, fastReadDualCommand, fastReadQuadCommand, pageProgrammingQuad);
            MemoryRegions.Add(FlashCrc32);

            //Security register commands
            SQspiCommandParameters securityRegisterRead = new SQspiCommandParameters("Read/Verify Security Register", 0x48, 1, 1, 1, 3, 0, 8);
            SQspiCommandParameters securityRegisterWrite = new SQspiCommandParameters("Write Security Register", 0x42, 1, 1, 1, 3, 0, 0, // Set by routine
              5, 6, 0xFC, 0, 0xFF);             //  WIP bit, WEL bit (01 after busy)
            //Secutiry Register Region
            var hintsSecure = new Dictionary<string, string>
            {
            };

            //Setup memory Region: Security Register
            SecurityRegister1 = new AlgoGd25SecurityRegister("Security Register " + Parameters.Gd25SecurityRegisterOffset[0] / 0x10, 
              NumberOfOtpPages, hintsSecure, FpgaApiV04, Parameters, securityRegisterRead, securityRegisterWrite, Parameters.Gd25SecurityRegisterOffset[0]);              
            MemoryRegions.Add(SecurityRegister1);

            SecurityRegister2 = new AlgoGd25SecurityRegister("Security Register " + Parameters.Gd25SecurityRegisterOffset[1] / 0x10,
              NumberOfOtpPages, hintsSecure, FpgaApiV04, Parameters, securityRegisterRead, securityRegisterWrite, Parameters.Gd25SecurityRegisterOffset[1]);
            MemoryRegions.Add(SecurityRegister2);

            // 3rd security register and otp's 
            if (NumberOfSecurityRegisters == 0x03)
            {
                SecurityRegister3 = new AlgoGd25SecurityRegister("Security Register " + Parameters.Gd25SecurityRegisterOffset[2] / 0x10,
                 NumberOfOtpPages, hintsSecure, FpgaApiV04, Parameters, securityRegisterRead, securityRegisterWrite, Parameters.Gd25SecurityRegisterOffset[2]);
                MemoryRegions.Add(SecurityRegister3);
            }
          
            //The ordering of the operations are very important.
            //The Operations need to happen in this order.
            //When doing a FT3 test service as well

            // Power up the device
            PowerUp = new PowerUpOperation(FpgaApiV04, Parameters);
            // Power down the device
            PowerDown = new PowerDownOperation(FpgaApiV04, Parameters);

            // Pre-Programmin Operation
            EraseOperation = new AlgoGD25xQxxEErase(FpgaApiV04, Parameters);
            PreRegionOperations.Add(new IdCheckOperation(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoGD25xQxxE_CheckSecurityRegisterProtection(FpgaApiV04, Parameters));
            PreRegionOperations.Add(new AlgoGd25B.AlgoGd25BReadUniqueId(FpgaApiV04, Parameters));


            // Post Programming Operation - 
            if (NumberOfSecurityRegisters == 0x03)
            {
              // OR-ing 0x02 into the second byte sets bit 9, Quad Enable, in the value written
              // back. The third byte is OR-ed with 0x20.
              PreRegionOperations.Add(new AlgoGd25ClearStatusRegister3BytesTypeA(FpgaApiV04, Parameters,
                Parameters.Gd25StatusRegisterDefault[0], (byte)(Parameters.Gd25StatusRegisterDefault[1] | 0x02), (byte)(Parameters.Gd25StatusRegisterDefault[2] | 0x20), 0xC7));
              PostRegionOperations.Add(new AlgoGd25StatusRegister3BytesTypeA(FpgaApiV04, Parameters));
            }
            else
            {
              // Quad Enable is forced on here too. The last argument differs between 4-byte and
              // 3-byte addressing.
              PreRegionOperations.Add(new AlgoGd25ClearStatusRegister2Bytes(FpgaApiV04, Parameters,
                Parameters.Gd25StatusRegisterDefault[0], (byte)(Parameters.Gd25StatusRegisterDefault[1] | 0x02),
                (byte)(Support4ByteAddressing == true ? 0xCF: 0xF3 )));
              PostRegionOperations.Add(new AlgoGd25StatusRegister2Bytes(FpgaApiV04, Parameters, null));
            }
        }

        /// <summary>
        /// Collects the device info for reporting. JSON was chosen as the format to match processes across Viper Platforms
        /// </summary>
        /// <returns>Json.Net formatted Device Information</returns>
        public override string CollectDeviceInfo()
        {
            // UniqueId is filled by ReadUniqueId, which is queued only for programming jobs. After
            // other jobs it holds whatever Parameters already had.
            var asciiFid = new DeviceSpecificDataSerialized<string>(FpgaApiV04.CreateStringFromBuffer(String.Empty, Parameters.UniqueId));

            var devInfo = new StdDeviceDataSerialized();

            return JsonConvert.SerializeObject(new DeviceSpecificDataSerialized<DeviceSpecificDataSerialized<string>, StdDeviceDataSerialized>(asciiFid, devInfo));
        }

    /// <summary>
    /// Create the flow operation for our driver operations.
    /// </summary>
    /// <param name="type">Type of execution being created - Programming or Verification only.</param>
    /// <param name="enabledRegions">Regions enabled for this flow. If null, all regions are enabled.</param>
    /// <returns>Operation queue which contains and orders the operation, regions, etc. to be executed.</returns>
    public override Queue<DriverOperation> ConstructOperationQueue(ExecutionFlowType type, Int32[] enabledRegions)
    {
      Queue<DriverOperation> returnQueue = new Queue<DriverOperation>(); 

      // Flow type description                            Tag         IF, SQE
      // ^DRV_OP_IMAGE_FLOW_BCE                          - Flash -    x    
      // ^DRV_OP_IMAGE_FLOW_VERIFY                       - Flash -         

      int flow = System.Convert.ToInt32( JobProcessEnum);
      int processJobFlow = System.Convert.ToInt32( base.JobBceProcessEnum);

      // Programming flow
      if (type == ExecutionFlowType.Programming)
      {
        // A JobProcessEnum value of 0 means programming. Any other value is treated as blank
        // check, which skips the unique ID read and the status register clear.
        Parameters.JobOperation = flow == 0 ? JobOperation.Programming : JobOperation.BlankCheck;
                                  
        // Pre-operations are fetched by TestOperationsPre index. The indexes must follow the order
        // in which Init adds them: ID check, protection check, unique ID read, then status clear.
        returnQueue.Enqueue(new DriverOperation(DriverOperationType.ClearStatus, (IOperation)PreRegionOperations[(int)TestOperationsPre.IdCheckOperationIndex], null));
        returnQueue.Enqueue(new DriverOperation(DriverOperationType.ClearStatus, (IOperation)PreRegionOperations[(int)TestOperationsPre.SecurityRegisterProtectCheckOperation], null));
        if (Parameters.JobOperation == JobOperation.Programming)
        {
          // Do not turn on for Blank check or Verify
          returnQueue.Enqueue(new DriverOperation(DriverOperationType.ClearStatus, (IOperation)PreRegionOperations[(int)TestOperationsPre.ReadUniqueId], null));
          returnQueue.Enqueue(new DriverOperation(DriverOperationType.ClearStatus, (IOperation)PreRegionOperations[(int)TestOperationsPre.ClearStatusRegisterOperationIndex], null));  
        }       
       
        // Secure runs only in the full BECV flow, and always ahead of erase.
        if ( processJobFlow == (int)AlgoDioBase.ProcessJobFlow.BECV )
          returnQueue.Enqueue(new DriverOperation(DriverOperationType.Secure, null, enabledRegions));

        if (processJobFlow == (int)AlgoDioBase.ProcessJobFlow.BECV ||
            processJobFlow == (int)AlgoDioBase.ProcessJobFlow.BEC  ||
            processJobFlow == (int)AlgoDioBase.ProcessJobFlow.BE)
        {
          returnQueue.Enqueue(new DriverOperation(DriverOperationType.Erase, (IOperation)EraseOperation, null));
        }

        if (processJobFlow == (int)AlgoDioBase.ProcessJobFlow.BECV ||
            processJobFlow == (int)AlgoDioBase.ProcessJobFlow.BEC  ||
            processJobFlow == (int)AlgoDioBase.ProcessJobFlow.EC)
        {
          returnQueue.Enqueue(new DriverOperation(DriverOperationType.BlankCheck, null, enabledRegions));
        }

        // A programming job with no enabled regions still runs the checks, erase and blank check,
        // but queues no program or verify step.
        if (enabledRegions != null && enabledRegions.Length > 0)
        {
          // Only values 0 and 1 queue a data step. Any other value leaves the regions neither
          // programmed nor verified.
          switch (flow)
          {
            case 0:
              returnQueue.Enqueue(new DriverOperation(DriverOperationType.Programming, null, enabledRegions));
              returnQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
              break;
            case 1:
              returnQueue.Enqueue(new DriverOperation(DriverOperationType.Verify, null, enabledRegions));
              break;
          }
        } 
      }

      // Ad-hoc verification flow
      if (type == ExecutionFlowType.Verification)
      {
        Parameters.JobOperation = JobOperation.Verification;

        if (enabledRegions != null && enabledRegions.Length > 0)
        {
          returnQueue.Enqueue(new DriverOperation(DriverOperationType.VerifyOnly, null, enabledRegions));
        }
        else
        {
          // A verify-only job has no other work to do, so running it with no region is rejected as
          // a bad parameter.
          throw new ViperException(ErrorCodes.Production_Bad_Parameter, "ConstructOperationQueue has been called without a region enabled.");
        }
      }
      // The status register post-operation ends every queue, in both programming and verification
      // flows.
      returnQueue.Enqueue(new DriverOperation(DriverOperationType.ClearStatus, (IOperation)PostRegionOperations[(int)TestOperationsPost.StatusRegisterOperationIndex], null));
      return returnQueue;
    }

    /// <summary>
    /// User checks errors outside of Algorithm file. Collection containing Error Messages from the Validate Methods.
    /// </summary>
    /// <param name="errors">List of errors found during the validation process.</param>
    /// <returns>Pass/Fail</returns>
      public override Boolean Validate(ref Collection<DriverValidationError> errors)
      {
        // The flags must be computed here, before the operations run, because the protection check
        // reads them from Parameters.Ref.
        this.CheckForSecurityRegisterData(MemoryRanges);
        return ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2); 
     }

    /// <summary>
    /// Create the proper flag to indicate which security/otp page will be access based on Memory range.
    /// </summary>
    /// <param name="currentRange">TestFlow validate object which has all the memory ranges defined by the user.</param>
      public void CheckForSecurityRegisterData(IList<MemoryRange> currentRange)
    {
      // The flags are rebuilt from scratch on every validation, so ranges removed since the last
      // call no longer mark their registers.
      OtpDataFlags = 0x00;
      
      //For 3R - Data should be regions 1,2,3 to indicate Single bit mode. Instead of enabled(0,1,2) regions.
      foreach (MemoryRange currentMemoryRange in currentRange)
      {
        if (Support4ByteAddressing == true)
        {
          // Region 0 is the main flash, added first in Init. Indexes 1 to 3 are the security
          // registers in the order they were added.
          if (currentMemoryRange.MemoryRegionIndex == 0x01)
          {
            // In 4-byte mode the flags match the lock bits 0x10, 0x20 and 0x40 that the protection
            // check and the erase test.
            OtpDataFlags |= (byte)(SecurityRegisterOffset.SR1);
          }
          if (currentMemoryRange.MemoryRegionIndex == 0x02)
          {
            OtpDataFlags |= (byte)(SecurityRegisterOffset.SR2);
          }
          if (currentMemoryRange.MemoryRegionIndex == 0x03)
          {
            OtpDataFlags |= 0x40;
          }
        }
        else
        {
          if (currentMemoryRange.MemoryRegionIndex == 0x01)
          {
            // In 3-byte mode 0x04 and 0x08 match lock bits 10 and 11 as they appear in the status
            // register 2 byte. 0x10 is used for the third region.
            OtpDataFlags |= 0x04;
          }
          if (currentMemoryRange.MemoryRegionIndex == 0x02)
          {
            OtpDataFlags |= 0x08;
          }
          if (currentMemoryRange.MemoryRegionIndex == 0x03)
          {
            OtpDataFlags |= 0x10;
          }
        }       
      }
      BaseAlgo.Logger.Info(" Info Row Flag = 0x{0:X2}", OtpDataFlags);
    }

    #endregion // Public Members
  }

  /// <summary>
  /// Erases the user array in 64 KB blocks, then erases every security register whose lock bit is
  /// clear.
  /// </summary>
  [Serializable]
  public class AlgoGD25xQxxEErase : IRun, IOperation
  {
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    private IAlgoFpgaV04 _apiV04;
    private AlgoGd25AlgorithmSettings _parms;

    private bool _enabled = true;

    #region Constructors
    /// <summary>
    /// Default instance
    /// </summary>
    /// <param name="apiV04">Used for accessing the FPGA API outside of the Operation need.</param>
    /// <param name="parms">Used for accessing the Operation Parameter outside of the Operation need.</param>
    public AlgoGD25xQxxEErase(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parms)
    {
      _apiV04 = apiV04;
      _parms = parms;
    }
    #endregion // Constructors

    #region IRun Members
    public Boolean Optional => false;

    /// <summary>
    /// Operation will be run
    /// </summary>
    public Boolean Enabled { get => _enabled; set => _enabled = value; }

    /// <summary>
    /// Name of this operation.
    /// </summary>
    public String Name => "GigaDevice Erase Operation";

    /// <summary>
    /// Check if Operation modifies Device or not. All erase operations (operations that program the device) must return true for this
    /// For example: EraseOperation,ProgramOperation,OTPOperation
    /// </summary>
    public Boolean ModifiesDevice => true;

    /// <summary>
    /// True to attach this operation to the master serial thread
    /// </summary>
    public bool RunSerial => false;

    /// <summary>
    /// Run the operation to erase all user pages of the device and read back and confirm it is blank.
    /// </summary>
    public void Run()
    {
      // Send command to erase all user address space              
      SQspiCommandParameters qspiCommand = new SQspiCommandParameters("Block Erase Command - 64K", 0xD8, 1, 1, 1, 3, 0, 0,
         5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
      if (_parms.Support4ByteAddressing)
      {
        qspiCommand = new SQspiCommandParameters("Block Erase Command - 64K", 0xDC, 1, 1, 1, 4, 0, 0,
         5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
      }

      UInt32 eachRun = 0x10000;
      UInt32 sectorLength = eachRun;
      // Each pass erases eight 64 KB blocks (0x80000 bytes). With 4096 pages, NumUserPages / 0x100
      // is 16 and address steps by 8, so passes start at 0x000000 and 0x080000 and together cover
      // 0x100000 bytes, the whole 8-Mbit array. A part size that is not a multiple of eight 64 KB
      // blocks would leave its tail unerased.
      for (UInt32 address = 0; address < _parms.NumUserPages / 0x100; address += 0x08)
      {
        // address counts 64 KB blocks, not bytes: block 8 times 0x10000 gives byte address
        // 0x80000.
        UInt32 addressLoop = address * (UInt32)eachRun;
        _apiV04.EraseDevice(qspiCommand, 8, eachRun, addressLoop, sectorLength);
        // Each batch waits up to 20000 ms before the next one is issued. A failure stops the erase
        // at once and reports the starting address of the failed batch.
        spiApiResponse response = _apiV04.EndVerifyData(20000);
        if (response.Fail)
        {
          throw new ViperException(ErrorCodes.FunctionTestFailure, $" {response.ResponseString} at address 0x{addressLoop:X} ");
        }
      }


      // Erase Security Register if enable or not locked.
      SQspiCommandParameters eraseSecurityRegisterCmd = new SQspiCommandParameters("Erase Security Register", 0x44, 1, 1, 1, 3, 0, 0,
         5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);

      SQspiCommandParameters readStatus2Cmd = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 1, 1, 0, 0, 0);
      // Status register 2 is read once, before any security register is erased. Every lock
      // decision in the loop below uses this single snapshot.
      _apiV04.ReadDataFifo(readStatus2Cmd, 0, 1, 1, out Byte[] dataOut);
      // The byte read holds status bits 15-8, so lock bits 10 and 11 appear as 0x04 and 0x08 with
      // 3-byte addressing, and bits 12 and 13 appear as 0x10 and 0x20 with 4-byte addressing.
      Byte checkLockBit = (Byte)(_parms.Support4ByteAddressing ? 0x10 : 0x04);

      // The mask shifts left once per register, so register n is tested against its own lock bit.
      // A locked register is skipped rather than failing the erase.
      for (UInt32 securityRegEraseLoop = 0x00; securityRegEraseLoop < _parms.NumberOfSecurityRegisters; securityRegEraseLoop++)
      {
        // if erase and clear condition for normal mode and extended address mode is different.   
        if ((dataOut[0] & checkLockBit) == 0x00)
        {
          // The offset table holds page numbers times 16, so 0x10 * 0x100 gives byte address
          // 0x1000. Each register is erased as one 0x400-byte unit.
          UInt32 addressOffset = _parms.Gd25SecurityRegisterOffset[securityRegEraseLoop] * 0x100u;
          _apiV04.EraseDevice(eraseSecurityRegisterCmd, 1, 0x400, addressOffset, 0x400);
          spiApiResponse response = _apiV04.EndVerifyData(20000);
          if (response.Fail)
          {
            throw new ViperException(ErrorCodes.FunctionTestFailure, $" {response.ResponseString} at address 0x{addressOffset:X} ");
          }
        }
        checkLockBit = (Byte)(checkLockBit << 1);
      }    
    }

    /// <summary>
    /// Override to add special Validations. This function is only called once per instance creation.
    /// </summary>
    /// <param name="errors">List of errors found during the validation process.</param>
    /// <returns>Pass/Fail</returns>
    public Boolean Validate(Collection<DriverValidationError> errors)
    {
      return false;
    }

    /// <summary>
    /// Operating intended to test the communication to the device
    /// </summary>
    public virtual Boolean Test(Collection<DriverValidationError> errors)
    {
      return false;
    }

    /// <summary>
    /// API to allow instance specific convenience methods call Algo data retrieval method.
    /// </summary>
    /// <param name="dat"></param>
    /// <returns></returns>
    public byte[] GetData(byte[] dat)
    {
      return null;
    }

    /// <summary>
    /// API to allow instance specific convenience methods call Algo data submission method.
    /// </summary>
    /// <param name="dat"></param>
    /// <returns></returns>
    public byte[] PutData(byte[] dat)
    {
      return null;
    }

    /// <summary>
    /// API to allow access to driver with a statement, the statement is not serialized.
    /// </summary>
    /// <returns>a response to a statement such as getsitenumber</returns>
    public string Get(string msg)
    {
      return null;
    }

    /// <summary>
    /// API to allow access to driver with just a command, the command is not serialized.
    /// </summary>
    /// <param name="cmd"></param>
    /// <returns>a response to a statement if any</returns>
    public string Put(string cmd)
    {
      return null;
    }
    #endregion // IRun Members
  }

  /// <summary>
  /// Refuses a job when any security register it targets already has its one-time lock bit set.
  /// </summary>
  [Serializable]
  /// <summary>
  /// This is for 3 Security register devices with 3 or 4 byte addressing.  This operation checks to make
  /// sure we do not locked, lock bit 1 or 2,  all the bits are zeros.
  /// </summary>
  public class AlgoGD25xQxxE_CheckSecurityRegisterProtection : IRun, IOperation
  {
    #region Fields
    protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

    private IAlgoFpgaV04 _apiV04;
    private AlgoGd25AlgorithmSettings _parms;
    #endregion Fields

    #region Constructors
    /// <summary>
    /// Default instance
    /// </summary>
    /// <param name="apiV04">Used for accessing the FPGA API outside of the Operation need.</param>
    /// <param name="parameter">Used for accessing the Operation Parameter outside of the Operation need.</param>
    public AlgoGD25xQxxE_CheckSecurityRegisterProtection(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parameter)
    {
      _apiV04 = apiV04;
      _parms = parameter;
      // The operation starts disabled, but ConstructOperationQueue enqueues it directly by index.
      this.Enabled = false;
    }
    #endregion // Constructors

    #region IRun Members
    public Boolean Optional => false;

    /// <summary>
    /// Name of this operation.
    /// </summary>
    public String Name => "Check Security Register Protection";

    /// <summary>
    /// Check if Operation modifies Device or not. All erase operations (operations that program the device) must return true for this
    /// For example: EraseOperation,ProgramOperation,OTPOperation
    /// </summary>
    public Boolean ModifiesDevice => false;

    /// <summary>
    /// True to attach this operation to the master serial thread
    /// </summary>
    public bool RunSerial => false;

    /// <summary>
    /// Operation will be run
    /// </summary>
    public bool Enabled { get ; set ; }

    /// <summary>
    /// Run Operation 
    /// </summary>
    public void Run()
    {
      // These flags come from CheckForSecurityRegisterData during Validate. They use the same bit
      // positions as the lock bits below, so one mask tests both whether a register is targeted
      // and whether it is locked.
      Byte securityRegisterAccess = _parms.Ref.OtpDataFlags;

      SQspiCommandParameters readStatus2Cmd = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 1, 1, 0, 0, 0);
      _apiV04.ReadDataFifo(readStatus2Cmd, 0, 1, 1, out Byte[] dataOut);
      Byte checkLockBit = 0x04;
      if (_parms.Support4ByteAddressing)
      {
        checkLockBit = 0x10;
      }

      // Only registers the job actually writes are checked. A locked register that no range
      // targets passes without error.
      for (UInt32 securityRegEraseLoop = 0x00; securityRegEraseLoop < _parms.NumberOfSecurityRegisters; securityRegEraseLoop++)
      {
        // Check if the Security Register access bit is set or not
        if ((securityRegisterAccess & checkLockBit) != 0x00)
        {
          // Check is lock is already set.   For 3R it is 3, otherwise 2.
          if (((dataOut[0] & checkLockBit) != 0x00) && _parms.NumberOfSecurityRegisters == 0x03)
          {
            throw new ViperException(ErrorCodes.ProductionProcessInvalidInput,
              $"One or more programming enabled Security Register is already protected - " +
              $"Programming enabled Security Register: 0x{securityRegisterAccess:X2} - " +
              $"LB 3-1 (Bit13-11):0x{dataOut[0]:X2} ");
          }

          // The job is refused before any erase or program step runs, because this operation is
          // queued ahead of erase in the programming flow.
          if ((dataOut[0] & checkLockBit) != 0x00)
          {
            throw new ViperException(ErrorCodes.ProductionProcessInvalidInput,
              $"One or more programming enabled Security Register is already protected - " +
              $"Programming enabled Security Register: 0x{securityRegisterAccess:X2} - LB " +
              (_parms.Support4ByteAddressing ? "3-2 (Bit13-12)" : "1-0 (Bit11-10)") +
              $":0x{dataOut[0]:X2} ");
          }
        }

        // The mask advances even when a register is not targeted, so that it stays aligned with
        // the register index.
        checkLockBit = (Byte)(checkLockBit << 1);
      }
    }

    /// <summary>
    /// Override to add special Validations. This function is only called once per instance creation.
    /// </summary>
    /// <param name="errors">List of errors found during the validation process.</param>
    /// <returns>Pass/Fail</returns>
    public Boolean Validate(Collection<DriverValidationError> errors)
    {
      return false;
    }

    /// <summary>
    /// Operating intended to test the communication to the device
    /// </summary>
    public virtual Boolean Test(Collection<DriverValidationError> errors)
    {
      return false;
    }

    /// <summary>
    /// API to allow instance specific convenience methods call Algo data retrieval method.
    /// </summary>
    /// <param name="dat"></param>
    /// <returns></returns>
    public byte[] GetData(byte[] dat)
    {
      return null;
    }

    /// <summary>
    /// API to allow instance specific convenience methods call Algo data submission method.
    /// </summary>
    /// <param name="dat"></param>
    /// <returns></returns>
    public byte[] PutData(byte[] dat)
    {
      return null;
    }

    /// <summary>
    /// API to allow access to driver with a statement, the statement is not serialized.
    /// </summary>
    /// <returns>a response to a statement such as getsitenumber</returns>
    public string Get(string msg)
    {
      return null;
    }

    /// <summary>
    /// API to allow access to driver with just a command, the command is not serialized.
    /// </summary>
    /// <param name="cmd"></param>
    /// <returns>a response to a statement if any</returns>
    public string Put(string cmd)
    {
      return null;
    }
    #endregion // IRun Members
  }
}
