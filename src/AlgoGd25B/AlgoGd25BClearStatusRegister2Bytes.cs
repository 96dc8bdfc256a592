/*
 * Writes status registers 1 and 2 and reads each one back to confirm it. Run picks one of two
 * write paths from NumUserPages. When it equals 0x2000, both bytes go out in a single write
 * command. Any other value sends two separate one-byte writes, each with its own opcode. Both
 * registers are then read one byte at a time, masked with the settings masks (and, for register 2,
 * the constructor's OTP mask) and compared. Any failure throws SPI_FLASH_WRITE_REGISTER_FAILURE.
 */
using System;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;

using DataIO.Logger;
using DataIO.Viper.DriverInterface.Driver;

using AlgoApi;
using AlgoFoundation;
using AlgoDioBase;

using ViperExceptions;

namespace AlgoGD25.AlgoGd25B
{
    [Serializable]
    public class AlgoGd25BClearStatusRegister2Bytes : IRun, IOperation
    {
        /// <summary>
        /// One logger shared by all instances, used only for the progress line in Run.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        // ReSharper disable InconsistentNaming

        private IAlgoFpgaV04 _apiV04;
        /// <summary>
        /// Supplies DutId, NumUserPages to choose the write path, and Gd25StatusRegisterMask, of
        /// which elements 0 and 1 are read.
        /// </summary>
        private AlgoGd25AlgorithmSettings _parms;
        /// <summary>
        /// Byte written to register 1 and expected back after masking; defaults to 0.
        /// </summary>
        private byte _clearValue1;
        /// <summary>
        /// Byte written to register 2 and expected back after both register-2 masks; defaults to 0.
        /// </summary>
        private byte _clearValue2;
        /// <summary>
        /// The mask passed to this instance's constructor.
        /// </summary>
        private byte _maskOtpBitsRegister2;

        // ReSharper restore InconsistentNaming

        public bool Optional {get {return true;}}

        public string Name {get { return "Clear Status Registers 1 & 2"; }}

        public bool ModifiesDevice {get {return true;}}

        public bool RunSerial {get {return false;}}

        /// <summary>
        /// Set to true by the constructor; Run does not read it.
        /// </summary>
        public bool Enabled {get; set;}

        // ReSharper disable once InconsistentNaming

        public AlgoGd25BClearStatusRegister2Bytes(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parms, byte clearValue1=0, byte clearValue2=0, byte maskOtpBitsRegister2 = 0xFF)
        {

            // Stores the arguments without checking them, so null values only fail once Run uses
            // them.
            _apiV04 = apiV04;
            _parms = parms;
            Enabled = true;
            _clearValue1 = clearValue1;
            _clearValue2 = clearValue2;
            _maskOtpBitsRegister2 = maskOtpBitsRegister2;
        }

        public void Run()
        {
            Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);
            
            // **************************************************************
            //                   Device Access And Setup
            // **************************************************************

            SQspiCommandParameters ccSR;
            // Declared up front because both reads below assign it through their out parameter.
            byte[] readBuffer;

            // Only an exact match with 0x2000 takes the combined path. Any other value, larger or
            // smaller, goes to the else branch.
            if (_parms.NumUserPages == (0x1000 * 2))
            {
                ccSR = new SQspiCommandParameters("Write Status Register 1 and 2",
                                                              0x01,
                                                              1, 1, 1, 0, 0x00, 0x00, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);
                // Sends a two-byte payload, register-1 value first and register-2 value second,
                // under the register-1 opcode in one transfer.
                spiApiResponse apiResponseWsr = _apiV04.WriteCmdFifoData(ccSR, 0, new byte[] { _clearValue1, _clearValue2 }, true, true);
                if (apiResponseWsr.Fail)
                {
                    throw new ViperException(ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE,
                        $" Failed to write Status Register 1 and 2 - Status:0x{apiResponseWsr.ResponseValue:X8} - {apiResponseWsr.ResponseString}  ");
                }
            }
            else
            {
                // This path keeps the combined name string but sends only the register-1 byte.
                // Register 2 then gets its own command below.
                ccSR = new SQspiCommandParameters("Write Status Register 1 and 2",
                    0x01,
                    1, 1, 1, 0, 0x00, 0x00, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);
                spiApiResponse apiResponseWsr = _apiV04.WriteCmdFifoData(ccSR, 0, new byte[] { _clearValue1 }, true, true);
                if (apiResponseWsr.Fail)
                {
                    throw new ViperException(ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE,
                        $" Failed to write Status Register 1- Status:0x{apiResponseWsr.ResponseValue:X8} - {apiResponseWsr.ResponseString}  ");
                }

                ccSR = new SQspiCommandParameters("Write Status Register 2",
                    0x31,
                    1, 1, 1, 0, 0x00, 0x00, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);
                // The second write is sent only if the first succeeded, because a failure throws
                // before this point.
                apiResponseWsr = _apiV04.WriteCmdFifoData(ccSR, 0, new byte[] { _clearValue2 }, true, true);
                if (apiResponseWsr.Fail)
                {
                    throw new ViperException(ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE,
                        $" Failed to write Status Register 2- Status:0x{apiResponseWsr.ResponseValue:X8} - {apiResponseWsr.ResponseString}  ");
                }
            }

            //Verify Status Register 1&2
            ccSR = new SQspiCommandParameters("Read Status Register 1",
                                              0x05, 1, 1,
                                              1, 0, 0, 0);

            // Reads one buffer of one byte, so only readBuffer[0] is examined.
            spiApiResponse apiResponseRsr = _apiV04.ReadDataFifo(
                ccSR,           // SSpiCommandParameters serial command structure
                0,              // Tag / Mem Field
                1,           // buffer Length Bytes
                1,              // Buffer Count
                out readBuffer);
            if (apiResponseRsr.Fail)
            {
                throw new ViperException(ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE,
                    $" Failed to read Status Register 1 - Status:0x{apiResponseRsr.ResponseValue:X8} - {apiResponseRsr.ResponseString}  ");
            }


            // Only bits set in mask element 0 are compared. A clear value with bits outside that
            // mask can never match.
            if (_clearValue1 != (readBuffer[0] & _parms.Gd25StatusRegisterMask[0]))
            {
                // The message reports the raw byte read, not the masked value.
                throw new ViperException(
                    ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE,
                    $"Status Register 1 - Bit:[7-0] - Expected:0x{_clearValue1:X} - Actual:0x{readBuffer[0]:X} ");
            }

            ccSR = new SQspiCommandParameters("Read Status Register 2",
                0x35, 1, 1,
                1, 0, 0, 0);

            apiResponseRsr = _apiV04.ReadDataFifo(
                ccSR,           // SSpiCommandParameters serial command structure
                0,              // Tag / Mem Field
                1,           // buffer Length Bytes
                1,              // Buffer Count
                out readBuffer);
            if (apiResponseRsr.Fail)
            {
                throw new ViperException(ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE,
                    $" Failed to read Status Register 2 - Status:0x{apiResponseRsr.ResponseValue:X8} - {apiResponseRsr.ResponseString}  ");
            }

            // Both masks are ANDed. For example, a read of 0x40 with constructor mask 0xBF and
            // settings mask 0xFF gives 0x00, which matches a clear value of 0.
            if (_clearValue2 != (readBuffer[0] & _maskOtpBitsRegister2 & _parms.Gd25StatusRegisterMask[1]))
            {
                throw new ViperException(
                    ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE,
                    $"Status Register 2 - Bit:[15-8] - Expected:0x{_clearValue2:X} - Actual:0x{readBuffer[0]:X} ");
            }

        }

        // ReSharper disable once UnusedParameter.Global
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Returns false and leaves the errors collection as it is.
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Returns false and adds nothing to errors.
            return false;
        }

        // ReSharper disable UnusedParameter.Global
        public byte[] GetData(byte[] dat)
        {
            // Returns null whatever is passed in, as do PutData, Get and Put below.
            return null;
        }

        // ReSharper disable UnusedParameter.Global
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        // ReSharper disable UnusedParameter.Global
        public string Get(string msg)
        {
            return null;
        }

        // ReSharper disable UnusedParameter.Global
        public string Put(string cmd)
        {
            return null;
        }

    }
}
