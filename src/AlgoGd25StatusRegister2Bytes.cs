/*
 * Sets up a device's two status-register bytes over SPI through an IAlgoFpgaV04 and checks them
 * against per-register masks. The constructor takes starting values from the algorithm settings,
 * and a host can then edit StatusReg1 and StatusReg2. Run picks its path from _parms.JobOperation:
 * write both bytes then verify, verify only, or read the device back into the two properties. A
 * setting with bits outside its mask can never pass VerifyStatusRegister, which compares a masked
 * read with the unmasked setting, so Validate's mask check matters before Run.
 */
using AlgoApi;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using System.Numerics;
using ViperExceptions;


namespace AlgoGD25
{
    /// <summary>
    /// Two-register variant: both bytes travel in one write command, and Validate can also demand
    /// bits that must stay 1.
    /// </summary>
    [Serializable()]
    public class AlgoGd25StatusRegister2Bytes : DataIO.Viper.DriverInterface.Driver.IRun, IOperation
    {
        static protected readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _apiV04;
        private AlgoGd25AlgorithmSettings _parms;
        /// <summary>
        /// Constant answers to the host; only Enabled can change, and the constructor sets it to
        /// true.
        /// </summary>
        public bool Optional { get { return true; } }
        public string Name { get { return "Device Register Setup"; } }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }
        public bool Enabled { get; set; }

        [Configurable("Status Register 1 (Bit: 7-0)", access: ConfigurationAccess.Normal, description: "See Notes for more info... " ,
           presentation: ConfigurationPresentation.Hex)]
        public byte StatusReg1 { get; set; }

        [Configurable("Status Register 2 (Bit: 15-8)", access: ConfigurationAccess.Normal, description: "See Notes for more info... ",
            presentation: ConfigurationPresentation.Hex)]
        public byte StatusReg2 { get; set; }

        /// <summary>
        /// Bits that Validate requires to be 1, with index 0 for StatusReg1 and index 1 for
        /// StatusReg2; the default {0, 0} passes every value because x &amp; 0 is 0.
        /// </summary>
        private byte[] _setBits { get; set; }

        /// <summary>
        /// Gd25StatusRegisterDefault and a non-null setBits each need at least two entries, or the
        /// constructor or Validate throws IndexOutOfRangeException; setBits is kept by reference,
        /// not copied.
        /// </summary>
        public AlgoGd25StatusRegister2Bytes(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parameter, byte[] setBits = null)
            {
                _apiV04 = apiV04;
                _parms = parameter;

                this.Enabled = true;

                StatusReg1 = _parms.Gd25StatusRegisterDefault[0] ;
                StatusReg2 = _parms.Gd25StatusRegisterDefault[1] ;

                if (setBits == null)
                    _setBits = new byte[]{ 0, 0 };
                else
                    _setBits = setBits;
            }

        /// <summary>
        /// The zero value of JobOperation, matched by case default(JobOperation), reads the
        /// registers instead of writing; any value other than ProgramVerify, Verify and that zero
        /// value leaves the switch without touching the device.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.ProgramVerify:
                    {
                        Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);

                        // StatusReg1 is sent first and StatusReg2 second in a single command; a
                        // failed response throws before any verification read.
                        SQspiCommandParameters sCmd = new SQspiCommandParameters("Write Status Register", 0x01, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFC, 0, uint.MaxValue);
                        spiApiResponse response = _apiV04.WriteCmdFifoData(sCmd, 0, new byte[] { StatusReg1, StatusReg2 }, true, true);

                        if (response.Fail)
                            throw new ViperException(ErrorCodes.SpiWriteFail, string.Format(" Failed to write Status Register 1 & 2 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));

                        VerifyStatusRegister();
                        break;
                    }
                case JobOperation.Verify:
                    {
                        Logger.Info("   DUT{0} - Verify Only - Device Register ", _parms.DutId);

                        VerifyStatusRegister();
                        break;
                    }
                case default(JobOperation):
                    {
                        SQspiCommandParameters sCmd = new SQspiCommandParameters("Read Status Register 1", 0x05);
                        _apiV04.ReadDataFifo(sCmd, 0, 1, 1, out byte[] Reads);
                        Logger.Info(_apiV04.CreateStringFromBuffer("Read - Status Register1: ", Reads));
                        // Stores the raw byte, with no masking, over the configured value.
                        StatusReg1 = Reads[0];

                        sCmd = new SQspiCommandParameters("Read Status Register 2", 0x35);
                        _apiV04.ReadDataFifo(sCmd, 0, 1, 1, out Reads);
                        Logger.Info(_apiV04.CreateStringFromBuffer("Read - Status Register2: ", Reads));
                        StatusReg2 = Reads[0];
                        break;
                    }
            }
        }

        /// <summary>
        /// Compares only bits inside Gd25StatusRegisterMask: with mask 0x7C, a read of 0x83 and an
        /// expected 0x00, 0x83 &amp; 0x7C is 0x00 and passes. The first mismatch throws
        /// SpiCompareFail, so register 2 is not read when register 1 fails.
        /// </summary>
        private void VerifyStatusRegister()
        {
            SQspiCommandParameters sCmd = new SQspiCommandParameters("Read Status Register 1", 0x05);
            _apiV04.ReadDataFifo(sCmd, 0, 1, 1, out byte[] Reads);

            byte read = (byte)(Reads[0] & _parms.Gd25StatusRegisterMask[0]);
            if (StatusReg1 != read)
                throw new ViperException(ErrorCodes.SpiCompareFail, string.Format("Status Register1 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg1, read));

            sCmd = new SQspiCommandParameters("Read Status Register 2", 0x35);
            _apiV04.ReadDataFifo(sCmd, 0, 1, 1, out Reads);

            read = (byte)(Reads[0] & _parms.Gd25StatusRegisterMask[1]);
            if (StatusReg2 != read)
                throw new ViperException(ErrorCodes.SpiCompareFail, string.Format("Status Register2 - Bit:[15-8] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg2, read));
        }

        /// <summary>
        /// Returns true when at least one error was added; each register gets two independent
        /// checks, so one value can add two errors.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool retval = false;

            // Catches a required-1 bit that is 0: with _setBits[0] = 0x02 and StatusReg1 = 0x00,
            // 0x00 & 0x02 is 0x00, not 0x02.
            if ((StatusReg1 & _setBits[0]) != _setBits[0] )
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.InvalidConfiguration, $"Invalid value in Status Register 1 - Bit cannot be changed from 1 - Given: 0x{StatusReg1:X2}, Bits that must be '1': 0x{_setBits[0]:X2}"));
                retval = true;
            }
            // Catches a bit outside the mask: with mask 0x7C and StatusReg1 = 0x80, 0x80 | 0x7C is
            // 0xFC, not 0x7C.
            if ( (StatusReg1 | _parms.Gd25StatusRegisterMask[0] ) !=  _parms.Gd25StatusRegisterMask[0] )
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.InvalidConfiguration, $"Invalid value in Status Register 1 - Value:0x{StatusReg1:X2} - Usable bit Mask:0x{_parms.Gd25StatusRegisterMask[0]:X2} "));
                retval = true;
            }

            if ((StatusReg2 & _setBits[1]) != _setBits[1])
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.InvalidConfiguration, $"Invalid value in Status Register 2 - Bit cannot be changed from 1 - Given: 0x{StatusReg2:X2}, Bits that must be '1': 0x{_setBits[1]:X2}"));
                retval = true;
            }
            if ((StatusReg2 | _parms.Gd25StatusRegisterMask[1]) != _parms.Gd25StatusRegisterMask[1])
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.InvalidConfiguration, $"Invalid value in Status Register 2 - Value:0x{StatusReg2:X2} - Usable bit Mask:0x{_parms.Gd25StatusRegisterMask[1]:X2} "));
                retval = true;
            }
            return retval;
        }
        /// <summary>
        /// Always reports no test failure and adds nothing to errors.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return (false);
        }
        /// <summary>
        /// Data and message hooks that return null for any input.
        /// </summary>
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }
        public string Put(string cmd) { return null; }
    }
}
