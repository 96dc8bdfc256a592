/*
 * Programs, verifies or reads back a device's three status-register bytes over SPI through an
 * IAlgoFpgaV04. Starting values come from Gd25StatusRegisterDefault in the settings, the host may
 * edit StatusReg1 to StatusReg3, and Validate checks each against its entry in
 * Gd25StatusRegisterMask. Run chooses its path from _parms.JobOperation. The program path writes
 * each register with its own command and then calls VerifyStatusRegister, which reads all three
 * back and compares them under the same masks.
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
    /// Three-register variant that writes each register separately; unlike the two-byte class it
    /// has no required-1 bits to check.
    /// </summary>
    [Serializable()]
    public class AlgoGd25StatusRegister3BytesTypeA : DataIO.Viper.DriverInterface.Driver.IRun, IOperation
    {
        static protected readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _apiV04;
        private AlgoGd25AlgorithmSettings _parms;
        public bool Optional { get { return true; } }
        public string Name { get { return "Device Register Setup"; } }
        public bool ModifiesDevice { get { return true; } }
        /// <summary>
        /// Constant answers to the host; only Enabled is settable, and the constructor turns it on.
        /// </summary>
        public bool RunSerial { get { return false; } }
        public bool Enabled { get; set; }

        [Configurable("Status Register 1 (Bit: 7-0)", access: ConfigurationAccess.Normal, description: "See Notes for more info... ",
           presentation: ConfigurationPresentation.Hex)]
        public byte StatusReg1 { get; set; }

        [Configurable("Status Register 2 (Bit: 15-8)", access: ConfigurationAccess.Normal, description: "See Notes for more info... ",
            presentation: ConfigurationPresentation.Hex)]
        public byte StatusReg2 { get; set; }

        /// <summary>
        /// Third byte, labelled bits 23-16, taken from Gd25StatusRegisterDefault[2] and written,
        /// verified and read through its own commands.
        /// </summary>
        [Configurable("Status Register 3 (Bit: 23-16)", access: ConfigurationAccess.Normal, description: "See Notes for more info... ",
            presentation: ConfigurationPresentation.Hex)]
        public byte StatusReg3 { get; set; }

        /// <summary>
        /// Gd25StatusRegisterDefault must hold at least three bytes, or construction throws
        /// IndexOutOfRangeException; Gd25StatusRegisterMask needs three as well, for Validate and
        /// VerifyStatusRegister.
        /// </summary>
        public AlgoGd25StatusRegister3BytesTypeA(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parameter)
        {
            _apiV04 = apiV04;
            _parms = parameter;

            this.Enabled = true;

            StatusReg1 = _parms.Gd25StatusRegisterDefault[0] ;
            StatusReg2 = _parms.Gd25StatusRegisterDefault[1] ;
            StatusReg3 = _parms.Gd25StatusRegisterDefault[2] ;
        }

        /// <summary>
        /// The zero value of JobOperation, matched by case default(JobOperation), reads the device
        /// into the properties; values other than ProgramVerify, Verify and that zero value do
        /// nothing.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.ProgramVerify:
                    {
                        Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);

                        // Registers go out in order 1, 2, 3, each with its own command, and each
                        // response is checked before the next write, so a failure on register 2
                        // throws after register 1 has already been changed.
                        SQspiCommandParameters sCmd = new SQspiCommandParameters("Write Status Register1", 0x01, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFC, 0, uint.MaxValue);
                        spiApiResponse response = _apiV04.WriteCmdFifoData(sCmd, 0, new byte[] { StatusReg1 }, true, true);

                        if (response.Fail)
                            throw new ViperException(ErrorCodes.SpiWriteFail, string.Format(" Failed to write Status Register 1 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));


                        sCmd = new SQspiCommandParameters("Write Status Register2", 0x31, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFC, 0, uint.MaxValue);
                         response = _apiV04.WriteCmdFifoData(sCmd, 0, new byte[] { StatusReg2 }, true, true);

                        if (response.Fail)
                            throw new ViperException(ErrorCodes.SpiWriteFail, string.Format(" Failed to write Status Register 2 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));


                        sCmd = new SQspiCommandParameters("Write Status Register3", 0x11, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFC, 0, uint.MaxValue);
                        response = _apiV04.WriteCmdFifoData(sCmd, 0, new byte[] { StatusReg3 }, true, true);

                        if (response.Fail)
                            throw new ViperException(ErrorCodes.SpiWriteFail, string.Format(" Failed to write Status Register 3 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));

                        // Runs only after all three writes report success.
                        VerifyStatusRegister();
                        break;
                    }
                case JobOperation.Verify:
                    {
                        // Unlike ProgramVerify, this path logs nothing before comparing.
                        VerifyStatusRegister();
                        break;
                    }
                case default(JobOperation):
                    {
                        SQspiCommandParameters sCmd = new SQspiCommandParameters("Read Status Register 1", 0x05);
                        _apiV04.ReadDataFifo(sCmd, 0, 1, 1, out byte[] Reads);
                        Logger.Info(_apiV04.CreateStringFromBuffer("Read - Status Register1: ", Reads));
                        // Each property receives the raw, unmasked byte in place of the configured
                        // value, so it may carry bits that Validate would reject.
                        StatusReg1 = Reads[0];

                        sCmd = new SQspiCommandParameters("Read Status Register 2", 0x35);
                        _apiV04.ReadDataFifo(sCmd, 0, 1, 1, out Reads);
                        Logger.Info(_apiV04.CreateStringFromBuffer("Read - Status Register2: ", Reads));
                        StatusReg2 = Reads[0];

                        sCmd = new SQspiCommandParameters("Read Status Register 3", 0x15);
                        _apiV04.ReadDataFifo(sCmd, 0, 1, 1, out Reads);
                        Logger.Info(_apiV04.CreateStringFromBuffer("Read - Status Register3: ", Reads));
                        StatusReg3 = Reads[0];
                        break;
                    }
            }
        }

        /// <summary>
        /// Reads registers 1, 2 and 3 in that order and masks each read before comparing: with mask
        /// 0x3C and a read of 0xC4, 0xC4 &amp; 0x3C is 0x04, so an expected 0x04 passes. The first
        /// mismatch throws SpiCompareFail and skips the registers after it.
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



            sCmd = new SQspiCommandParameters("Read Status Register 3", 0x15);
            _apiV04.ReadDataFifo(sCmd, 0, 1, 1, out Reads);

             read = (byte)(Reads[0] & _parms.Gd25StatusRegisterMask[2]);
            if (StatusReg3 != read)
                throw new ViperException(ErrorCodes.SpiCompareFail, string.Format("Status Register3 - Bit:[23-16] - Expected:0x{0:X} - Actual:0x{1:X} ", StatusReg3, read));
        }

        /// <summary>
        /// Returns true when any error was added. It only checks that each value stays inside its
        /// mask: StatusReg3 = 0x41 with mask 0x40 gives 0x41 | 0x40 = 0x41, not 0x40, and fails.
        /// All three registers are checked even after a failure.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool retval = false;
            if ((StatusReg1 | _parms.Gd25StatusRegisterMask[0]) != _parms.Gd25StatusRegisterMask[0])
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.InvalidConfiguration, $"Invalid value in Status Register 1 - Value:0x{StatusReg1:X2} - Usable bit Mask:0x{_parms.Gd25StatusRegisterMask[0]:X2} "));
                retval = true;
            }
            if ((StatusReg2 | _parms.Gd25StatusRegisterMask[1]) != _parms.Gd25StatusRegisterMask[1])
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.InvalidConfiguration, $"Invalid value in Status Register 2 - Value:0x{StatusReg2:X2} - Usable bit Mask:0x{_parms.Gd25StatusRegisterMask[1]:X2} "));
                retval = true;
            }

            if ((StatusReg3 | _parms.Gd25StatusRegisterMask[2]) != _parms.Gd25StatusRegisterMask[2])
            {
                errors.Add(new DriverValidationError((int)ErrorCodes.InvalidConfiguration, $"Invalid value in Status Register 3 - Value:0x{StatusReg3:X2} - Usable bit Mask:0x{_parms.Gd25StatusRegisterMask[2]:X2} "));
                retval = true;
            }

            return retval;
        }
        /// <summary>
        /// Always reports no test failure and leaves errors untouched.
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
