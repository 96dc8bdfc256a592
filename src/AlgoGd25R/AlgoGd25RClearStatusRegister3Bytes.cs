using AlgoApi;
using AlgoDioBase.StdAlgorithms;
using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;
using System;
using System.Collections.ObjectModel;
using Viper = ViperExceptions.ViperException;


namespace AlgoGD25.AlgoGd25R
{
    /// <summary>
    /// Writes each of the three status registers and reads it back, then compares only the masked
    /// bits. It throws on the first write failure or on any mismatch.
    /// </summary>
    [Serializable]
    public class AlgoGd25RClearStatusRegister3Bytes : IRun, IOperation
    {

        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _apiV04;
        private AlgoGd25AlgorithmSettings _parms;
        private byte _clearValue1;
        private byte _clearValue2;
        private byte _clearValue3;
        /// <summary>
        /// The SR2 mask passed to this instance's constructor.
        /// </summary>
        private byte _maskOtpBitsRegister2;

        public bool Optional { get { return true; } }
        public string Name { get { return "Clear Status Registers 1-3"; } }
        public bool Enabled { get; set; }
        public bool ModifiesDevice { get { return true; } }
        public bool RunSerial { get { return false; } }

        public AlgoGd25RClearStatusRegister3Bytes(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parms,
                                                byte clearValue1 = 0, byte clearValue2 = 0, byte clearValue3 = 0, byte maskOtpBitsRegister2 = 0xC7)
        {
            _apiV04 = apiV04;
            _parms = parms;
            _clearValue1 = clearValue1;
            _clearValue2 = clearValue2;
            _clearValue3 = clearValue3;
            _maskOtpBitsRegister2 = maskOtpBitsRegister2;

            Enabled = true;
        }


        /// <summary>
        ///   Ensure that the three status register data are in the default mode.
        /// </summary>
        public void Run()
        {            
            //***** Write - Status register 1
            SQspiCommandParameters commandParameters = new SQspiCommandParameters("Write Status Register 1",
                0x01, // Instruction - Write Status Register 1
                1,     // Instruction Bus Width
                1,     // Address Bus Width
                1,     //Data Bus Width - Single
                1,     // Address Bytes - 1
                0,    //Not Applicable - Don't care
                0,    //Not Applicable - Don't care
                0x05, //StatusPollMask - WIP
                0x06, //StatusPollValue
                0xFFFFFFFE, //Status Register Poll Bit Mask (Bit 0 - WIP bit 0)
                0x00, //Status Register  polling Bit Value
                0xFFFFFFFF);//

            // The last two true arguments are passed to every status write here; the command's
            // poll mask and value describe the WIP wait that follows each write.
            var response = _apiV04.WriteCmdFifoData(commandParameters, 0x00, new[] { _clearValue1 }, true, true);
            if (response.Fail)
            {
                throw new Viper(AlgoFoundation.ErrorCodes.ErrorOnDeviceResponse,
                    string.Format(" Failed to CLEAR write Status Register 1 - Status: {0:X}  ", response.ResponseValue));
            }
            
            //***** Read - Clear Status Register 1
            SQspiCommandParameters commandParameterRead = new SQspiCommandParameters("Read Status Register 1",
                (byte)EspiCommand.ReadStatusRegister1, // Instruction - Read Status Register 1
                1,     // Instruction Bus Width
                1,     // Address Bus Width
                1,     //Data Bus Width - Single
                0,     // Address Bytes - N/A
                0,     //Not Applicable - Don't care
                0);    //Not Applicable - Don't care  

            byte[] statusRegDataBuffer;
            // Write-Data parameter is dummy, since its Load Bytes to be written to Fifo (not used for reading data)
            var responseRead = _apiV04.ReadDataFifo(commandParameterRead, 0x00, 1, 1, out statusRegDataBuffer);
            if (responseRead.Fail)
            {
                throw new Viper(AlgoFoundation.ErrorCodes.ErrorOnDeviceResponse,
                    string.Format(" Failed to read Status Register 1 - Status: {0:X}  ", responseRead.ResponseValue));
            }

            // Only bits set in the SR1 mask are compared. A clear value with bits outside the mask
            // can never match and will always throw.
            if (_clearValue1 != (statusRegDataBuffer[0] & _parms.Gd25StatusRegisterMask[0]))
            {
                throw new Viper(AlgoFoundation.ErrorCodes.ErrorOnDeviceResponse,
                        string.Format("Status Register 1 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _clearValue1, statusRegDataBuffer[0]));
            }

            // ***** Write-Status register-2
            commandParameters = new SQspiCommandParameters("Write Status Register 2",
                0x31, // Instruction - Write Status Register 2
                1,     // Instruction Bus Width
                1,     // Address Bus Width
                1,     //Data Bus Width - Single
                1,    // Address Bytes - 1
                0,    //Not Applicable - Don't care
                0,    //Not Applicable - Don't care
                0x05, //StatusPollMask - WIP bit
                0x06, //StatusPollValue                
                0xFFFFFFFE, //Status Register Poll Bit Mask (Bit 0 - WIP bit 0)
                0x00, //Status Register  polling Bit Value
                0xFFFFFFFF);//

            var statusRegisterByte = new byte[1];
            statusRegisterByte[0] = _clearValue2;

            response = _apiV04.WriteCmdFifoData(commandParameters, 0, statusRegisterByte, true, true);
            if (response.Fail)
            {
                throw new Viper(AlgoFoundation.ErrorCodes.ErrorOnDeviceResponse,
                    string.Format(" Failed to write Status Register 2 - Status: {0:X}  ", response.ResponseValue));
            }

            //***** Read - Register 2
            commandParameterRead = new SQspiCommandParameters("Read Status Register 2",
                (byte)EspiCommand.ReadStatusRegister2, // Instruction - Read Status Register 2
                1,     // Instruction Bus Width
                1,     // Address Bus Width
                1,     //Data Bus Width - Single
                0,     // Address Bytes - N/A
                0,     //Not Applicable - Don't care
                0);    //Not Applicable - Don't care                         
            // Write-Data parameter is dummy, since its Load Bytes to be written to Fifo (not used for reading data)

            responseRead = _apiV04.ReadDataFifo(commandParameterRead, 0x00, 1, 1, out statusRegDataBuffer);
            if (responseRead.Fail)
            {
                throw new Viper(AlgoFoundation.ErrorCodes.ErrorOnDeviceResponse,
                    string.Format(" Failed to read Status Register 2 - Status: {0:X}  ", responseRead.ResponseValue));
            }

            // SR2 is masked twice, by the OTP mask and by the register mask. With 0xC7 and 0x7A
            // the compared bits are 0x42, so the lock bits 5 to 3 are ignored. The clear value
            // 0x02 therefore passes when bit 1 is set and bit 6 is clear.
            if (_clearValue2 != (statusRegDataBuffer[0] & _maskOtpBitsRegister2 & _parms.Gd25StatusRegisterMask[1]))
            {
                throw new Viper(AlgoFoundation.ErrorCodes.ErrorOnDeviceResponse,
                        String.Format("Status Register 2 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _clearValue2, statusRegDataBuffer[0]));
            }

            // ***** Write-Status register-3 *****************************
            commandParameters = new SQspiCommandParameters("Write Status Register 3",
                (byte)EspiCommand.WriteStatusRegister3, // Instruction - Write Status Register 3
                1,     // Instruction Bus Width
                1,     // Address Bus Width
                1,     //Data Bus Width - Single
                1,     // Address Bytes - 1
                0,     //Not Applicable - Don't care
                0,     //Not Applicable - Don't care
                0x05, //StatusPollMask - WIP
                0x06, //StatusPollValue
                0xFFFFFFFE, //Status Register Poll Bit Mask (Bit 0 - WIP bit 0)
                0x00, //Status Register  polling Bit Value
                0xFFFFFFFF);//

            statusRegisterByte = new byte[1];
            statusRegisterByte[0] = _clearValue3;

            response = _apiV04.WriteCmdFifoData(commandParameters, 0, statusRegisterByte, true, true);
            if (response.Fail)
            {
                throw new Viper(AlgoFoundation.ErrorCodes.ErrorOnDeviceResponse,
                    string.Format(" Failed to write Status Register 3 - Status: {0:X}  ", response.ResponseValue));
            }

            /**** Read Register 3
             *  Get the Status Register 3 (0x15) to verify writing CLEAR mode (autodetect) 
             */
             
            commandParameterRead = new SQspiCommandParameters("Read Status Register 3",
                (byte)EspiCommand.ReadStatusRegister3, // Instruction - Read Status Register 3
                1,     // Instruction Bus Width
                1,     // Address Bus Width
                1,     //Data Bus Width - Single
                0,     // Address Bytes - N/A
                0,     //Not Applicable - Don't care
                0);    //Not Applicable - Don't care                         
            // Write-Data parameter is dummy, since its Load Bytes to be written to Fifo (not used for reading data)

            responseRead = _apiV04.ReadDataFifo(commandParameterRead, 0x00, 1, 1, out statusRegDataBuffer);
            if (responseRead.Fail)
            {
                throw new Viper(AlgoFoundation.ErrorCodes.ErrorOnDeviceResponse,
                    string.Format(" Failed to read Status Register 3 - Status: {0:X}  ", responseRead.ResponseValue));
            }

            // With the default SR3 mask of 0x60, only the DRV bits are compared. If the dummy
            // configuration bit is enabled, bit 0 is checked as well.
            if (_clearValue3 != (statusRegDataBuffer[0] & _parms.Gd25StatusRegisterMask[2]))
            {
                throw new Viper(AlgoFoundation.ErrorCodes.ErrorOnDeviceResponse,
                        String.Format("Status Register 3 - Bit:[7-0] - Expected:0x{0:X} - Actual:0x{1:X} ", _clearValue3, statusRegDataBuffer[0]));
            }
        }

        /// <summary>
        /// The interface methods below do nothing and return fixed values.
        /// </summary>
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
