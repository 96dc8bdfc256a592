/*
 * Writes three status-register bytes to the device and reads each one back to confirm it. Run
 * sends three separate one-byte write commands through IAlgoFpgaV04, then three one-byte read
 * commands. Each byte read is masked with a per-register mask from the algorithm settings before
 * it is compared. For register 2 the OTP mask given to the constructor is applied as well. A
 * failed transfer or a mismatch throws a ViperException with SPI_FLASH_WRITE_REGISTER_FAILURE and
 * stops Run at that point, so nothing after it is written or checked.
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
    public class AlgoGd25BClearStatusRegister3Bytes : IRun, IOperation
    {

        /// <summary>
        /// One logger shared by all instances, used only for the progress line at the start of Run.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        // ReSharper disable InconsistentNaming

        private IAlgoFpgaV04 _apiV04;
        /// <summary>
        /// Supplies DutId for the log and Gd25StatusRegisterMask, of which Run reads elements 0, 1
        /// and 2, so the array needs at least three entries.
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
        /// Byte written to register 3 and expected back after masking; defaults to 0.
        /// </summary>
        private byte _clearValue3;
        /// <summary>
        /// The OTP mask passed to this instance's constructor.
        /// </summary>
        private byte _maskOtpBitsRegister2;

        // ReSharper restore InconsistentNaming

        public bool Optional { get { return true; } }

        public string Name { get { return "Clear Status Registers 1, 2, & 3"; } }

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }

        /// <summary>
        /// Set to true by the constructor; Run does not read it.
        /// </summary>
        public bool Enabled { get; set; }

        // ReSharper disable once InconsistentNaming

        public AlgoGd25BClearStatusRegister3Bytes(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parms, byte clearValue1 = 0, byte clearValue2 = 0, byte clearValue3 = 0, byte maskOtpBitsRegister2 = 0xFF)
        {

            // Stores the arguments without checking them, so a null api or settings object only
            // shows up as an exception once Run uses it.
            _apiV04 = apiV04;
            _parms = parms;
            Enabled = true;
            _clearValue1 = clearValue1;
            _clearValue2 = clearValue2;
            _clearValue3 = clearValue3;
            _maskOtpBitsRegister2 = maskOtpBitsRegister2;

        }

        public void Run()
        {
            // The DUT id comes from the settings object, so the log line identifies which device
            // was being processed.
            Logger.Info("   DUT{0} - Programming and Verify - Device Register ", _parms.DutId);
            
            // **************************************************************
            //                   Device Access And Setup
            // **************************************************************

            SQspiCommandParameters ccSR = new SQspiCommandParameters("Write Status Register 1",
                                                          0x01,
                                                          1, 1, 1, 1, 0x00, 0x00, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);
            // Each write is checked before the next one is sent, so a failure on register 1 leaves
            // registers 2 and 3 untouched.
            spiApiResponse responseWsr = _apiV04.WriteRegister(ccSR, _clearValue1, 1);
            if (responseWsr.Fail)
            {
                // The message holds the driver's response value as eight hex digits plus its
                // response string.
                throw new ViperException(ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE, $" Failed to clear Status Register 1- Status:0x{responseWsr.ResponseValue:X8} - {responseWsr.ResponseString}  ");
            }

            // The same variable is reused with a different opcode. All three writes share every
            // other command parameter.
            ccSR = new SQspiCommandParameters("Write Status Register 2",
                                                          0x31,
                                                          1, 1, 1, 1, 0x00, 0x00, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);
            responseWsr = _apiV04.WriteRegister(ccSR, _clearValue2, 1);
            if (responseWsr.Fail)
            {
                throw new ViperException(ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE, $" Failed to clear Status Register 2- Status:0x{responseWsr.ResponseValue:X8} - {responseWsr.ResponseString}  ");
            }

            // The third write follows the same pattern. Only its opcode and value differ.
            ccSR = new SQspiCommandParameters("Write Status Register 3",
                                                          0x11,
                                                          1, 1, 1, 1, 0x00, 0x00, 0x05, 0x06, 0xFFFFFFFE, 0x00, 0xFFFFFFFF);
            responseWsr = _apiV04.WriteRegister(ccSR, _clearValue3, 1);
            if (responseWsr.Fail)
            {
                throw new ViperException(ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE,
                    $" Failed to clear Status Register 3- Status:0x{responseWsr.ResponseValue:X8} - {responseWsr.ResponseString}  ");
            }

            //Verify Status Register 1
            ccSR = new SQspiCommandParameters("Read Status Register 1",
                                              0x05, 1, 1,
                                              1, 0, 0, 0);

            // Asks for one buffer of one byte, so readBuffer[0] is the only byte the checks below
            // use.
            spiApiResponse responseRsr = _apiV04.ReadDataFifo(
                ccSR,           // SSpiCommandParameters serial command structure
                0,              // Tag / Mem Field
                1,           // buffer Length Bytes
                1,              // Buffer Count
                out byte[] readBuffer);
            // A failed read also reports SPI_FLASH_WRITE_REGISTER_FAILURE, the same code as a
            // failed write or a mismatch.
            if (responseRsr.Fail)
            {
                throw new ViperException(ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE,
                    $" Failed to read Status Register 1 - Status:0x{responseRsr.ResponseValue:X8} - {responseRsr.ResponseString}  ");
            }


            // Only bits set in the settings mask are compared. For example, a read of 0x82 with
            // mask 0x7C gives 0x00, which matches a clear value of 0. A clear value with bits
            // outside the mask can never match.
            if (_clearValue1 != (readBuffer[0] & _parms.Gd25StatusRegisterMask[0]))
            {
                // The message shows the raw byte that was read, not the masked value used in the
                // comparison.
                throw new ViperException(
                    ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE,
                    $"Status Register 1 - Bit:[7-0] - Expected:0x{_clearValue1:X} - Actual:0x{readBuffer[0]:X} ");
            }

            ccSR = new SQspiCommandParameters("Read Status Register 2",
                0x35, 1, 1,
                1, 0, 0, 0);

            responseRsr = _apiV04.ReadDataFifo(
                ccSR,           // SSpiCommandParameters serial command structure
                0,              // Tag / Mem Field
                1,           // buffer Length Bytes
                1,              // Buffer Count
                out readBuffer);
            if (responseRsr.Fail)
            {
                throw new ViperException(ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE,
                    $" Failed to read Status Register 2 - Status:0x{responseRsr.ResponseValue:X8} - {responseRsr.ResponseString}  ");
            }

            // Both the constructor mask and the settings mask are ANDed in. With the default
            // constructor mask 0xFF only the settings mask has an effect. For example, a read of
            // 0x41 with masks 0xBF and 0xFF gives 0x01.
            if (_clearValue2 != (readBuffer[0] & _maskOtpBitsRegister2 & _parms.Gd25StatusRegisterMask[1]))
            {
                throw new ViperException(
                    ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE,
                    $"Status Register 2 - Bit:[15-8] - Expected:0x{_clearValue2:X} - Actual:0x{readBuffer[0]:X} ");
            }

            ccSR = new SQspiCommandParameters("Read Status Register 3",
                0x15, 1, 1,
                1, 0, 0, 0);

            responseRsr = _apiV04.ReadDataFifo(
                ccSR,           // SSpiCommandParameters serial command structure
                0,              // Tag / Mem Field
                1,           // buffer Length Bytes
                1,              // Buffer Count
                out readBuffer);
            if (responseRsr.Fail)
            {
                throw new ViperException(ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE,
                    $" Failed to read Status Register 3 - Status:0x{responseRsr.ResponseValue:X8} - {responseRsr.ResponseString}  ");
            }

            // Register 3 is checked the same way as register 1, using element 2 of the settings
            // mask.
            if (_clearValue3 != (readBuffer[0] & _parms.Gd25StatusRegisterMask[2]))
            {
                throw new ViperException(
                    ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE,
                    $"Status Register 3 - Bit:[23-16] - Expected:0x{_clearValue3:X} - Actual:0x{readBuffer[0]:X} ");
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
