/*
 * Puts the device into four-byte addressing mode and confirms the change. Run sends a command with
 * no payload, then reads status register 2 and requires bit 0 to be set. A failed command or a
 * failed read throws SPI_FLASH_DEVICE_AM_ENTER_FAILURE. A read that succeeds but shows bit 0 clear
 * throws SPI_FLASH_WRITE_REGISTER_FAILURE instead. The settings object is stored at construction;
 * Run does not read it.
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
    public class AlgoGd25BEnable4ByteAddressing : IRun, IOperation
    {

        /// <summary>
        /// One logger shared by all instances, used for the mode message and the status dump.
        /// </summary>
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();


        // ReSharper disable InconsistentNaming

        private IAlgoFpgaV04 _apiV04;
        private AlgoGd25AlgorithmSettings _parms;

        // ReSharper restore InconsistentNaming

        public bool Optional { get { return true; } }

        public string Name { get { return "Enable 4 byte addressing"; } }

        public bool ModifiesDevice { get { return true; } }

        public bool RunSerial { get { return false; } }

        public bool Enabled { get; set; }

        // ReSharper disable once InconsistentNaming

        public AlgoGd25BEnable4ByteAddressing(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parms)
        {

            // Stores the arguments without checking them; Enabled starts as true.
            _apiV04 = apiV04;
            _parms = parms;
            Enabled = true;

        }

        public void Run()
        {

            Logger.Info("Setting device to 4 byte addressing mode");

            // Enter 4-Byte Address 
            SQspiCommandParameters cc = new SQspiCommandParameters("Enable 4-Byte Address Mode",
                                                          0xB7,
                                                          1, 1, 1, 0, 0x00, 0x00, 0x05, 0x06, 0xFC, 0x00, 0xFF);

            // The payload is an empty array, so only the command itself is sent. The final flag is
            // false here, while the register writes elsewhere pass true.
            spiApiResponse response = _apiV04.WriteCmdFifoData(cc, 0, new byte[] { }, true, false);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.SPI_FLASH_DEVICE_AM_ENTER_FAILURE, 
                    $"Error Entering 4 Byte Addressing Mode - Value: 0x{response.ResponseValue:X}");
            }

            cc = new SQspiCommandParameters("Read Status Register 2",
                0x35, 1, 1,
                1, 0, 0, 0);

            // Asks for one buffer of one byte, so only readBuffer[0] is examined below.
            response = _apiV04.ReadDataFifo(
                cc,           // SSpiCommandParameters serial command structure
                0,              // Tag / Mem Field
                1,           // buffer Length Bytes
                1,              // Buffer Count
                out byte[] readBuffer);

            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.SPI_FLASH_DEVICE_AM_ENTER_FAILURE,
                    $"Error Reading Status Register 2 - Value: 0x{response.ResponseValue:X}");
            }

            // The register value is logged before the check, so the log still holds it when the
            // check fails.
            Logger.Info($"Status Register 2 Value: 0x{readBuffer[0]:X2}");

            // Check to see if 4-byte mode is enabled
            if ((readBuffer[0] & 0x01) != 0x01)
            {
                // Only bit 0 decides the result. For example, 0x01 or 0x03 passes, while 0x02
                // throws.
                throw new ViperException(ErrorCodes.SPI_FLASH_WRITE_REGISTER_FAILURE,
                    "Enable 4 byte addressing mode error !!! Mode not enabled");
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
