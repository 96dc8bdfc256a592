/*
 * Programs, verifies or reads back a device's three status-register bytes over SPI through an
 * IAlgoFpgaV04, with registers 1 and 2 written together. The constructor seeds StatusReg1 to
 * StatusReg3 from Gd25StatusRegisterDefault, the host may edit them, and Validate rejects any
 * value with bits outside Gd25StatusRegisterMask. Run follows _parms.JobOperation: write then
 * verify, verify only, or copy the device's registers into the properties. VerifyStatusRegister
 * reads each register through its own read command and compares it under the mask.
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
    /// Three-register variant in which registers 1 and 2 share one write command and register 3 has
    /// its own.
    /// </summary>
    [Serializable()]
    public class AlgoGd25StatusRegister3BytesTypeB : DataIO.Viper.DriverInterface.Driver.IRun, IOperation
    {
        static protected readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();
        private IAlgoFpgaV04 _apiV04;
        private AlgoGd25AlgorithmSettings _parms;
        public bool Optional { get { return true; } }
        public string Name { get { return "Device Register Setup"; } }
        public bool ModifiesDevice { get { return true; } }
        /// <summary>
        /// Fixed answers to the host; Enabled alone is settable and starts true.
        /// </summary>
        public bool RunSerial { get { return false; } }
        public bool Enabled { get; set; }

        [Configurable("Status Register 1 (Bit: 7-0)", access: ConfigurationAccess.Normal, description: "See Notes for more info... ",
           presentation: ConfigurationPresentation.Hex)]
        public byte StatusReg1 { get; set; }

        [Configurable("Status Register 2 (Bit: 15-8)", access: ConfigurationAccess.Normal, description: "See Notes for more info... ",
            presentation: ConfigurationPresentation.Hex)]
        public byte StatusReg2 { get; set; }

        [Configurable("Status Register 3 (Bit: 23-16)", access: ConfigurationAccess.Normal, description: "See Notes for more info... ",
            presentation: ConfigurationPresentation.Hex)]
        public byte StatusReg3 { get; set; }

        /// <summary>
        /// Needs at least three bytes in Gd25StatusRegisterDefault, or construction throws
        /// IndexOutOfRangeException; Gd25StatusRegisterMask needs three for Validate and
        /// VerifyStatusRegister.
        /// </summary>
        public AlgoGd25StatusRegister3BytesTypeB(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parameter)
        {
            _apiV04 = apiV04;
            _parms = parameter;

            this.Enabled = true;

            StatusReg1 = _parms.Gd25StatusRegisterDefault[0] ;
            StatusReg2 = _parms.Gd25StatusRegisterDefault[1] ;
            StatusReg3 = _parms.Gd25StatusRegisterDefault[2] ;
        }

        /// <summary>
        /// Neither the write path nor the verify path logs a start line here. The zero value of
        /// JobOperation, matched by case default(JobOperation), reads instead of writing, and
        /// values other than ProgramVerify, Verify and that zero value do nothing.
        /// </summary>
        public void Run()
        {
            switch (_parms.JobOperation)
            {
                case JobOperation.ProgramVerify:
                    {
    
                        // One command carries StatusReg1 then StatusReg2, while reads use a
                        // separate command per register; a failed response throws before register
                        // 3 is written.
                        SQspiCommandParameters sCmd = new SQspiCommandParameters("Write Status Register 1 & 2  ", 0x01, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFC, 0, uint.MaxValue);
                        spiApiResponse response = _apiV04.WriteCmdFifoData(sCmd, 0, new byte[] { StatusReg1, StatusReg2 }, true, true);

                        if (response.Fail)
                            throw new ViperException(ErrorCodes.SpiWriteFail, string.Format(" Failed to write Status Register 1 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));


                        // Register 3 is written only after the combined write succeeds, and the
                        // verify reads run only after both writes succeed.
                        sCmd = new SQspiCommandParameters("Write Status Register 3", 0x11, 1, 1, 1, 0, 0, 0, 0x05, 0x06, 0xFFFFFFFC, 0, uint.MaxValue);
                        response = _apiV04.WriteCmdFifoData(sCmd, 0, new byte[] { StatusReg3 }, true, true);

                        if (response.Fail)
                            throw new ViperException(ErrorCodes.SpiWriteFail, string.Format(" Failed to write Status Register 3 - Status:0x{0:X8} - {1}  ", response.ResponseValue, response.ResponseString));

                        VerifyStatusRegister();
                        break;
                    }
                case JobOperation.Verify:
                    {
                        VerifyStatusRegister();
                        break;
                    }
                case default(JobOperation):
                    {
                        SQspiCommandParameters sCmd = new SQspiCommandParameters("Read Status Register 1", 0x05);
                        _apiV04.ReadDataFifo(sCmd, 0, 1, 1, out byte[] Reads);
                        Logger.Info(_apiV04.CreateStringFromBuffer("Read - Status Register1: ", Reads));
                        // Each property receives the raw, unmasked byte in place of the configured
                        // value, so it may hold bits outside the mask that Validate rejects.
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
        /// Masks each read before comparing: with mask 0x3C, a read of 0xFF gives 0x3C, so a
        /// StatusReg1 of 0x3C passes while 0x00 fails. Registers are read in order 1, 2, 3, and the
        /// first mismatch throws SpiCompareFail, leaving later registers unread. A configured bit
        /// outside the mask can never match, which Validate guards against.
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
        /// Returns true when at least one error was added; the three checks are independent, so up
        /// to three errors can be added in one call.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool retval = false;
            // Fails when a bit sits outside the mask: with mask 0x3C and StatusReg1 = 0x40, 0x40 |
            // 0x3C is 0x7C, not 0x3C.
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
