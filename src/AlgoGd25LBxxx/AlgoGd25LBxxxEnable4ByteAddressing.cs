/*
 * Switches the device to 4-byte address mode and confirms it. It sends Enable 4-Byte Address Mode,
 * then reads one byte of the Flag Status Register and requires bit 0 to be set. A failed transfer
 * or a clear bit throws a ViperException, so a normal return means the flag was seen set. Validate
 * and the remaining members return false or null without doing any work.
 */
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.LumenX.Utilities;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;

namespace AlgoGD25.AlgoGd25LBxxx
{
    /// <summary>
    /// A serializable operation step that starts enabled and keeps the FPGA API and settings given
    /// to its constructor.
    /// </summary>
    [Serializable()]
    public class AlgoGd25LBxxxEnable4ByteAddressing : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _apiV04;
        private AlgoGd25AlgorithmSettings _parms;

        public bool Optional => true;

        public string Name => "Enable 4 byte addressing";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled
        { get; set; }

        public AlgoGd25LBxxxEnable4ByteAddressing(IAlgoFpgaV04 apiV04, AlgoGd25AlgorithmSettings parms)
        {
            _apiV04 = apiV04;
            _parms = parms;
            Enabled = true;
        }

        public void Run()
        {
            Logger.Info("Setting device to 4 byte addressing mode");

            var command = new SQspiCommandParameters
            (
                "Enable 4-Byte Address Mode",    // commandName
                0xB7,   // channelCommand
                (uint)ChannelCommandTypes.Write, // channelCommandType
                (uint)ChannelPhaseModes.Standard, // channelCommandMode
                (uint)ChannelPhaseModes.Standard, // channelAddressMode
                0, // addrBytes
                0, // addrSizeBits

                0,                                // channelPostAddressBytes
                5,                                // channelPreDataModeEncoded
                6,                                // channelPostMode
                252,                              // channelDataModeEncoded
                0,
                0xFF                              // channelPostDataModeEncoded
            );

            // A failed enable throws before the status read, reporting the response value in hex.
            spiApiResponse response = _apiV04.WriteCmdFifoData(command, 0, new byte[0], true, false);
            if (response.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDataFail, $"Error Entering 4 Byte Addressing Mode - Value: 0x{response.ResponseValue:X}");
            }

            command = new SQspiCommandParameters
            (
                "Read Flag Status Register", // commandName
                0x70,    // channelCommand
                (uint)ChannelCommandTypes.Write, // channelCommandType
                (uint)ChannelPhaseModes.Standard, // channelCommandMode
                (uint)ChannelPhaseModes.Standard, // channelAddressMode
                0,// addrBytes
                0,                                // addrSizeBits
                0                                 // channelPostAddressBytes               
            );

            // Reads a single byte. The command carries no address bytes, so the address argument 0
            // is not sent.
            response = _apiV04.ReadDataFifo(command, 0, 1, 1, out var bufferRecv);

            if(response.Fail)
            {
                throw new ViperException(ErrorCodes.ReadDataFail, $"Error Reading Flag Status Register - Value: 0x{response.ResponseValue:X}");
            }

            // The raw flag byte is logged before the bit test, so the log also shows the value
            // that caused a failure.
            Logger.Info($"Flag Status Register Value: 0x{bufferRecv[0]:X2}");

            // Only bit 0 is tested. Example: 0x81 passes and 0x80 throws, whatever the other bits
            // hold.
            if ((bufferRecv[0] & 0x01) != 0x01)
            {
                throw new ViperException(ErrorCodes.ExecuteJobError,
                    "Enable 4 byte addressing mode error !!! Mode not enabled");
            }
        }
        /// <summary>
        /// Validate, Test, GetData, PutData, Get and Put do no work and return false or null.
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
