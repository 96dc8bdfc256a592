/*
 * Reads the device's 16-byte unique ID with one Read Unique Id command at address 0, and stores a
 * copy in the shared settings' UniqueId. A failed read, or any length other than 16, throws a
 * ViperException. The received bytes are logged before the length is checked.
 */
using AlgoApi;
using AlgoDioBase;
using AlgoDioBase;
using AlgoFoundation;
using DataIO.Viper.DriverInterface.Driver;
using ViperExceptions;
using System;
using System.Collections.ObjectModel;
using DataIO.Logger;

namespace AlgoGD25.AlgoGd25LBxxx
{
    [Serializable()]
    public class AlgoGd25LBxxxReadUniqueId : IRun, IOperation
    {
        protected static readonly DAIOLogger Logger = DAIOLogManager.GetCurrentClassLogger();

        private IAlgoFpgaV04 _apiV04;
        private StdSpiAlgorithmSettings _parms;

        public bool Optional => true;

        public string Name => "Read Unique ID";

        public bool ModifiesDevice => true;

        public bool RunSerial => false;

        public bool Enabled
        { get; set; }

        public AlgoGd25LBxxxReadUniqueId(IAlgoFpgaV04 apiV04, StdSpiAlgorithmSettings parms)
        {
            _apiV04 = apiV04;
            _parms = parms;
            Enabled = true;
        }

        public void Run()
        {
            var readCommandParameters = new SQspiCommandParameters
            (
                "Read Unique Id",    // commandName
                0x4B,   // channelCommand
                (uint)ChannelCommandTypes.Write, // channelCommandType
                (uint)ChannelPhaseModes.Standard, // channelCommandMode
                (uint)ChannelPhaseModes.Standard, // channelAddressMode
                4, // addrBytes
                0, // addrSizeBits

                8                                 // channelPostAddressBytes
            );

            // Requests all 16 ID bytes in one transfer and receives them in bufferRecv.
            var response = _apiV04.ReadDataFifo(readCommandParameters, 0, 1, 16, out byte[] bufferRecv);

            if (response.Fail)
            {
                throw new ViperException((ErrorCodes)13, "Read Unique ID Error !!! ");
            }

            Logger.Info(_apiV04.CreateStringFromBuffer("Unique ID from device: ", bufferRecv));

            // A reply of the wrong length is logged and then rejected, and UniqueId keeps its
            // previous value.
            if (bufferRecv.Length != 16)
            {
                throw new ViperException((ErrorCodes)13, $"Read Unique ID Error - unexpected ID length from device - {bufferRecv.Length} !!! ");
            }

            // A new array receives a copy, so UniqueId does not share storage with the receive
            // buffer.
            _parms.UniqueId = new byte[16];
            Array.Copy(bufferRecv, 0, _parms.UniqueId, 0, 16);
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
