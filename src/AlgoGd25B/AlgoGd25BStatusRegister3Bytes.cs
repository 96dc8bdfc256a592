/*
 * Writes, checks or reads the three status register bytes of a serial flash device through the
 * FPGA command API, picking the action from the job operation in the shared settings. The
 * constructor fills the three configurable bytes from the settings defaults. Validate checks them
 * against the per-register masks and, for register 2, the bits that must be one. Run writes each
 * register with its own command and then verifies all three, or only verifies, or only reads.
 * Verify and read both store results in the settings' StatusRegisterAfterProgramming array, and
 * any failed write or mismatched readback throws a ViperException.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

using ViperExceptions;
using AlgoApi;
using AlgoFoundation;

namespace AlgoGD25.AlgoGd25B
{
    /// <summary>
    /// This class provides the ability to configure the device registers and all appropriate bits.
    /// </summary>
    [Serializable]
    public class AlgoGd25BStatusRegister3Bytes : IRun, IOperation
    {
        #region Private Members
        /// <summary>
        /// Channel for every SPI command sent here; set once by the constructor.
        /// </summary>
        private IAlgoFpgaV04 _apiV04;
        /// <summary>
        /// Shared settings that supply the defaults, masks, job operation and DUT id, and receive
        /// the three register values seen on the device.
        /// </summary>
        private AlgoGd25AlgorithmSettings _parms;
        #endregion

        #region Logger Members
        /// <summary>
        /// A single logger shared by all instances of this class.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        #endregion

        #region User Interface Copnfiguration Members
        /// <summary>
        /// Fixed step metadata: the step is optional, changes the device and is not flagged to run
        /// serially.
        /// </summary>
        public bool Optional
        { get { return true; } }

        public string Name
        { get { return "Device Register Setup"; } }

        public bool ModifiesDevice
        { get { return true; } }

        public bool RunSerial
        { get { return false; } }


        /// <summary>
        /// Set to true by the constructor.
        /// </summary>
        public bool Enabled
        {
            get;
            set;
        }

        /// <summary>
        /// Expected value for register 1. Validate keeps it inside Gd25StatusRegisterMask[0], and a
        /// Read job overwrites it with the raw device byte.
        /// </summary>
        [Configurable("Status Register 1 (Bit: 7-0)", ConfigurationAccess.ReadWritePersistent, "See Notes for more info... ", ConfigurationPresentation.Hidden)]
        public byte StatusReg1
        {
            get;
            set;
        }

        /// <summary>
        /// Expected value for register 2, checked against Gd25StatusRegisterMask[1] and the
        /// required-one bits in _setBits[1].
        /// </summary>
        [Configurable("Status Register 2 (Bit: 15-8)", ConfigurationAccess.ReadWritePersistent, "See Notes for more info... ", ConfigurationPresentation.Hidden)]
        public byte StatusReg2
        {
            get;
            set;
        }

        /// <summary>
        /// Expected value for register 3, checked only against Gd25StatusRegisterMask[2].
        /// </summary>
        [Configurable("Status Register 3 (Bit: 23-16)", ConfigurationAccess.ReadWritePersistent, "See Notes for more info... ", ConfigurationPresentation.Hidden)]
        public byte StatusReg3
        {
            get;
            set;
        }

        /// <summary>
        /// Bits in the status register this test algoirthm wimm set as 1
        /// </summary>
        private byte[] _setBits { get; set; }

        #endregion
        /// <summary>
        /// Constructor for the 1st stage of GD25 algoirthm.
        /// </summary>
        /// <param name="apiV04"></param>
        /// <param name="parameter"></param>
        public AlgoGd25BStatusRegister3Bytes(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parameter, byte[] setBits = null)
        {
            _apiV04 = apiV04;
            _parms = parameter;
            
            Enabled = true;
            // The settings defaults need at least three bytes, one per register in index order.
            StatusReg1 = _parms.Gd25StatusRegisterDefault[0];
            StatusReg2 = _parms.Gd25StatusRegisterDefault[1];
            StatusReg3 = _parms.Gd25StatusRegisterDefault[2];

            // With no caller array, a three-byte zero array is used, so the required-one check in
            // Validate always passes: StatusReg2 & 0 is 0 for any value.
            if (null == setBits)
            {
                _setBits = new byte[3];
            }
            else
            {
                // The caller's array is kept by reference; only index 1 is read, so it needs at
                // least two elements.
                _setBits = setBits;
            }
        }

        /// <summary>
        /// Run function to perform program, verify, or read register opertion 
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.Program:
                    {
                        Logger.Info("   DUT{0} - Programming and Verify - Device Register", _parms.DutId);

                        var commandProperties = new SQspiCommandParameters("Write Status Register 1", 0x01, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                        // Each register is written by its own WriteRegister call with one byte,
                        // rather than as one multi-byte payload.
                        spiApiResponse response = _apiV04.WriteRegister(commandProperties, StatusReg1, 1);
                        // A failed write throws at once, so later registers are not written and no
                        // readback happens.
                        if (response.Fail)
                        {
                            var errMsg = String.Format(" Failed to write Status Register 1- Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString);
                            throw new ViperException(ErrorCodes.FlashOperationFailure, errMsg);
                        }

                        // Register 2 uses opcode 0x31 and is sent only after register 1 was
                        // written without failure.
                        commandProperties = new SQspiCommandParameters("Write Status Register 2", 0x31, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                        response = _apiV04.WriteRegister(commandProperties, StatusReg2, 1);
                        if (response.Fail)
                        {
                            var errMsg = String.Format(" Failed to write Status Register 2- Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString);
                            throw new ViperException(ErrorCodes.FlashOperationFailure, errMsg);
                        }

                        // Register 3 uses opcode 0x11 and is the last write before the readback.
                        commandProperties = new SQspiCommandParameters("Write Status Register 3", 0x11, 1, 1, 1, 0, 0, 0, 5, 6, 0xFFFFFFFE, 0, 0xFFFFFFFF);
                        response = _apiV04.WriteRegister(commandProperties, StatusReg3, 1);
                        if (response.Fail)
                        {
                            var errMsg = String.Format(" Failed to write Status Register 3- Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString);
                            throw new ViperException(ErrorCodes.FlashOperationFailure, errMsg);
                        }
                        // Every Program ends with a readback of all three registers, so a write
                        // the device reported as passed but did not apply raises
                        // GetFlashStatusRegisterFail.
                        VerifyStatusRegister();

                        break;
                    } // End case Program

                case JobOperation.Verify:
                    {
                        // Verify sends no writes; it compares the configured bytes with the device
                        // as it stands.
                        Logger.Info("   DUT{0} - Verify Only - Device Register ", _parms.DutId);
                        VerifyStatusRegister();
                        break;
                    } // End case Verify

                case JobOperation.Read:     // Read Only
                    {
                        //
                        // Read Status Register
                        //
                        byte[] buffer;
                        // Reads use opcodes 0x05, 0x35 and 0x15 for registers 1, 2 and 3, the same
                        // ones VerifyStatusRegister uses.
                        var commandProperties = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 1, 1, 0, 0, 0);
                        _apiV04.ReadDataFifo(commandProperties, 0, 1, 1, out buffer);

                        Logger.Info(_apiV04.CreateStringFromBuffer("Read - Status Register1: 0x", buffer));
                        // Replaces the configured value with the device's byte, so later use of
                        // this instance works with the read-back value.
                        StatusReg1 = buffer[0];

                        commandProperties = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 1, 1, 0, 0, 0);
                        _apiV04.ReadDataFifo(commandProperties, 0, 1, 1, out buffer);

                        Logger.Info(_apiV04.CreateStringFromBuffer("Read - Status Register2: 0x", buffer));
                        StatusReg2 = buffer[0];

                        commandProperties = new SQspiCommandParameters("Read Status Register 3", 0x15, 1, 1, 1, 0, 0, 0);
                        _apiV04.ReadDataFifo(commandProperties, 0, 1, 1, out buffer);

                        Logger.Info(_apiV04.CreateStringFromBuffer("Read - Status Register3: 0x", buffer));
                        StatusReg3 = buffer[0];

                        // Raw, unmasked bytes are stored here, while VerifyStatusRegister stores
                        // masked ones; the array needs at least three elements.
                        _parms.StatusRegisterAfterProgramming[0] = StatusReg1;
                        _parms.StatusRegisterAfterProgramming[1] = StatusReg2;
                        _parms.StatusRegisterAfterProgramming[2] = StatusReg3;
                        break;
                    } // End case Read

                default:
                    {
                        // Place holder for other modes
                        break;
                    } // End case default
            } // End switch


        }

        /// <summary>
        /// Verify Status Register 1, Status Register 2 and Status Register 3
        /// </summary>
        private void VerifyStatusRegister()
        {
            //
            // Verfiy Status Register 1
            //
            var commandProperties = new SQspiCommandParameters("Read Status Register 1", 0x05, 1, 1, 1, 0, 0, 0);

            byte[] buffer;
            _apiV04.ReadDataFifo(commandProperties, 0, 1, 1, out buffer);
            // Only bits set in the mask are compared. For example, mask 0x7C with device byte 0x1E
            // gives 0x1C, which matches an expected 0x1C even though bit 1 is set on the device.
            var actual = (byte)(buffer[0] & _parms.Gd25StatusRegisterMask[0]);

            // A mismatch throws before the next register is read, so the result slots for this and
            // later registers stay unchanged by this call.
            if (StatusReg1 != actual)
            {
                var errMsg = string.Format("Status Register1 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg1, actual);
                throw new ViperException(ErrorCodes.GetFlashStatusRegisterFail, errMsg);
            }
            // Stored only after a match, so the slot ends up holding the configured value.
            _parms.StatusRegisterAfterProgramming[0] = actual;


            //
            // Verfiy Status Register 2
            //
            commandProperties = new SQspiCommandParameters("Read Status Register 2", 0x35, 1, 1, 1, 0, 0, 0);
            _apiV04.ReadDataFifo(commandProperties, 0, 1, 1, out buffer);
            actual = (byte)(buffer[0] & _parms.Gd25StatusRegisterMask[1]);

            if (StatusReg2 != actual)
            {
                var errMsg = string.Format("Status Register2 - Bit:[15-8] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg2, actual);
                throw new ViperException(ErrorCodes.GetFlashStatusRegisterFail, errMsg);
            }
            _parms.StatusRegisterAfterProgramming[1] = actual;


            //
            // Verfiy Status Register 3
            //
            commandProperties = new SQspiCommandParameters("Read Status Register 3", 0x15, 1, 1, 1, 0, 0, 0);
            _apiV04.ReadDataFifo(commandProperties, 0, 1, 1, out buffer);
            // Same masked comparison for register 3, using mask index 2.
            actual = (byte)(buffer[0] & _parms.Gd25StatusRegisterMask[2]);

            if (StatusReg3 != actual)
            {
                var errMsg = string.Format("Status Register3 - Bit:[23-16] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg3, actual);
                throw new ViperException(ErrorCodes.GetFlashStatusRegisterFail, errMsg);
            }
            // Reached only when all three registers matched, so all three slots now hold the
            // configured values.
            _parms.StatusRegisterAfterProgramming[2] = actual;
        }

        /// <summary>
        /// This function must validate all parameters for this test.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns true when at least one error was added and false when every check passes.
            // Each failed check adds its own entry instead of stopping at the first one.
            bool ret = false;

            //
            // Validate Status Register 1
            //

            // Make sure userr's register values fall with the bit Mask
            if ((StatusReg1 | _parms.Gd25StatusRegisterMask[0]) != _parms.Gd25StatusRegisterMask[0])
            {
                // Error - Status Reigster has a value that cannot be setable
                errors.Add(new DriverValidationError((int)ErrorCodes.SysOff, String.Format("Invalid value in Status Register 1 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg1, _parms.Gd25StatusRegisterMask[0])));
                // Reached when the value has a bit outside the mask: with mask 0x7C, value 0x83
                // gives 0x83 | 0x7C = 0xFF, which is not 0x7C, while value 0x1C gives 0x7C and
                // passes.
                ret = true;
            }


            //
            // Validate Status Register 2
            //
            if ((StatusReg2 & _setBits[1]) != _setBits[1])
            {
                // Error - Status Reigster has a value that cannot be setable
                errors.Add(new DriverValidationError((int)ErrorCodes.SysOff, $"Invalid value in Status Register 2 - Bit cannot be changed from 1 - Given: 0x{StatusReg2:X2}, Bits that must be '1': 0x{_setBits[1]:X2}"));
                // Reached when StatusReg2 lacks a bit required by _setBits[1]. For example,
                // required 0x02 with StatusReg2 0x00 fails, while 0x03 passes.
                ret = true;
            }

            // Register 2 is checked both for required-one bits and for the mask, so one value can
            // add two errors.
            if ((StatusReg2 | _parms.Gd25StatusRegisterMask[1]) != _parms.Gd25StatusRegisterMask[1])
            {
                // Error - Status Reigster has a value that cannot be setable
                errors.Add(new DriverValidationError((int)ErrorCodes.SysOff, String.Format("Invalid value in Status Register 2 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg2, _parms.Gd25StatusRegisterMask[1])));
                ret = true;
            }

            //
            // Validate Status Register 3
            //
            if ((StatusReg3 | _parms.Gd25StatusRegisterMask[2]) != _parms.Gd25StatusRegisterMask[2])
            {
                // Error - Status Reigster has a value that cannot be setable
                errors.Add(new DriverValidationError((int)ErrorCodes.SysOff, String.Format("Invalid value in Status Register 3 - Value:0x{0:X2} - Usable bit Mask:0x{1:X2} ", StatusReg3, _parms.Gd25StatusRegisterMask[2])));
                // Register 3 gets only the mask check; _setBits is read only at index 1.
                ret = true;
            }
            return ret;
        }

        /// <summary>
        /// IOperation members with no behavior here: Test reports false, and the data and string
        /// exchange methods return null.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        { return false; }

        public byte[] GetData(byte[] dat)
        { return null; }

        public byte[] PutData(byte[] dat)
        { return null; }

        public string Get(string msg)
        { return null; }

        public string Put(string cmd)
        { return null; }

    }
}
